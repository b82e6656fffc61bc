/*
 * Records crash context and ships it to the server. Breadcrumbs sit in a bounded queue behind a
 * lock, so any thread may add them. WriteReport snapshots the breadcrumbs into one JSON file per
 * exception. RunUploadPassAsync decides from the upload mode whether a pass may run.
 * UploadPendingAsync then sends each pending report, and each native dump under the size cap,
 * through TryUploadAsync, which deletes a file only when the server accepted it. An interlocked
 * flag keeps passes from overlapping.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using BrileZa.Windows.Core.Configuration;

namespace BrileZa.Windows.App.CrashReporting;

/// <summary>
/// TimestampUtc comes from DateTimeOffset.UtcNow in AddBreadcrumb.
/// </summary>
public sealed record CrashBreadcrumb(
    DateTimeOffset TimestampUtc,
    string Category,
    string Action,
    string? Detail);

/// <summary>
/// Exception holds the full ToString text with stack traces and inner exceptions, while
/// ExceptionType and Message repeat its head for quick reading. Breadcrumbs is a copy taken at
/// capture time.
/// </summary>
public sealed record CrashReport(
    DateTimeOffset CapturedAtUtc,
    string Source,
    string ExceptionType,
    string Message,
    string Exception,
    string AppVersion,
    IReadOnlyList<CrashBreadcrumb> Breadcrumbs);

/// <summary>
/// Keeps recent breadcrumbs, writes one JSON report per unhandled exception and uploads pending
/// reports and native dumps. It uses no WPF type; the App hooks the WPF events into it.
/// </summary>
public sealed class CrashReporter(
    string reportsDirectory,
    string dumpsDirectory,
    string appVersion,
    HttpClient? httpClient = null)
{
    /// <summary>
    /// Once the queue holds 50 entries, the 51st enqueue drops the oldest.
    /// </summary>
    private const int MaxBreadcrumbs = 50;
    /// <summary>
    /// Larger dumps are skipped and kept, since the upload route takes a single request body.
    /// </summary>
    private const long MaxDumpBytes = 50L * 1024 * 1024;

    public static string DefaultReportsDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrileZa", "CrashReports");

    /// <summary>
    /// Where Windows Error Reporting writes local dumps unless told otherwise.
    /// </summary>
    public static string DefaultDumpsDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CrashDumps");

    /// <summary>
    /// Used only when no client is supplied.
    /// </summary>
    private readonly HttpClient _httpClient = httpClient ?? new HttpClient();
    private readonly Queue<CrashBreadcrumb> _breadcrumbs = new();
    private readonly Lock _breadcrumbGate = new();
    /// <summary>
    /// 0 while idle and 1 while a pass runs; it is an int so Interlocked can swap it.
    /// </summary>
    private int _uploadRunning;

    public string AppVersion => appVersion;

    public void AddBreadcrumb(string category, string action, string? detail = null)
    {
        lock (_breadcrumbGate)
        {
            _breadcrumbs.Enqueue(new CrashBreadcrumb(DateTimeOffset.UtcNow, category, action, detail));
            // A loop rather than a single Dequeue, so the bound holds even if the queue were ever
            // over-full.
            while (_breadcrumbs.Count > MaxBreadcrumbs)
            {
                _breadcrumbs.Dequeue();
            }
        }
    }

    public IReadOnlyList<CrashBreadcrumb> GetBreadcrumbs()
    {
        lock (_breadcrumbGate)
        {
            // Copies under the lock, so callers can enumerate the list without holding the gate
            // while AddBreadcrumb keeps running.
            return [.. _breadcrumbs];
        }
    }

    /// <summary>
    /// Source names where the exception was caught: dispatcher, app-domain or unobserved-task.
    /// </summary>
    public string WriteReport(Exception exception, string source)
    {
        var capturedAt = DateTimeOffset.UtcNow;
        var report = new CrashReport(
            capturedAt,
            source,
            exception.GetType().FullName ?? exception.GetType().Name,
            exception.Message,
            exception.ToString(),
            appVersion,
            GetBreadcrumbs());

        // Recreated on every write, so a deleted folder does not make the report fail.
        Directory.CreateDirectory(reportsDirectory);
        // The yyyyMMdd-HHmmssfff stamp makes ordinal order match capture order, which
        // GetPendingReports relies on for newest first. The GUID keeps two reports from the same
        // millisecond apart.
        var path = Path.Combine(reportsDirectory, $"crash-{capturedAt:yyyyMMdd-HHmmssfff}-{Guid.NewGuid():N}.json");
        File.WriteAllText(path, JsonSerializer.Serialize(report, new JsonSerializerOptions { WriteIndented = true }));
        return path;
    }

    /// <summary>
    /// Newest first.
    /// </summary>
    public IReadOnlyList<string> GetPendingReports() =>
        Directory.Exists(reportsDirectory)
            ? [.. Directory.GetFiles(reportsDirectory, "crash-*.json").OrderByDescending(path => path, StringComparer.Ordinal)]
            : [];

    /// <summary>
    /// Only dumps whose names start with BrileZa are picked up; other programs' dumps in the shared
    /// folder are left alone.
    /// </summary>
    private IReadOnlyList<string> GetPendingDumps() =>
        Directory.Exists(dumpsDirectory) ? Directory.GetFiles(dumpsDirectory, "BrileZa*.dmp") : [];

    /// <summary>
    /// Auto uploads at start-up, Prompt at start-up once the user agrees, Manual only when the user
    /// asks, Off never. A user request runs in every mode but Off.
    /// </summary>
    public Task<CrashUploadSummary> RunUploadPassAsync(
        SupabaseSettings settings,
        CrashUploadMode mode,
        bool requestedByUser,
        Func<bool> userAgrees,
        CancellationToken cancellationToken = default)
    {
        // Under Prompt, a user request skips the question. Otherwise the || and && short-circuit,
        // so userAgrees runs only when something is pending and no dialog appears for empty
        // folders. Off and any unknown value give false.
        var allowed = mode switch
        {
            CrashUploadMode.Auto => true,
            CrashUploadMode.Prompt => requestedByUser || ((GetPendingReports().Count > 0 || GetPendingDumps().Count > 0) && userAgrees()),
            CrashUploadMode.Manual => requestedByUser,
            _ => false,
        };

        // A refused pass returns Empty without touching the disk further or the network.
        return allowed ? UploadPendingAsync(settings, cancellationToken) : Task.FromResult(CrashUploadSummary.Empty);
    }

    public async Task<CrashUploadSummary> UploadPendingAsync(SupabaseSettings settings, CancellationToken cancellationToken = default)
    {
        // Sets the flag to 1 only if it was 0. A second caller during a pass sees 1 and gets
        // AlreadyRunning instead of uploading the same files twice.
        if (Interlocked.CompareExchange(ref _uploadRunning, 1, 0) != 0)
        {
            return CrashUploadSummary.AlreadyRunning;
        }

        try
        {
            // Both lists are taken once; files written during the pass wait for the next one.
            var reports = GetPendingReports();
            var dumps = GetPendingDumps();
            int reportsUploaded = 0, reportsFailed = 0, dumpsUploaded = 0, dumpsSkipped = 0, dumpsFailed = 0;

            foreach (var report in reports)
            {
                if (await TryUploadAsync(settings, report, "managed", cancellationToken))
                {
                    reportsUploaded++;
                }
                else
                {
                    reportsFailed++;
                }
            }

            foreach (var dump in dumps)
            {
                // An oversized dump is counted as skipped and stays on disk.
                if (new FileInfo(dump).Length > MaxDumpBytes)
                {
                    dumpsSkipped++;
                    continue;
                }

                if (await TryUploadAsync(settings, dump, "dump", cancellationToken))
                {
                    dumpsUploaded++;
                }
                else
                {
                    dumpsFailed++;
                }
            }

            // Logged as a breadcrumb, so the outcome appears in the next report written.
            AddBreadcrumb("crash-upload", "pass-complete", $"reports={reportsUploaded}/{reports.Count} dumps={dumpsUploaded}/{dumps.Count}");
            return new CrashUploadSummary(reports.Count, reportsUploaded, reportsFailed, dumps.Count, dumpsUploaded, dumpsSkipped, dumpsFailed);
        }
        finally
        {
            // Runs on success, failure and cancellation alike, so a thrown pass never blocks later
            // passes.
            Volatile.Write(ref _uploadRunning, 0);
        }
    }

    /// <summary>
    /// A file is deleted only after the server accepted it; any failure keeps it for the next pass.
    /// </summary>
    private async Task<bool> TryUploadAsync(SupabaseSettings settings, string path, string kind, CancellationToken cancellationToken)
    {
        try
        {
            // TrimEnd avoids a double slash when the configured URL ends with one.
            using var request = new HttpRequestMessage(
                HttpMethod.Post,
                new Uri($"{settings.Url.TrimEnd('/')}/functions/v1/crash-reports", UriKind.Absolute));
            // The anon key goes both in the apikey header and as the bearer token.
            request.Headers.Add("apikey", settings.AnonKey);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", settings.AnonKey);
            // One multipart form: the file bytes under "file" with the original name, and "kind"
            // set to "managed" or "dump".
            request.Content = new MultipartFormDataContent
            {
                { new ByteArrayContent(await File.ReadAllBytesAsync(path, cancellationToken)), "file", Path.GetFileName(path) },
                { new StringContent(kind), "kind" },
            };

            using var response = await _httpClient.SendAsync(request, cancellationToken);
            // A non-success status keeps the file for the next pass.
            if (!response.IsSuccessStatusCode)
            {
                return false;
            }

            File.Delete(path);
            return true;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Only the file name and exception type are recorded. Cancellation is excluded by the
            // filter, so it propagates out of the pass.
            AddBreadcrumb("crash-upload", "failure", $"{Path.GetFileName(path)}: {exception.GetType().Name}");
            return false;
        }
    }
}
