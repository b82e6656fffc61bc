/*
 * Wraps Velopack's UpdateManager to report update status, check for and download an update, and
 * apply a downloaded update with a restart. GetStatus and CheckAndPrepareUpdateAsync first check
 * the Enabled and IsConfigured options and stop early if either is false. Each call builds a fresh
 * manager from the configured feed URL and channel, so the only state carried between a download
 * and a later apply is the manager's UpdatePendingRestart. Status and check failures become
 * messages in the result, while apply failures are rethrown. Every step leaves an "updates"
 * breadcrumb when a crash reporter exists.
 */
using Velopack;

namespace BrileZa.Windows.App.Services;

public sealed class VelopackAppUpdateService : IAppUpdateService
{
    private readonly AppUpdateOptions _options;

    public VelopackAppUpdateService(AppUpdateOptions options)
    {
        _options = options;
    }

    public AppUpdateServiceStatus GetStatus()
    {
        // The disabled check comes first, so a disabled app still reports its real IsConfigured
        // value.
        if (!_options.Enabled)
        {
            return CreateUnavailableStatus(false, _options.IsConfigured, "Manual updates are disabled by configuration.");
        }

        if (!_options.IsConfigured)
        {
            return CreateUnavailableStatus(true, false, "No Velopack update feed is configured.");
        }

        // Any exception from building the manager or reading its properties produces an
        // unavailable status in which enabled and configured are both true.
        try
        {
            var manager = CreateManager();
            var pendingVersion = manager.UpdatePendingRestart?.Version?.ToString();
            var currentVersion = manager.CurrentVersion?.ToString();
            // Portable is tested first, so the app is labelled "portable" whenever IsPortable is
            // true, regardless of IsInstalled.
            var runtimeMode = manager.IsPortable
                ? "portable"
                : manager.IsInstalled
                    ? "installed"
                    : "development";
            // A downloaded update takes priority over the ready-to-check message. A run that is
            // neither installed nor portable gets the development message.
            var message = pendingVersion is not null
                ? $"Update {pendingVersion} is downloaded and ready to apply."
                : manager.IsInstalled || manager.IsPortable
                    ? $"Ready to check the {NormalizeChannelForDisplay(_options.Channel)} channel."
                    : "This is not a Velopack-installed app, so manual update checks are skipped in development runs.";

            return new AppUpdateServiceStatus(
                true,
                true,
                manager.IsInstalled,
                manager.IsPortable,
                _options.FeedBaseUrl,
                _options.Channel,
                _options.FeedBaseUrlSourceDisplay,
                _options.ChannelSourceDisplay,
                currentVersion,
                pendingVersion,
                $"{message} Runtime mode: {runtimeMode}.");
        }
        catch (Exception exception)
        {
            AddBreadcrumb("status-failure", exception.GetType().Name);
            return CreateUnavailableStatus(true, true, $"Update status is unavailable: {exception.Message}");
        }
    }

