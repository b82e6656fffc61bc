/*
 * Starts the WPF app and wires every service by hand, with no container. Main lets Velopack act
 * first, then builds and runs App. OnStartup creates the crash reporter before anything else so
 * the three unhandled-exception hooks are in place early. It then loads settings, shares one
 * HttpClient between crash uploads, auth and backend, and composes the section view models into
 * MainViewModel. Finally it shows the window, restores the session and runs a start-up crash
 * upload pass governed by the saved upload mode.
 */
using System.Net.Http;
using System.Windows;
using BrileZa.Windows.App.CrashReporting;
using BrileZa.Windows.App.Services;
using BrileZa.Windows.App.ViewModels;
using BrileZa.Windows.Core.Auth;
using BrileZa.Windows.Core.Backend;
using BrileZa.Windows.Core.Configuration;
using BrileZa.Windows.Integration;
using Velopack;

namespace BrileZa.Windows.App;

public partial class App : Application
{
    /// <summary>
    /// Null until OnStartup assigns it.
    /// </summary>
    public static CrashReporter? CrashReporter { get; private set; }

    [STAThread]
    public static void Main()
    {
        // Velopack runs first: during install, update and uninstall it handles the hook and exits.
        VelopackApp.Build().Run();
        // InitializeComponent loads the App.xaml resources; Run then starts the dispatcher loop,
        // which raises Startup and so calls OnStartup.
        var app = new App();
        app.InitializeComponent();
        app.Run();
    }

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        var httpClient = new HttpClient();
        var appVersion = new DefaultClientRequestMetadataProvider().GetMetadata().AppVersion;
        var reporter = new CrashReporter(CrashReporter.DefaultReportsDirectory, CrashReporter.DefaultDumpsDirectory, appVersion, httpClient);
        CrashReporter = reporter;
        // The three handlers only write a report tagged with their source. Handled is left unset
        // on the dispatcher event, so WPF treats the exception as unhandled.
        DispatcherUnhandledException += (_, args) => reporter.WriteReport(args.Exception, "dispatcher");
        AppDomain.CurrentDomain.UnhandledException += (_, args) => reporter.WriteReport((Exception)args.ExceptionObject, "app-domain");
        TaskScheduler.UnobservedTaskException += (_, args) => reporter.WriteReport(args.Exception, "unobserved-task");
        CrashSeed.ScheduleFromEnvironment(reporter, Dispatcher);

        // The session file and preferences file both live in this per-user folder.
        var dataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrileZa");
        var supabase = WindowsAppSettingsLoader.Load(AppContext.BaseDirectory);
        var updateOptions = AppUpdateOptions.Load(AppContext.BaseDirectory);
        var preferences = new JsonUserPreferencesStore(dataDirectory);
        var sessions = new SessionManager(
            new SupabaseAuthService(httpClient),
            new FileSessionStore(dataDirectory, new DpapiSessionProtector()),
            supabase);
        var backend = new BrileZaBackendService(httpClient);
        var clipboard = new WpfClipboardService();
        // The two tickers are separate timers: 100 ms drives the live level and elapsed time while
        // recording, and 30 s drives the history refresh.
        var main = new MainViewModel(
            sessions,
            new SignInViewModel(sessions),
            new RecordViewModel(sessions, backend, new NAudioRecordingService(), new DispatcherTimerTicker(TimeSpan.FromMilliseconds(100)), clipboard, preferences),
            new HistoryViewModel(sessions, backend, new DispatcherTimerTicker(TimeSpan.FromSeconds(30)), new MediaPlayerAudioPlaybackService(), clipboard),
            new StatisticsViewModel(sessions, backend),
            new SettingsViewModel(
                sessions,
                updateOptions,
                new VelopackAppUpdateService(updateOptions),
                reporter,
                preferences,
                new DesktopIntegrationService(),
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)));
        // The window shows the sign-in view until InitializeAsync restores a session and
        // SessionChanged swaps CurrentView.
        new MainWindow { DataContext = main }.Show();
        await main.InitializeAsync();

        // With requestedByUser false, Manual and Off upload nothing. Prompt shows this dialog only
        // when reports or dumps are pending. The mode is read from preferences at this moment.
        await reporter.RunUploadPassAsync(
            supabase,
            preferences.Load().CrashUploadMode,
            requestedByUser: false,
            () => MessageBox.Show(
                "BrileZa has crash reports from an earlier run. Send them to help fix the problem?",
                "BrileZa",
                MessageBoxButton.YesNo) == MessageBoxResult.Yes);
    }
}
