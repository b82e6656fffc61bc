/*
 * Builds client metadata from the running process: the entry assembly's version, the machine name
 * as device id, and a fixed platform string.
 */
namespace BrileZa.Windows.Core.Backend;

public sealed record ClientRequestMetadata(
    string DeviceId,
    string ClientPlatform,
    string AppVersion);

public sealed class DefaultClientRequestMetadataProvider : IClientRequestMetadataProvider
{
    public ClientRequestMetadata GetMetadata()
    {
        // Falls back to the executing assembly when no entry assembly is available.
        var entryAssembly = System.Reflection.Assembly.GetEntryAssembly()
                           ?? System.Reflection.Assembly.GetExecutingAssembly();

        var version = entryAssembly.GetName().Version?.ToString(3) ?? "dev";
        var deviceId = Environment.MachineName;

        return new ClientRequestMetadata(
            deviceId,
            "windows-native",
            version);
    }
}
