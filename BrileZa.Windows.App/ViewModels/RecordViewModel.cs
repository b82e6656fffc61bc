/*
 * Drives one recording at a time. Start begins capture and the ticker pushes level and elapsed
 * time to the view. Stop halts the ticker, finishes the file and sends it through CallAsync for
 * transcription with the chosen model, then shows the text and copies it. LoadAsync fills in the
 * device name and model list and restores the saved model. Each model selection is written back to
 * preferences at once. Failures show in StatusMessage.
 */
using BrileZa.Windows.App.Services;
using BrileZa.Windows.Core.Backend;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BrileZa.Windows.App.ViewModels;

public sealed partial class RecordViewModel : ObservableObject
{
    private readonly SessionManager _sessions;
    private readonly IBrileZaBackendService _backend;
    private readonly IRecordingService _recording;
    private readonly IRecordingTicker _ticker;
    private readonly IClipboardService _clipboard;
    private readonly IUserPreferencesStore _preferences;
    /// <summary>
    /// Set by Start; UpdateLiveValues measures elapsed time from its start stamp.
    /// </summary>
    private ActiveRecordingSession? _activeRecording;

    public RecordViewModel(
        SessionManager sessions,
        IBrileZaBackendService backend,
        IRecordingService recording,
        IRecordingTicker ticker,
        IClipboardService clipboard,
        IUserPreferencesStore preferences)
    {
        _sessions = sessions;
        _backend = backend;
        _recording = recording;
        _ticker = ticker;
        _clipboard = clipboard;
        _preferences = preferences;
        _ticker.Tick += (_, _) => UpdateLiveValues();
    }

    [ObservableProperty]
    private string _deviceName = string.Empty;

    /// <summary>
    /// Holds the built-in catalog until LoadAsync replaces it.
    /// </summary>
    [ObservableProperty]
    private IReadOnlyList<TranscriptionModelDefinition> _models = TranscriptionModelCatalog.FallbackModels;

    [ObservableProperty]
    private TranscriptionModelDefinition? _selectedModel;

    [ObservableProperty]
    private float _level;

    [ObservableProperty]
    private string _elapsed = "00:00";

    [ObservableProperty]
    private string? _transcript;

    [ObservableProperty]
    private string? _statusMessage;

    /// <summary>
    /// The server's list wins; the built-in catalog stands in when it cannot be had. The saved
    /// choice is selected when it is listed, else the catalog's preferred model.
    /// </summary>
    public async Task LoadAsync()
    {
        try
        {
            // A device failure is reported but does not stop the model list from loading.
            DeviceName = _recording.GetDefaultInputDeviceName();
        }
        catch (Exception exception)
        {
            StatusMessage = $"No input device: {exception.Message}";
        }

        IReadOnlyList<TranscriptionModelDefinition> models;
        try
        {
            models = await _backend.FetchAvailableModelsAsync(_sessions.Settings);
        }
        catch (Exception)
        {
            // Any fetch failure falls through to the built-in catalog.
            models = [];
        }

        // An empty list from the server is treated like a failure.
        Models = models.Count > 0 ? models : TranscriptionModelCatalog.FallbackModels;
        var savedId = _preferences.Load().TranscriptionModelId;
        // A saved id that is missing from the current list falls back to the catalog's preferred
        // model.
        var selectedId = Models.Any(model => model.Id == savedId)
            ? savedId
            : TranscriptionModelCatalog.ResolvePreferredModelId(Models);
        // Null if even the resolved id is not in the list.
        SelectedModel = Models.FirstOrDefault(model => model.Id == selectedId);
    }

    partial void OnSelectedModelChanged(TranscriptionModelDefinition? value)
    {
        if (value is not null)
        {
            // Loads, changes one field and saves, so other preferences survive. LoadAsync's own
            // selection also passes through here.
            _preferences.Save(_preferences.Load() with { TranscriptionModelId = value.Id });
        }
    }

    [RelayCommand]
    private void Start()
    {
        try
        {
            // Throws while a recording is already running; the catch shows the message and the
            // ticker stays off.
            _activeRecording = _recording.Start();
            DeviceName = _activeRecording.DeviceName;
            Transcript = null;
            StatusMessage = "Recording…";
            _ticker.Start();
        }
        catch (Exception exception)
        {
            StatusMessage = exception.Message;
        }
    }

    [RelayCommand]
    private async Task StopAsync()
    {
        // The ticker stops before capture ends, so no level is read from a finished recording.
        _ticker.Stop();
        Level = 0;
        try
        {
            // Throws when nothing is recording, which ends up in StatusMessage.
            var completed = _recording.Stop();
            // Falls back to the catalog's preference when nothing is selected.
            var modelId = SelectedModel?.Id ?? TranscriptionModelCatalog.ResolvePreferredModelId(Models);
            StatusMessage = "Transcribing…";
            var result = await _sessions.CallAsync(session => _backend.TranscribeRecordingAsync(
                _sessions.Settings, session, completed.FilePath, completed.Duration, modelId));
            Transcript = result.Text;
            // The text is copied automatically, with no separate copy step.
            _clipboard.SetText(result.Text);
            StatusMessage = "Transcript copied to the clipboard.";
        }
        catch (Exception exception)
        {
            StatusMessage = exception.Message;
        }
    }

    private void UpdateLiveValues()
    {
        Level = _recording.CurrentLevel;
        if (_activeRecording is not null)
        {
            // For example, 75 seconds shows "01:15".
            Elapsed = (DateTimeOffset.UtcNow - _activeRecording.StartedAtUtc).ToString(@"mm\:ss");
        }
    }
}
