/*
 * Resolves Supabase settings from two optional JSON files in a base directory and two environment
 * variables. Each value is chosen on its own by precedence: environment variable first, then
 * appsettings.local.json, then appsettings.json. The source that supplied each value is recorded
 * so the settings can report it. Files and variables are read again on every call to Load.
 */
using System.Text.Json;

namespace BrileZa.Windows.Core.Configuration;

public static class WindowsAppSettingsLoader
{
    private const string SupabaseUrlEnvironmentVariable = "SUPABASE_URL";
    private const string SupabaseAnonKeyEnvironmentVariable = "SUPABASE_ANON_KEY";

    public static SupabaseSettings Load(string baseDirectory)
    {
        // Both files are read before precedence is applied; a file that does not exist gives null
        // and drops out of the choice.
        var packageSettings = LoadFromJson(baseDirectory, "appsettings.json");
        var localSettings = LoadFromJson(baseDirectory, "appsettings.local.json");

        var environmentUrl = Environment.GetEnvironmentVariable(SupabaseUrlEnvironmentVariable);
        var environmentAnonKey = Environment.GetEnvironmentVariable(SupabaseAnonKeyEnvironmentVariable);

        // URL and key are picked separately, so they can come from different sources, e.g. URL
        // from SUPABASE_URL and key from appsettings.json.
        var resolvedUrl = FirstNonEmpty(
            environmentUrl,
            localSettings?.Supabase?.Url,
            packageSettings?.Supabase?.Url);

        var resolvedAnonKey = FirstNonEmpty(
            environmentAnonKey,
            localSettings?.Supabase?.AnonKey,
            packageSettings?.Supabase?.AnonKey);

        // Unresolved values become empty strings rather than null, which IsConfigured then reports
        // as not configured.
        return new SupabaseSettings(
            resolvedUrl ?? string.Empty,
            resolvedAnonKey ?? string.Empty,
            ResolveSource(environmentUrl, localSettings?.Supabase?.Url, packageSettings?.Supabase?.Url),
            ResolveSource(environmentAnonKey, localSettings?.Supabase?.AnonKey, packageSettings?.Supabase?.AnonKey));
    }

    private static LocalSettingsFile? LoadFromJson(string baseDirectory, string fileName)
    {
        var filePath = Path.Combine(baseDirectory, fileName);
        if (!File.Exists(filePath))
        {
            return null;
        }

        var json = File.ReadAllText(filePath);
        // Property names match case-insensitively, so "supabase" and "url" bind as well as
        // "Supabase" and "Url"; malformed JSON throws a JsonException out of Load.
        return JsonSerializer.Deserialize<LocalSettingsFile>(
            json,
            new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });
    }

    /// <summary>
    /// Returns the first value that is neither null nor whitespace, or null when there is none.
    /// </summary>
    private static string? FirstNonEmpty(params string?[] values) =>
        values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));

    /// <summary>
    /// Checks in the same order as the FirstNonEmpty calls in Load, so the reported source matches
    /// the value that was chosen.
    /// </summary>
    private static ConfigurationValueSource ResolveSource(
        string? environmentValue,
        string? localFileValue,
        string? packageFileValue)
    {
        if (!string.IsNullOrWhiteSpace(environmentValue))
        {
            return ConfigurationValueSource.EnvironmentVariable;
        }

        if (!string.IsNullOrWhiteSpace(localFileValue))
        {
            return ConfigurationValueSource.AppSettingsLocalJson;
        }

        if (!string.IsNullOrWhiteSpace(packageFileValue))
        {
            return ConfigurationValueSource.AppSettingsJson;
        }

        return ConfigurationValueSource.Missing;
    }

    /// <summary>
    /// Only the Supabase section is mapped; other JSON properties in the file are ignored.
    /// </summary>
    private sealed class LocalSettingsFile
    {
        public SupabaseSection? Supabase { get; init; }
    }

    private sealed class SupabaseSection
    {
        public string? Url { get; init; }
        public string? AnonKey { get; init; }
    }
}
