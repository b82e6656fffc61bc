using BrileZa.Windows.App.CrashReporting;
using BrileZa.Windows.App.Services;
using BrileZa.Windows.App.UI.Search;
using BrileZa.Windows.Core.Configuration;
using BrileZa.Windows.Integration;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BrileZa.Windows.App.ViewModels;

public sealed partial class SettingsViewModel : ObservableObject
{
    private readonly SessionManager _sessions;
    private readonly IAppUpdateService _updates;
    private readonly CrashReporter _crashReporter;
    private readonly IUserPreferencesStore _preferences;
    private readonly string _supportBundleDirectory;

    public SettingsViewModel(
        SessionManager sessions,
        AppUpdateOptions updateOptions,
        IAppUpdateService updates,
        CrashReporter crashReporter,
        IUserPreferencesStore preferences,
        DesktopIntegrationService integration,
        string supportBundleDirectory)
    {
        _sessions = sessions;
        _updates = updates;
        _crashReporter = crashReporter;
        _preferences = preferences;
        _supportBundleDirectory = supportBundleDirectory;
        UpdateOptions = updateOptions;
        Integration = integration.GetSummary();
        _updateStatus = updates.GetStatus();
        _crashUploadMode = preferences.Load().CrashUploadMode;
    }

    public SupabaseSettings Supabase => _sessions.Settings;

    public AppUpdateOptions UpdateOptions { get; }

    public DesktopIntegrationSummary Integration { get; }

    public IReadOnlyList<CrashUploadMode> CrashUploadModes { get; } = Enum.GetValues<CrashUploadMode>();

    [ObservableProperty]
    private AppUpdateServiceStatus _updateStatus;

    [ObservableProperty]
    private int _updateProgress;

    [ObservableProperty]
    private string? _updateMessage;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ApplyUpdateCommand))]
    private bool _isUpdateReady;

    [ObservableProperty]
    private CrashUploadMode _crashUploadMode;

    [ObservableProperty]
    private string? _crashUploadMessage;

    [ObservableProperty]
    private string? _supportBundleMessage;

    partial void OnCrashUploadModeChanged(CrashUploadMode value) =>
        _preferences.Save(_preferences.Load() with { CrashUploadMode = value });

    [RelayCommand]
    private async Task CheckForUpdatesAsync()
    {
        UpdateProgress = 0;
        var result = await _updates.CheckAndPrepareUpdateAsync(new Progress<int>(value => UpdateProgress = value));
        UpdateMessage = result.Message;
        IsUpdateReady = result.Outcome == AppUpdateCheckOutcome.UpdateReady;
        UpdateStatus = _updates.GetStatus();
    }

    [RelayCommand(CanExecute = nameof(IsUpdateReady))]
    private void ApplyUpdate()
    {
        try
        {
            _updates.ApplyPreparedUpdateAndRestart();
        }
        catch (Exception exception)
        {
            UpdateMessage = exception.Message;
        }
    }

    [RelayCommand]
    private async Task UploadCrashReportsAsync()
    {
        var summary = await _crashReporter.RunUploadPassAsync(_sessions.Settings, CrashUploadMode, requestedByUser: true, () => true);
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
            var path = Path.Combine(_supportBundleDirectory, $"BrileZa-support-{DateTime.Now:yyyyMMdd-HHmmss}.zip");
            SupportBundleContents.Collect(_crashReporter, _sessions.Settings, UpdateStatus, Integration).WriteZip(path);
            SupportBundleMessage = $"Support bundle written to {path}";
        }
        catch (Exception exception)
        {
            SupportBundleMessage = exception.Message;
        }
    }

    [RelayCommand]
    private void SignOut() => _sessions.SignOut();
}
