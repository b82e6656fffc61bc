using System.Text.Json;
using BrileZa.Windows.Core.Auth;

namespace BrileZa.Windows.App.Services;

/// <summary>
/// Keeps the session as JSON passed through the protector, so the tokens never sit on disk in
/// plain text.
/// </summary>
public sealed class FileSessionStore(string directory, ISessionProtector protector) : ISessionStore
{
    private readonly string _path = Path.Combine(directory, "session.bin");

    public AuthSession? Load()
    {
        if (!File.Exists(_path))
        {
            return null;
        }

        return JsonSerializer.Deserialize<AuthSession>(protector.Unprotect(File.ReadAllBytes(_path)));
    }

    public void Save(AuthSession session)
    {
        Directory.CreateDirectory(directory);
        File.WriteAllBytes(_path, protector.Protect(JsonSerializer.SerializeToUtf8Bytes(session)));
    }

    public void Clear() => File.Delete(_path);
}
