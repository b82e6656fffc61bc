/*
 * Contract for an update service: it reports status, checks for and prepares an update with
 * integer progress, and applies a prepared update with a restart.
 */
namespace BrileZa.Windows.App.Services;

public enum AppUpdateCheckOutcome
{
    Disabled,
    NotConfigured,
    NotInstalled,
    NoUpdateAvailable,
    UpdateReady,
    Failed,
}

public interface IAppUpdateService
{
    AppUpdateServiceStatus GetStatus();
    Task<AppUpdateCheckResult> CheckAndPrepareUpdateAsync(IProgress<int>? progress = null, CancellationToken cancellationToken = default);
    void ApplyPreparedUpdateAndRestart();
}

/// <summary>
/// Pairs the feed URL and channel with display text for where each came from; the current and
/// pending versions may be null.
/// </summary>
public sealed record AppUpdateServiceStatus(
    bool IsEnabled,
    bool IsConfigured,
    bool IsInstalled,
    bool IsPortable,
    string FeedBaseUrl,
    string Channel,
    string FeedBaseUrlSourceDisplay,
    string ChannelSourceDisplay,
    string? CurrentVersion,
    string? PendingVersion,
    string Message);

public sealed record AppUpdateCheckResult(
    AppUpdateCheckOutcome Outcome,
    string Message,
    string? Version = null);
