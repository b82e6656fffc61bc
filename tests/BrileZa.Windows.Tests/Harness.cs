/*
 * Builds the fixtures the tests share. StubServer hosts the server's Program in memory through
 * WebApplicationFactory and exposes a client and Supabase settings aimed at it. AppHarness wires
 * the real view models and core services to that server, with fakes for recording, tickers,
 * clipboard, playback and updates, all under one temporary directory it deletes on dispose.
 * TestBrowser plays the browser in OAuth sign-in. The remaining classes are small fakes that
 * record what the code under test asked of them.
 */
using BrileZa.Windows.App.CrashReporting;
using BrileZa.Windows.App.Services;
using BrileZa.Windows.App.ViewModels;
using BrileZa.Windows.Core.Auth;
using BrileZa.Windows.Core.Backend;
using BrileZa.Windows.Core.Configuration;
using BrileZa.Windows.Integration;
using Microsoft.AspNetCore.Mvc.Testing;

namespace BrileZa.Windows.Tests;

/// <summary>
/// The stand-in server hosted in memory, with the settings that point the client at it.
/// </summary>
public sealed class StubServer : IDisposable
{
    /// <summary>
    /// Sent as the anon key in Settings. The crash tests check that it never leaks into an exported
    /// support bundle.
    /// </summary>
    public const string AnonKey = "local-stub-anon-key";

    private readonly WebApplicationFactory<Program> _factory;

    /// <summary>
    /// Each pair becomes a host setting, such as ("FreeOperationsLimit", "1") in ServerTests. With
    /// no pairs the server runs with its own defaults.
    /// </summary>
    public StubServer(params (string Key, string Value)[] settings)
    {
        _factory = new WebApplicationFactory<Program>().WithWebHostBuilder(builder =>
        {
            foreach (var (key, value) in settings)
            {
                builder.UseSetting(key, value);
            }
        });
        // Redirects are not followed, so TestBrowser can read the Location header of the sign-in
        // response itself.
        Client = _factory.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
        // The URL comes from the factory client's base address. Both values are labeled as
        // environment-variable sources.
        Settings = new SupabaseSettings(
            Client.BaseAddress!.AbsoluteUri, AnonKey, ConfigurationValueSource.EnvironmentVariable, ConfigurationValueSource.EnvironmentVariable);
    }

    public HttpClient Client { get; }

    public SupabaseSettings Settings { get; }

    /// <summary>
    /// Each call builds a new auth service over the shared in-memory client. The browser is left
    /// null when no OAuth flow is needed.
    /// </summary>
    public SupabaseAuthService Auth(IOAuthBrowserLauncher? browser = null) => new(Client, browser);

    public BrileZaBackendService Backend() => new(Client);

    /// <summary>
    /// Signs up with a fixed password and returns the session, using the null-forgiving operator on
    /// it.
    /// </summary>
    public async Task<AuthSession> SignUpAsync(string email = "user@example.com") =>
        (await Auth().SignUpWithPasswordAsync(Settings, email, "secret-password")).Session!;

    /// <summary>
    /// The client is disposed before the factory that created it.
    /// </summary>
    public void Dispose()
    {
        Client.Dispose();
        _factory.Dispose();
    }
}

