/*
 * Backs the settings screen: it exposes the Supabase settings, update options and a desktop
 * integration summary, and runs commands that check for and apply an app update, upload crash
 * reports, export a support bundle and sign out. A check writes its outcome into UpdateMessage,
 * UpdateStatus and IsUpdateReady, and IsUpdateReady decides whether ApplyUpdateCommand can run.
 * The crash upload mode is read from the preferences store when the view model is built and
 * written back on every change. Failures from applying an update or writing the bundle are shown
 * as messages rather than thrown.
 */
using BrileZa.Windows.App.CrashReporting;
using BrileZa.Windows.App.Services;
using BrileZa.Windows.App.UI.Search;
using BrileZa.Windows.Core.Configuration;
using BrileZa.Windows.Integration;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BrileZa.Windows.App.ViewModels;

public sealed partial class SettingsViewModel(
    SessionManager sessions,
    AppUpdateOptions updateOptions,
    IAppUpdateService updates,
    CrashReporter crashReporter,
    IUserPreferencesStore preferences,
    DesktopIntegrationService integration,
    string supportBundleDirectory) : ObservableObject
{
    /// <summary>
    /// Read through on every access, so it reflects whatever settings the session manager holds at
    /// that moment.
    /// </summary>
    public SupabaseSettings Supabase => sessions.Settings;

    public AppUpdateOptions UpdateOptions { get; } = updateOptions;

    /// <summary>
    /// Taken once when the view model is built, so later integration changes are not shown.
    /// </summary>
    public DesktopIntegrationSummary Integration { get; } = integration.GetSummary();

    public IReadOnlyList<CrashUploadMode> CrashUploadModes { get; } = Enum.GetValues<CrashUploadMode>();

    /// <summary>
    /// Starts from the service's status at construction and is read again after each update check.
    /// </summary>
    [ObservableProperty]
    private AppUpdateServiceStatus _updateStatus = updates.GetStatus();

    [ObservableProperty]
    private int _updateProgress;

    [ObservableProperty]
    private string? _updateMessage;

    /// <summary>
    /// Raising CanExecuteChanged on each change makes the Apply button re-check IsUpdateReady, so
    /// it turns on only after a check prepares an update.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ApplyUpdateCommand))]
    private bool _isUpdateReady;

    /// <summary>
    /// Set here from the saved preferences without running OnCrashUploadModeChanged, so building
    /// the view model writes nothing back.
    /// </summary>
    [ObservableProperty]
    private CrashUploadMode _crashUploadMode = preferences.Load().CrashUploadMode;

    [ObservableProperty]
    private string? _crashUploadMessage;

    [ObservableProperty]
    private string? _supportBundleMessage;

    /// <summary>
    /// Reloads the stored preferences and saves a copy with only the mode replaced, so other saved
    /// preferences keep their values.
    /// </summary>
    partial void OnCrashUploadModeChanged(CrashUploadMode value) =>
        preferences.Save(preferences.Load() with { CrashUploadMode = value });

    [RelayCommand]
    private async Task CheckForUpdatesAsync()
    {
        // Resets the bar so a second check does not start from the last run's percentage.
        UpdateProgress = 0;
        // Progress<int> posts each report to the synchronization context it was created on, so
        // UpdateProgress is set there and not on the service's thread.
        var result = await updates.CheckAndPrepareUpdateAsync(new Progress<int>(value => UpdateProgress = value));
        UpdateMessage = result.Message;
        IsUpdateReady = result.Outcome == AppUpdateCheckOutcome.UpdateReady;
        UpdateStatus = updates.GetStatus();
    }

    [RelayCommand(CanExecute = nameof(IsUpdateReady))]
    private void ApplyUpdate()
    {
        try
        {
            updates.ApplyPreparedUpdateAndRestart();
        }
        catch (Exception exception)
        {
            UpdateMessage = exception.Message;
        }
    }

    [RelayCommand]
    private async Task UploadCrashReportsAsync()
    {
        // Passes the current mode with requestedByUser set and a condition that always allows the
        // pass.
        var summary = await crashReporter.RunUploadPassAsync(sessions.Settings, CrashUploadMode, requestedByUser: true, () => true);
        // Checked in order: Off wins over any summary, then an upload already running, then
        // nothing to do; otherwise counts, e.g. "Reports: 2 of 3 uploaded, 1 failed."
        CrashUploadMessage = CrashUploadMode == CrashUploadMode.Off
            ? "Crash uploads are off."
            : summary.UploadAlreadyRunning
                ? "An upload is already running."
                : !summary.HasActivity
                    ? "No crash reports are waiting."
                    : $"Reports: {summary.ManagedReportsUploaded} of {summary.ManagedReportsDiscovered} uploaded, {summary.ManagedReportsFailed} failed. " +
                      $"Dumps: {summary.DumpsUploaded} of {summary.DumpsDiscovered} uploaded, {summary.DumpsSkipped} skipped, {summary.DumpsFailed} failed.";
    }

    [RelayCommand]
    private void ExportSupportBundle()
    {
        try
        {
            // Named from the local time to the second, so two exports within the same second get
            // the same path.
            var path = Path.Combine(supportBundleDirectory, $"BrileZa-support-{DateTime.Now:yyyyMMdd-HHmmss}.zip");
            SupportBundleContents.Collect(crashReporter, sessions.Settings, UpdateStatus, Integration).WriteZip(path);
            SupportBundleMessage = $"Support bundle written to {path}";
        }
        catch (Exception exception)
        {
            SupportBundleMessage = exception.Message;
        }
    }

    /// <summary>
    /// Signing out is left wholly to the session manager.
    /// </summary>
    [RelayCommand]
    private void SignOut() => sessions.SignOut();
}
