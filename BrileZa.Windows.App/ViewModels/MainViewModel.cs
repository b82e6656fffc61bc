/*
 * Composes the section view models and decides which one is shown. CurrentView returns SignIn
 * while SessionManager has no session, otherwise the view model for SelectedSection. Both a
 * section change and a sign-in or sign-out go to ActivateSection. ActivateSection runs the history
 * ticker only on the History section while signed in, and reloads statistics whenever that section
 * becomes active.
 */
using BrileZa.Windows.App.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BrileZa.Windows.App.ViewModels;

/// <summary>
/// The shell: sign-in while there is no session, else the selected section.
/// </summary>
public sealed partial class MainViewModel : ObservableObject
{
    private readonly SessionManager _sessions;
    /// <summary>
    /// Starts false, so the first restored session counts as a sign-in.
    /// </summary>
    private bool _wasSignedIn;

    public MainViewModel(
        SessionManager sessions,
        SignInViewModel signIn,
        RecordViewModel record,
        HistoryViewModel history,
        StatisticsViewModel statistics,
        SettingsViewModel settings)
    {
        _sessions = sessions;
        SignIn = signIn;
        Record = record;
        History = history;
        Statistics = statistics;
        Settings = settings;
        _sessions.SessionChanged += (_, _) => OnSessionChanged();
    }

    public SignInViewModel SignIn { get; }

    public RecordViewModel Record { get; }

    public HistoryViewModel History { get; }

    public StatisticsViewModel Statistics { get; }

    public SettingsViewModel Settings { get; }

    /// <summary>
    /// Every ShellSection value, in declaration order.
    /// </summary>
    public IReadOnlyList<ShellSection> Sections { get; } = Enum.GetValues<ShellSection>();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CurrentView))]
    private ShellSection _selectedSection = ShellSection.Record;

    public bool IsSignedIn => _sessions.Session is not null;

    public string? SignedInEmail => _sessions.Session?.Email;

    public object CurrentView => !IsSignedIn
        ? SignIn
        : SelectedSection switch
        {
            ShellSection.History => History,
            ShellSection.Statistics => Statistics,
            ShellSection.Settings => Settings,
            _ => Record,
        };

    /// <summary>
    /// A stored session that cannot be refreshed leaves the user at sign-in with the reason.
    /// </summary>
    public async Task InitializeAsync()
    {
        try
        {
            await _sessions.RestoreAsync();
        }
        catch (Exception exception)
        {
            // The failure reason is shown on the sign-in view, which stays current because the
            // session was cleared.
            SignIn.StatusMessage = exception.Message;
        }

        // Runs whether or not restore succeeded, so the device and models fill in even while
        // signed out.
        await Record.LoadAsync();
    }

    partial void OnSelectedSectionChanged(ShellSection value) => ActivateSection();

    private void OnSessionChanged()
    {
        // Raised on every session change, refreshes included, so bindings stay current.
        OnPropertyChanged(nameof(IsSignedIn));
        OnPropertyChanged(nameof(SignedInEmail));
        OnPropertyChanged(nameof(CurrentView));
        // A refreshed session changes nothing on screen, so sections start only on sign-in or out.
        if (IsSignedIn != _wasSignedIn)
        {
            _wasSignedIn = IsSignedIn;
            ActivateSection();
        }
    }

    private void ActivateSection()
    {
        // Passing false on sign-out or when leaving History stops the ticker.
        History.SetActive(IsSignedIn && SelectedSection == ShellSection.History);
        if (IsSignedIn && SelectedSection == ShellSection.Statistics)
        {
            _ = Statistics.LoadAsync();
        }
    }
}