/// <summary>
/// The view models joined as App.OnStartup joins them, with the real core services against the
/// stand-in and doubles only for the device pieces.
/// </summary>
public sealed class AppHarness : IDisposable
{
    /// <summary>
    /// The constructor body can use Directory and the fake properties because their initializers
    /// have already run before it starts.
    /// </summary>
    public AppHarness(StubServer server, IOAuthBrowserLauncher? browser = null)
    {
        SessionStore = new FileSessionStore(Directory, new XorProtector());
        Preferences = new JsonUserPreferencesStore(Directory);
        Sessions = new SessionManager(server.Auth(browser), SessionStore, server.Settings);
        // Reports and dumps live in separate subfolders of the harness directory. Tests that place
        // dumps create the dumps folder themselves.
        CrashReporter = new CrashReporter(Path.Combine(Directory, "reports"), Path.Combine(Directory, "dumps"), "1.2.3", server.Client);
        var backend = server.Backend();
        // SettingsViewModel gets the harness directory as its last argument, which is where the
        // support bundle export is looked for.
        Main = new MainViewModel(
            Sessions,
            new SignInViewModel(Sessions),
            new RecordViewModel(Sessions, backend, Recording, RecordingTicker, Clipboard, Preferences),
            new HistoryViewModel(Sessions, backend, HistoryTicker, Playback, Clipboard),
            new StatisticsViewModel(Sessions, backend),
            new SettingsViewModel(Sessions, new AppUpdateOptions(), Updates, CrashReporter, Preferences, new DesktopIntegrationService(), Directory));
    }

    /// <summary>
    /// Each harness gets a new temporary folder. Dispose removes it along with everything written
    /// under it.
    /// </summary>
    public string Directory { get; } = System.IO.Directory.CreateTempSubdirectory("brileza-tests").FullName;
    public FileSessionStore SessionStore { get; }
    public JsonUserPreferencesStore Preferences { get; }
    public SessionManager Sessions { get; }
    public CrashReporter CrashReporter { get; }
    public MainViewModel Main { get; }
    public FakeRecording Recording { get; } = new();
    public FakeTicker RecordingTicker { get; } = new();
    public FakeTicker HistoryTicker { get; } = new();
    public FakeClipboard Clipboard { get; } = new();
    public FakePlayback Playback { get; } = new();
    public FakeUpdates Updates { get; } = new();

    /// <summary>
    /// A new account signed in, then the shell started as App.OnStartup starts it.
    /// </summary>
    public static async Task<AppHarness> StartSignedInAsync(StubServer server)
    {
        // Signing up through the session manager before InitializeAsync means the shell starts
        // with a session already present.
        var app = new AppHarness(server);
        await app.Sessions.SignUpAsync("user@example.com", "secret-password");
        await app.Main.InitializeAsync();
        return app;
    }

    /// <summary>
    /// Start runs synchronously and Stop is awaited. The transcript is then read with the
    /// null-forgiving operator.
    /// </summary>
    public async Task<string> RecordAsync()
    {
        Main.Record.StartCommand.Execute(null);
        await Main.Record.StopCommand.ExecuteAsync(null);
        return Main.Record.Transcript!;
    }

    /// <summary>
    /// The recursive delete removes reports, dumps, session and preference files together.
    /// </summary>
    public void Dispose() => System.IO.Directory.Delete(Directory, recursive: true);
}

/// <summary>
/// Does what a browser does: opens the sign-in page, follows its redirect to the loopback
/// address (the fragment stays in the browser), and runs the page's script, if it gets one,
/// which adds the fragment to the query. Given <paramref name="otherCallback"/>, another page
/// sends the browser there instead.
/// </summary>
public sealed class TestBrowser(HttpClient server, Uri? otherCallback = null) : IOAuthBrowserLauncher
{
    /// <summary>
    /// Open blocks until the whole flow finishes by waiting on the Task.Run result. Task.Run keeps
    /// the awaits off the caller's synchronization context, so that wait does not depend on it.
    /// </summary>
    public void Open(Uri uri) => Task.Run(async () =>
    {
        using var signInPage = await server.GetAsync(uri);
        // Without otherCallback, the callback is the Location header of the sign-in response. It
        // is present because the server client does not follow redirects.
        var callback = otherCallback ?? signInPage.Headers.Location!;
        // A separate HttpClient is used for the callback because the factory client only reaches
        // the in-memory host.
        using var browser = new HttpClient();
        var page = await browser.GetStringAsync(callback);
        if (page.Contains("location.hash"))
        {
            // GetLeftPart drops the fragment, which is then appended as query. For example,
            // /cb?state=s#code=x is fetched again as /cb?state=s&code=x, and /cb#code=x becomes
            // /cb?code=x.
            await browser.GetStringAsync(callback.GetLeftPart(UriPartial.Query) + (callback.Query.Length > 0 ? "&" : "?") + callback.Fragment.TrimStart('#'));
        }
    }).GetAwaiter().GetResult();
}

