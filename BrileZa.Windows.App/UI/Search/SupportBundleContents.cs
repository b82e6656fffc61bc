/*
 * Gathers app, runtime, configuration, update and integration status, breadcrumbs and up to five
 * pending crash reports into named text entries, then writes them to a zip archive. Collect builds
 * the instance, and each text passes through Add, so Redact runs before anything is stored. Redact
 * replaces user profile names first and token query values second. WriteZip writes only what
 * Collect stored.
 */
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using BrileZa.Windows.App.CrashReporting;
using BrileZa.Windows.App.Services;
using BrileZa.Windows.Core.Configuration;
using BrileZa.Windows.Integration;

namespace BrileZa.Windows.App.UI.Search;

/// <summary>
/// The diagnostics a support request needs, every entry redacted as it is added. Crash reports are
/// written as plain text, since JSON would double the backslashes the user path regex looks for.
/// </summary>
public sealed partial class SupportBundleContents
{
    private const int NewestCrashReports = 5;

    /// <summary>
    /// Maps entry names to redacted text; adding a name that already exists replaces the earlier
    /// text.
    /// </summary>
    private readonly Dictionary<string, string> _entries = new(StringComparer.Ordinal);

    public static SupportBundleContents Collect(
        CrashReporter crashReporter,
        SupabaseSettings supabase,
        AppUpdateServiceStatus updateStatus,
        DesktopIntegrationSummary integration)
    {
        var summary = new StringBuilder()
            .AppendLine($"App version: {crashReporter.AppVersion}")
            .AppendLine($"Runtime: {RuntimeInformation.FrameworkDescription} on {RuntimeInformation.OSDescription}")
            .AppendLine($"Supabase URL: {supabase.Url} ({supabase.UrlSourceDisplay})")
            .AppendLine($"Supabase anon key: {supabase.MaskedAnonKey} ({supabase.AnonKeySourceDisplay})")
            .AppendLine($"Configuration: {supabase.EffectiveSourceDisplayName} [{supabase.EffectiveSourceBadge}]")
            .AppendLine($"Updates: {updateStatus}")
            .AppendLine($"{integration.Headline}: {integration.StatusLabel}");
        foreach (var check in integration.Checks)
        {
            summary.AppendLine($"- {check.Title}: {check.State}");
        }

        var bundle = new SupportBundleContents();
        bundle.Add("summary.txt", summary.ToString());
        bundle.Add("breadcrumbs.txt", FormatBreadcrumbs(crashReporter.GetBreadcrumbs()));
        foreach (var path in crashReporter.GetPendingReports().Take(NewestCrashReports))
        {
            var report = JsonSerializer.Deserialize<CrashReport>(File.ReadAllText(path))!;
            bundle.Add(
                $"crash-reports/{Path.GetFileNameWithoutExtension(path)}.txt",
                $"{report.CapturedAtUtc:O} {report.Source} version {report.AppVersion}{Environment.NewLine}{report.Exception}{Environment.NewLine}{FormatBreadcrumbs(report.Breadcrumbs)}");
        }

        return bundle;
    }

    /// <summary>
    /// C:\Users\name becomes C:\Users\&lt;user&gt;, and ?access_token=abc becomes
    /// ?access_token=&lt;redacted&gt;.
    /// </summary>
    public static string Redact(string text) =>
        QueryTokenRegex().Replace(UserPathRegex().Replace(text, "${prefix}<user>"), "${key}=<redacted>");

    public void WriteZip(string path)
    {
        // Resolving to a full path first gives a bare file name such as bundle.zip a directory,
        // since its directory name would otherwise be empty.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // Create mode makes a new archive and fails if a file already exists at path.
        using var archive = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (name, text) in _entries)
        {
            // Disposing the writer at the end of each iteration closes the entry before the next
            // CreateEntry, which Create mode requires.
            using var writer = new StreamWriter(archive.CreateEntry(name).Open());
            writer.Write(text);
        }
    }

    /// <summary>
    /// For example, C:\Users\name\x?token=1 is stored as
    /// C:\Users\&lt;user&gt;\x?token=&lt;redacted&gt;.
    /// </summary>
    private void Add(string name, string text) => _entries[name] = Redact(text);

    /// <summary>
    /// Writes one line per breadcrumb with round-trip timestamps, and an empty sequence yields an
    /// empty string.
    /// </summary>
    private static string FormatBreadcrumbs(IEnumerable<CrashBreadcrumb> breadcrumbs) =>
        string.Join(
            Environment.NewLine,
            breadcrumbs.Select(breadcrumb => $"{breadcrumb.TimestampUtc:O} {breadcrumb.Category} {breadcrumb.Action} {breadcrumb.Detail}"));
}
