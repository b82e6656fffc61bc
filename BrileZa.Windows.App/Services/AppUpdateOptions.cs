/*
 * Resolves update settings by layering, for each setting, an environment variable over
 * appsettings.local.json over appsettings.json in the given directory, then a built-in default.
 * Load reads both files once, picks each value, normalizes the feed URL and channel, and records
 * which source supplied each value for display. The delegate overload lets callers supply
 * environment values without reading the process environment.
 */
using System.Text.Json;

namespace BrileZa.Windows.App.Services;

public sealed record AppUpdateOptions
{
    public const string EnabledEnvironmentVariable = "BRILEZA_WINDOWS_UPDATE_ENABLED";
    public const string FeedBaseUrlEnvironmentVariable = "BRILEZA_WINDOWS_UPDATE_FEED_URL";
    public const string ChannelEnvironmentVariable = "BRILEZA_WINDOWS_UPDATE_CHANNEL";
    public const string DefaultFeedBaseUrl = "https://downloads.example/windows-updates/test";
    public const string DefaultChannel = "test";

    public bool Enabled { get; init; } = true;

    public string FeedBaseUrl { get; init; } = DefaultFeedBaseUrl;

    public string Channel { get; init; } = DefaultChannel;

    public string EnabledSourceDisplay { get; init; } = "Default";

    public string FeedBaseUrlSourceDisplay { get; init; } = "Default";

    public string ChannelSourceDisplay { get; init; } = "Default";

    /// <summary>
    /// After Load this is true, because the non-empty default fills any gap; it is false only for
    /// an instance built with a blank FeedBaseUrl.
    /// </summary>
    public bool IsConfigured => !string.IsNullOrWhiteSpace(FeedBaseUrl);

    public static AppUpdateOptions Load(string baseDirectory)
    {
        return Load(baseDirectory, Environment.GetEnvironmentVariable);
    }

    public static AppUpdateOptions Load(string baseDirectory, Func<string, string?> getEnvironmentVariable)
    {
        var packageOptions = LoadFromJson(baseDirectory, "appsettings.json");
        var localOptions = LoadFromJson(baseDirectory, "appsettings.local.json");
        var environmentEnabled = getEnvironmentVariable(EnabledEnvironmentVariable);
        var environmentFeedBaseUrl = getEnvironmentVariable(FeedBaseUrlEnvironmentVariable);
        var environmentChannel = getEnvironmentVariable(ChannelEnvironmentVariable);

        // The local file's flag wins whenever it is present, even when it is false. In the string
        // settings below, whitespace-only values count as absent, so the package file's value is
        // used instead.
        var fileEnabled = localOptions?.Updates?.Enabled ?? packageOptions?.Updates?.Enabled;
        var fileFeedBaseUrl = FirstNonEmpty(
            localOptions?.Updates?.FeedBaseUrl,
            packageOptions?.Updates?.FeedBaseUrl);
        var fileChannel = FirstNonEmpty(
            localOptions?.Updates?.Channel,
            packageOptions?.Updates?.Channel);

        var enabled = ResolveEnabled(environmentEnabled, fileEnabled);
        var feedBaseUrl = FirstNonEmpty(environmentFeedBaseUrl, fileFeedBaseUrl, DefaultFeedBaseUrl) ?? string.Empty;
        var channel = NormalizeChannel(FirstNonEmpty(environmentChannel, fileChannel, DefaultChannel));

        return new AppUpdateOptions
        {
            Enabled = enabled,
            FeedBaseUrl = TrimTrailingSlash(feedBaseUrl),
            Channel = channel,
            EnabledSourceDisplay = ResolveSource(
                TryParseBoolean(environmentEnabled, out _) ? environmentEnabled : null,
                localOptions?.Updates?.Enabled?.ToString(),
                packageOptions?.Updates?.Enabled?.ToString(),
                hasDefault: true),
            FeedBaseUrlSourceDisplay = ResolveSource(
                environmentFeedBaseUrl,
                localOptions?.Updates?.FeedBaseUrl,
                packageOptions?.Updates?.FeedBaseUrl,
                hasDefault: true),
            ChannelSourceDisplay = ResolveSource(
                environmentChannel,
                localOptions?.Updates?.Channel,
                packageOptions?.Updates?.Channel,
                hasDefault: true),
        };
    }

    /// <summary>
    /// Null means the file is absent and adds no overrides. Invalid JSON makes the deserializer
    /// throw, and nothing here catches it, so Load fails. Key matching ignores case.
    /// </summary>
    private static LocalSettingsFile? LoadFromJson(string baseDirectory, string fileName)
    {
        var path = Path.Combine(baseDirectory, fileName);
        if (!File.Exists(path))
        {
            return null;
        }

        var json = File.ReadAllText(path);
        return JsonSerializer.Deserialize<LocalSettingsFile>(json, new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
        });
    }

    /// <summary>
    /// Example: env "off" gives false whatever the files say; env "maybe" with no file value gives
    /// true.
    /// </summary>
    private static bool ResolveEnabled(string? environmentValue, bool? fileValue)
    {
        if (TryParseBoolean(environmentValue, out var parsedEnvironmentValue))
        {
            return parsedEnvironmentValue;
        }

        return fileValue ?? true;
    }

    /// <summary>
    /// Trims and lower-cases first, so " YES " parses as true; unrecognized text returns false,
    /// meaning not set rather than disabled.
    /// </summary>
    private static bool TryParseBoolean(string? value, out bool parsed)
    {
        parsed = false;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        switch (value.Trim().ToLowerInvariant())
        {
            case "true":
            case "yes":
            case "on":
            case "1":
                parsed = true;
                return true;
            case "false":
            case "no":
            case "off":
            case "0":
                parsed = false;
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Returns the first entry that is not null, empty or whitespace, untrimmed, or null if there
    /// is none.
    /// </summary>
    private static string? FirstNonEmpty(params string?[] values)
    {
        return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));
    }

    /// <summary>
    /// Checks sources in the same order as value resolution, so the label names the source that
    /// supplied the value.
    /// </summary>
    private static string ResolveSource(
        string? environmentValue,
        string? localFileValue,
        string? packageFileValue,
        bool hasDefault)
    {
        if (!string.IsNullOrWhiteSpace(environmentValue))
        {
            return "Environment variable";
        }

        if (!string.IsNullOrWhiteSpace(localFileValue))
        {
            return "appsettings.local.json";
        }

        if (!string.IsNullOrWhiteSpace(packageFileValue))
        {
            return "appsettings.json";
        }

        return hasDefault ? "Default" : "Missing";
    }

    /// <summary>
    /// Example: " PROD " becomes "production", "Beta" becomes "beta", and blank becomes the default
    /// channel.
    /// </summary>
    private static string NormalizeChannel(string? channel)
    {
        var normalized = string.IsNullOrWhiteSpace(channel)
            ? DefaultChannel
            : channel.Trim().ToLowerInvariant();

        return normalized switch
        {
            "prod" => "production",
            _ => normalized,
        };
    }

    private static string TrimTrailingSlash(string value)
    {
        return value.Trim().TrimEnd('/');
    }

    /// <summary>
    /// Mirrors the JSON shape: a top-level Updates object holding three optional settings.
    /// </summary>
    private sealed class LocalSettingsFile
    {
        public UpdatesSection? Updates { get; init; }
    }

    private sealed class UpdatesSection
    {
        public bool? Enabled { get; init; }

        public string? FeedBaseUrl { get; init; }

        public string? Channel { get; init; }
    }
}