/// <summary>
/// XOR with one fixed byte is its own inverse, so Unprotect simply calls Protect, and a round trip
/// restores the input bytes.
/// </summary>
public sealed class XorProtector : ISessionProtector
{
    public byte[] Protect(byte[] input) => [.. input.Select(value => (byte)(value ^ 0x5A))];

    public byte[] Unprotect(byte[] input) => Protect(input);
}

public sealed class FakeRecording : IRecordingService
{
    private ActiveRecordingSession? _session;

    public bool IsRecording => _session is not null;

    public float CurrentLevel => 0.5f;

    public string GetDefaultInputDeviceName() => "Test microphone";

    /// <summary>
    /// Writes a zero-filled file of 4410 bytes in the temp folder so later upload code has a real
    /// file. The start time is set 65 seconds in the past.
    /// </summary>
    public ActiveRecordingSession Start()
    {
        var path = Path.Combine(Path.GetTempPath(), $"brileza-test-{Guid.NewGuid():N}.wav");
        File.WriteAllBytes(path, new byte[4410]);
        _session = new ActiveRecordingSession(path, GetDefaultInputDeviceName(), DateTimeOffset.UtcNow.AddSeconds(-65));
        return _session;
    }

    public CompletedRecordingSession Stop()
    {
        // Stop without a running session throws. Otherwise the session is cleared and a fixed
        // 1.5-second duration is reported, whatever the start time was.
        var session = _session ?? throw new InvalidOperationException("No recording is in progress.");
        _session = null;
        return new CompletedRecordingSession(session.FilePath, session.DeviceName, TimeSpan.FromSeconds(1.5), 4410);
    }
}

/// <summary>
/// One class serves both ticker interfaces. Start and Stop only flip IsRunning, and Tick fires only
/// when a test calls Raise.
/// </summary>
public sealed class FakeTicker : IRecordingTicker, IHistoryRefreshTicker
{
    public event EventHandler? Tick;

    public bool IsRunning { get; private set; }

    public void Start() => IsRunning = true;

    public void Stop() => IsRunning = false;

    public void Raise() => Tick?.Invoke(this, EventArgs.Empty);
}

public sealed class FakeClipboard : IClipboardService
{
    public string? Text { get; private set; }

    public void SetText(string text) => Text = text;
}

/// <summary>
/// Records the requested source and completes immediately.
/// </summary>
public sealed class FakePlayback : IAudioPlaybackService
{
    public string? Source { get; private set; }

    public Task PlayAsync(string source, CancellationToken cancellationToken = default)
    {
        Source = source;
        return Task.CompletedTask;
    }
}

/// <summary>
/// The status always reads as ready, a check always reports 100 percent progress and a ready
/// update, and applying only sets Applied.
/// </summary>
public sealed class FakeUpdates : IAppUpdateService
{
    public bool Applied { get; private set; }

    public AppUpdateServiceStatus GetStatus() =>
        new(true, true, true, false, "https://feed.test", "test", "Default", "Default", "1.0.0", null, "Ready to check the test channel.");

    public Task<AppUpdateCheckResult> CheckAndPrepareUpdateAsync(IProgress<int>? progress = null, CancellationToken cancellationToken = default)
    {
        progress?.Report(100);
        return Task.FromResult(new AppUpdateCheckResult(AppUpdateCheckOutcome.UpdateReady, "Update 1.1.0 is ready.", "1.1.0"));
    }

    public void ApplyPreparedUpdateAndRestart() => Applied = true;
}
