/*
 * Immutable counts from one crash-upload pass over managed reports and dumps, with shared all-zero
 * instances for an empty pass and for a pass declined because another upload was running.
 */
namespace BrileZa.Windows.App.CrashReporting;

public sealed record CrashUploadSummary(
    int ManagedReportsDiscovered,
    int ManagedReportsUploaded,
    int ManagedReportsFailed,
    int DumpsDiscovered,
    int DumpsUploaded,
    int DumpsSkipped,
    int DumpsFailed,
    bool UploadAlreadyRunning = false)
{
    public static CrashUploadSummary Empty { get; } = new(0, 0, 0, 0, 0, 0, 0);

    public static CrashUploadSummary AlreadyRunning { get; } = new(0, 0, 0, 0, 0, 0, 0, UploadAlreadyRunning: true);

    /// <summary>
    /// True if anything was discovered or an upload was already running; the uploaded, skipped and
    /// failed counts are not checked here.
    /// </summary>
    public bool HasActivity =>
        ManagedReportsDiscovered > 0
        || DumpsDiscovered > 0
        || UploadAlreadyRunning;
}