    public async Task<AppUpdateCheckResult> CheckAndPrepareUpdateAsync(
        IProgress<int>? progress = null,
        CancellationToken cancellationToken = default)
    {
        if (!_options.Enabled)
        {
            AddBreadcrumb("check-skipped", "disabled");
            return new AppUpdateCheckResult(
                AppUpdateCheckOutcome.Disabled,
                "Manual updates are disabled by configuration.");
        }

        if (!_options.IsConfigured)
        {
            AddBreadcrumb("check-skipped", "not-configured");
            return new AppUpdateCheckResult(
                AppUpdateCheckOutcome.NotConfigured,
                "No Velopack update feed is configured.");
        }

        try
        {
            AddBreadcrumb("check-start", $"channel={_options.Channel}");
            var manager = CreateManager();
            // Development runs return before any feed request or pending-update lookup.
            if (!manager.IsInstalled && !manager.IsPortable)
            {
                AddBreadcrumb("check-skipped", "not-installed");
                return new AppUpdateCheckResult(
                    AppUpdateCheckOutcome.NotInstalled,
                    "This development build is not installed by Velopack. Install BrileZa with the Velopack installer before checking for updates.");
            }

            var pendingRestartUpdate = manager.UpdatePendingRestart;
            // An update that is already downloaded short-circuits the check, and the feed is not
            // contacted again.
            if (pendingRestartUpdate is not null)
            {
                var pendingVersion = pendingRestartUpdate.Version?.ToString();
                AddBreadcrumb("pending-update-found", pendingVersion);
                return new AppUpdateCheckResult(
                    AppUpdateCheckOutcome.UpdateReady,
                    $"Update {pendingVersion ?? "downloaded"} is ready. Restart BrileZa to apply it.",
                    pendingVersion);
            }

            // A null result means the channel has no newer release.
            var updateInfo = await manager.CheckForUpdatesAsync();
            if (updateInfo is null)
            {
                AddBreadcrumb("check-no-update");
                return new AppUpdateCheckResult(
                    AppUpdateCheckOutcome.NoUpdateAvailable,
                    "BrileZa is up to date on this channel.");
            }

            var targetVersion = updateInfo.TargetFullRelease.Version?.ToString();
            AddBreadcrumb("download-start", targetVersion);
            // Reporting 0 before the download and 100 after it gives a listener a start value and
            // an end value around Velopack's own progress.
            progress?.Report(0);
            // Adapts the IProgress to the Action<int> that Velopack expects. Null is passed when
            // there is no listener.
            Action<int>? velopackProgress = progress is null
                ? null
                : value => progress.Report(value);
            await manager.DownloadUpdatesAsync(updateInfo, velopackProgress, cancellationToken);
            progress?.Report(100);

            // Prefers the manager's pending-restart release after the download and falls back to
            // the target release. If both versions are null, the message reads "Update downloaded
            // is ready".
            pendingRestartUpdate = manager.UpdatePendingRestart ?? updateInfo.TargetFullRelease;
            var readyVersion = pendingRestartUpdate.Version?.ToString() ?? targetVersion;
            AddBreadcrumb("download-success", readyVersion);
            return new AppUpdateCheckResult(
                AppUpdateCheckOutcome.UpdateReady,
                $"Update {readyVersion ?? "downloaded"} is ready. Restart BrileZa to apply it.",
                readyVersion);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown before the general catch so that it reaches the caller
            // instead of becoming a Failed outcome.
            throw;
        }
        catch (Exception exception)
        {
            AddBreadcrumb("check-failure", exception.GetType().Name);
            return new AppUpdateCheckResult(
                AppUpdateCheckOutcome.Failed,
                $"Update check failed: {exception.Message}");
        }
    }

    /// <summary>
    /// Does not consult the Enabled or IsConfigured options. It depends only on a pending-restart
    /// update being present.
    /// </summary>
    public void ApplyPreparedUpdateAndRestart()
    {
        AddBreadcrumb("apply-start");
        try
        {
            var manager = CreateManager();
            var pendingRestartUpdate = manager.UpdatePendingRestart;
            if (pendingRestartUpdate is null)
            {
                AddBreadcrumb("apply-missing");
                throw new InvalidOperationException("No downloaded update is ready to apply.");
            }

            // Hands the pending release to Velopack, which applies it and restarts the app.
            manager.ApplyUpdatesAndRestart(pendingRestartUpdate);
        }
        catch (Exception exception)
        {
            // The breadcrumb records only the exception type. The bare throw then rethrows the
            // same exception to the caller.
            AddBreadcrumb("apply-failure", exception.GetType().Name);
            throw;
        }
    }

    /// <summary>
    /// Installed and portable are reported as false and both versions as null, because no manager
    /// was consulted.
    /// </summary>
    private AppUpdateServiceStatus CreateUnavailableStatus(bool enabled, bool isConfigured, string message)
    {
        return new AppUpdateServiceStatus(
            enabled,
            isConfigured,
            false,
            false,
            _options.FeedBaseUrl,
            _options.Channel,
            _options.FeedBaseUrlSourceDisplay,
            _options.ChannelSourceDisplay,
            null,
            null,
            message);
    }

    private UpdateManager CreateManager()
    {
        return new UpdateManager(
            _options.FeedBaseUrl,
            new UpdateOptions { ExplicitChannel = _options.Channel },
            locator: null);
    }

    /// <summary>
    /// A null, empty or whitespace channel is shown as AppUpdateOptions.DefaultChannel. For
    /// example, " " displays as the default channel name.
    /// </summary>
    private static string NormalizeChannelForDisplay(string? channel)
    {
        return string.IsNullOrWhiteSpace(channel) ? AppUpdateOptions.DefaultChannel : channel;
    }

    private static void AddBreadcrumb(string action, string? detail = null)
    {
        // If App.CrashReporter is null, the breadcrumb is dropped without error.
        App.CrashReporter?.AddBreadcrumb("updates", action, detail);
    }
}
