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
    /// <summary>
    /// Progress reports integers; the outcome is returned in the result rather than thrown.
    /// </summary>
    Task<AppUpdateCheckResult> CheckAndPrepareUpdateAsync(IProgress<int>? progress = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// Only meaningful after a check returned UpdateReady.
    /// </summary>
    void ApplyPreparedUpdateAndRestart();
}
