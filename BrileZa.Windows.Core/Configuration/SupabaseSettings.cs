/*
 * Holds the resolved Supabase URL and anonymous key together with the source each came from, and
 * derives display text from them. It reports whether both values are present, a shortened key, a
 * label for each source, and a combined badge and name that are specific only when both values
 * share one source.
 */
namespace BrileZa.Windows.Core.Configuration;

public sealed record SupabaseSettings(
    string Url,
    string AnonKey,
    ConfigurationValueSource UrlSource,
    ConfigurationValueSource AnonKeySource)
{
    /// <summary>
    /// Whitespace-only values count as absent, matching the loader, which also skips
    /// whitespace-only values.
    /// </summary>
    public bool IsConfigured =>
        !string.IsNullOrWhiteSpace(Url) &&
        !string.IsNullOrWhiteSpace(AnonKey);

    /// <summary>
    /// Shows at most the first six characters plus "...", so an eight-character key shows six and a
    /// four-character key shows all four, each followed by the ellipsis.
    /// </summary>
    public string MaskedAnonKey =>
        string.IsNullOrWhiteSpace(AnonKey)
            ? "Missing"
            : AnonKey[..Math.Min(6, AnonKey.Length)] + "...";

    public string UrlSourceDisplay => FormatSource(UrlSource);

    public string AnonKeySourceDisplay => FormatSource(AnonKeySource);

    /// <summary>
    /// A specific badge appears only when both values share a source; any differing pair, such as
    /// URL from the environment and key from a local file, falls through to "MIXED".
    /// </summary>
    public string EffectiveSourceBadge =>
        UrlSource == ConfigurationValueSource.EnvironmentVariable &&
        AnonKeySource == ConfigurationValueSource.EnvironmentVariable
            ? "ENV VARS" :
        UrlSource == ConfigurationValueSource.AppSettingsLocalJson &&
        AnonKeySource == ConfigurationValueSource.AppSettingsLocalJson
            ? "LOCAL FILE" :
        UrlSource == ConfigurationValueSource.AppSettingsJson &&
        AnonKeySource == ConfigurationValueSource.AppSettingsJson
            ? "PACKAGED" :
        UrlSource == ConfigurationValueSource.Missing &&
        AnonKeySource == ConfigurationValueSource.Missing
            ? "MISSING"
            : "MIXED";

    /// <summary>
    /// Uses the same pairwise checks in the same order as the badge, giving a longer label.
    /// </summary>
    public string EffectiveSourceDisplayName =>
        UrlSource == ConfigurationValueSource.EnvironmentVariable &&
        AnonKeySource == ConfigurationValueSource.EnvironmentVariable
            ? "Environment variables" :
        UrlSource == ConfigurationValueSource.AppSettingsLocalJson &&
        AnonKeySource == ConfigurationValueSource.AppSettingsLocalJson
            ? "appsettings.local.json" :
        UrlSource == ConfigurationValueSource.AppSettingsJson &&
        AnonKeySource == ConfigurationValueSource.AppSettingsJson
            ? "appsettings.json" :
        UrlSource == ConfigurationValueSource.Missing &&
        AnonKeySource == ConfigurationValueSource.Missing
            ? "Configuration unavailable"
            : "Mixed sources";

    /// <summary>
    /// Any value not matched above, including Missing, maps to "Missing".
    /// </summary>
    private static string FormatSource(ConfigurationValueSource source) =>
        source switch
        {
            ConfigurationValueSource.EnvironmentVariable => "Environment variable",
            ConfigurationValueSource.AppSettingsLocalJson => "appsettings.local.json",
            ConfigurationValueSource.AppSettingsJson => "appsettings.json",
            _ => "Missing"
        };
}
