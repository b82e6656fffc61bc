/*
 * Runs each user-facing job through the view models against the in-process stub server, then
 * checks view state, the saved session, clipboard, playback and preferences. Each test builds its
 * own StubServer and AppHarness and disposes both with using; StartSignedInAsync gives an app that
 * is already past sign-in. Expected texts such as error messages and transcripts come from the
 * stub server's responses, so changing the stub's wording breaks these assertions.
 */
using BrileZa.Windows.App.CrashReporting;
using BrileZa.Windows.App.Services;
using BrileZa.Windows.App.ViewModels;
using BrileZa.Windows.Core.Backend;

namespace BrileZa.Windows.Tests;

/// <summary>
/// Each job driven through the view models as the App joins them, against the stand-in server.
/// </summary>
public sealed class AppJobTests
{
    [Fact]
    public async Task SignInWithPasswordShowsTheShellAndSavesTheSession()
    {
        using var server = new StubServer();
        await server.SignUpAsync("user@example.com");
        using var app = new AppHarness(server);
        await app.Main.InitializeAsync();
        var signIn = app.Main.SignIn;
        Assert.Same(signIn, app.Main.CurrentView);

        signIn.Email = "user@example.com";
        // With no password the view model stops at its own field check and never reaches the
        // server.
        await signIn.SignInCommand.ExecuteAsync(null);
        Assert.Equal("Enter your email and password.", signIn.StatusMessage);
        signIn.Password = "wrong-password";
        await signIn.SignInCommand.ExecuteAsync(null);
        // The expected text is the error_description the stub's token route returns for a wrong
        // password.
        Assert.Equal("Invalid login credentials", signIn.StatusMessage);
        signIn.Password = "secret-password";
        await signIn.SignInCommand.ExecuteAsync(null);

        Assert.Same(app.Main.Record, app.Main.CurrentView);
        Assert.Equal("user@example.com", app.SessionStore.Load()!.Email);
        // The session file must not hold the access token as plain text.
        Assert.DoesNotContain(app.SessionStore.Load()!.AccessToken, File.ReadAllText(Path.Combine(app.Directory, "session.bin")));
    }

    [Fact]
    public async Task CreateAccountSaysWhenTheEmailMustBeConfirmed()
    {
        // With confirmation required, the stub's signup returns only the user and no tokens, so
        // nothing is saved and the app stays signed out.
        using var server = new StubServer(("RequireEmailConfirmation", "true"));
        using var app = new AppHarness(server);
        app.Main.SignIn.Email = "new@example.com";
        app.Main.SignIn.Password = "secret-password";

        await app.Main.SignIn.CreateAccountCommand.ExecuteAsync(null);

        Assert.Equal("Check new@example.com for a confirmation link, then sign in.", app.Main.SignIn.StatusMessage);
        Assert.False(app.Main.IsSignedIn);
        Assert.Null(app.SessionStore.Load());
    }

    [Fact]
    public async Task ContinueWithGoogleSignsInThroughTheSystemBrowserCallback()
    {
        // The stub's authorize route signs in the account named by this setting, so the signed-in
        // email shows that the browser callback was used.
        using var server = new StubServer(("GoogleAccountEmail", "google.person@example.com"));
        using var app = new AppHarness(server, new TestBrowser(server.Client));

        await app.Main.SignIn.ContinueWithGoogleCommand.ExecuteAsync(null);

        Assert.Null(app.Main.SignIn.StatusMessage);
        Assert.Equal("google.person@example.com", app.Main.SignedInEmail);
        Assert.Same(app.Main.Record, app.Main.CurrentView);

        var foreign = await server.SignUpAsync("other@example.com");
        // The second browser lands on a callback carrying another account's tokens; the app must
        // stay signed out.
        using var misled = new AppHarness(server, new TestBrowser(server.Client, new Uri($"http://localhost:5173/auth/callback#access_token={foreign.AccessToken}&refresh_token={foreign.RefreshToken}")));
        await misled.Main.SignIn.ContinueWithGoogleCommand.ExecuteAsync(null);
        Assert.False(misled.Main.IsSignedIn);
    }

    [Fact]
    public async Task ExpiredStoredSessionIsRefreshedAtStart()
    {
        using var server = new StubServer();
        var session = await server.SignUpAsync();
        using var app = new AppHarness(server);
        // The access token is unknown to the stub and expired a minute ago, so startup must
        // refresh before showing the shell.
        app.SessionStore.Save(session with { AccessToken = "stale", ExpiresAt = DateTimeOffset.UtcNow.AddMinutes(-1) });

        await app.Main.InitializeAsync();

        Assert.Same(app.Main.Record, app.Main.CurrentView);
        // A refresh issues a new refresh token, so the saved one differs from the original.
        Assert.NotEqual(session.RefreshToken, app.SessionStore.Load()!.RefreshToken);
        // The stub removes a refresh token when it is used, so refreshing again with the original
        // session fails.
        await Assert.ThrowsAsync<InvalidOperationException>(() => server.Auth().RefreshSessionAsync(server.Settings, session));
        await app.Main.Statistics.LoadAsync();
        // Loading with the refreshed session succeeds, so no message is shown.
        Assert.Null(app.Main.Statistics.StatusMessage);
    }

    [Fact]
    public async Task RefusedCallIsRefreshedAndRetriedElseSignsOut()
    {
        using var server = new StubServer();
        var session = await server.SignUpAsync();
        using var app = new AppHarness(server);
        // "revoked" was never issued by the stub, so the first call gets 401; the app refreshes
        // with the still-valid refresh token and retries.
        app.SessionStore.Save(session with { AccessToken = "revoked" });
        await app.Main.InitializeAsync();

        await app.Main.Statistics.LoadAsync();
        Assert.NotNull(app.Main.Statistics.Response);
        Assert.NotEqual("revoked", app.SessionStore.Load()!.AccessToken);

        // With both tokens unknown the refresh fails with the stub's grant error text, and the app
        // signs out and clears the stored session.
        app.SessionStore.Save(session with { AccessToken = "revoked", RefreshToken = "revoked" });
        await app.Main.InitializeAsync();
        await app.Main.Statistics.LoadAsync();
        Assert.Equal("Invalid Refresh Token: Refresh Token Not Found", app.Main.Statistics.StatusMessage);
        Assert.Same(app.Main.SignIn, app.Main.CurrentView);
        Assert.Null(app.SessionStore.Load());
    }

    [Fact]
    public async Task ModelChoiceComesFromTheServerElseTheCatalogAndIsRemembered()
    {
        using var server = new StubServer();
        using var app = new AppHarness(server);
        await app.Main.InitializeAsync();
        var record = app.Main.Record;
        // A list from the server is a new object, never the fallback catalog itself.
        Assert.NotSame(TranscriptionModelCatalog.FallbackModels, record.Models);
        Assert.Equal("whisper-large-v3", record.SelectedModel!.Id);

        record.SelectedModel = record.Models.Single(model => model.Id == "whisper-1");
        // An empty URL keeps this view model off the server, so it falls back to the catalog;
        // sharing app.Preferences lets it restore the whisper-1 choice made above.
        var offline = new RecordViewModel(
            new SessionManager(server.Auth(), app.SessionStore, server.Settings with { Url = "" }),
            server.Backend(), app.Recording, app.RecordingTicker, app.Clipboard, app.Preferences);
        await offline.LoadAsync();

        Assert.Same(TranscriptionModelCatalog.FallbackModels, offline.Models);
        Assert.Equal("whisper-1", offline.SelectedModel!.Id);
        Assert.Equal("Test microphone", offline.DeviceName);
    }

    [Fact]
    public async Task RecordingShowsLevelAndTimeThenTranscribesAndCopies()
    {
        using var server = new StubServer();
        using var app = await AppHarness.StartSignedInAsync(server);
        var record = app.Main.Record;

        record.StartCommand.Execute(null);
        app.RecordingTicker.Raise();
        // Level and elapsed time are what the test recording service gives after a single tick.
        Assert.Equal((true, 0.5f, "01:05"), (app.RecordingTicker.IsRunning, record.Level, record.Elapsed));
        await record.StopCommand.ExecuteAsync(null);

        Assert.False(app.RecordingTicker.IsRunning);
        // The stub's transcribe route builds the text from model name, duration and byte count,
        // and the view model copies it to the clipboard.
        Assert.Equal("Whisper V3 (Groq) heard 1.5 seconds of audio in 4410 bytes.", record.Transcript);
        Assert.Equal(record.Transcript, app.Clipboard.Text);
    }

    [Fact]
    public async Task HistoryFiltersPagesPlaysAndCopiesWhileShown()
    {
        using var server = new StubServer();
        using var app = await AppHarness.StartSignedInAsync(server);
        // Ten runs plus one with whisper-1 make 11 items; the stub returns newest first, so the
        // whisper-1 transcript heads page one, pages read 1-10 and 11-11, and Previous is off on
        // the first page and Next on the last.
        for (var run = 0; run < 10; run++)
        {
            await app.RecordAsync();
        }

        app.Main.Record.SelectedModel = app.Main.Record.Models.Single(model => model.Id == "whisper-1");
        var newest = await app.RecordAsync();
        var history = app.Main.History;

        app.Main.SelectedSection = ShellSection.History;
        Assert.True(app.HistoryTicker.IsRunning);
        await history.SearchCommand.ExecuteAsync(null);
        Assert.Equal(("1-10 of 11", newest), (history.PageDisplay, history.Items[0].Text));
        Assert.False(history.PreviousPageCommand.CanExecute(null));
        await history.NextPageCommand.ExecuteAsync(null);
        Assert.Equal("11-11 of 11", history.PageDisplay);
        Assert.False(history.NextPageCommand.CanExecute(null));

        // The stub matches the keyword case-insensitively within transcript text, which begins
        // with the model name, so only the whisper-1 item is expected.
        history.Keyword = "whisper 1";
        await history.SearchCommand.ExecuteAsync(null);
        var item = Assert.Single(history.Items);
        await history.PlayCommand.ExecuteAsync(item);
        history.CopyCommand.Execute(item);
        Assert.Equal(item.AudioUrl, app.Playback.Source);
        // The signed URL goes back to the stub, which serves the stored 4410 bytes named in the
        // transcript.
        Assert.Equal(4410, (await server.Client.GetByteArrayAsync(app.Playback.Source)).Length);
        Assert.Equal(newest, app.Clipboard.Text);

        // A start time an hour ahead excludes every item, since the stub keeps only items created
        // at or after it.
        history.StartTime = DateTimeOffset.Now.AddHours(1).ToString("yyyy-MM-dd HH:mm");
        await history.SearchCommand.ExecuteAsync(null);
        Assert.Empty(history.Items);
        // An unparsable time is caught by the view model, which shows a format hint.
        history.EndTime = "not a time";
        await history.SearchCommand.ExecuteAsync(null);
        Assert.StartsWith("Enter times such as", history.StatusMessage);

        app.Main.SelectedSection = ShellSection.Statistics;
        // Leaving History stops its ticker, which runs only while that section is shown.
        Assert.False(app.HistoryTicker.IsRunning);
    }

    [Fact]
    public async Task StatisticsShowTheRangeWithTrendsModelUsageAndQuota()
    {
        using var server = new StubServer();
        using var app = await AppHarness.StartSignedInAsync(server);
        await app.RecordAsync();
        await app.RecordAsync();
        var statistics = app.Main.Statistics;

        // Month makes the stub count from 30 days back.
        statistics.SelectedTimeRange = StatisticsTimeRange.Month;
        await statistics.LoadCommand.ExecuteAsync(null);

        var response = statistics.Response!;
        // Two runs of 1.5 seconds give 3s in total, and 2 successes out of 2 attempts give 100%.
        Assert.Equal((2, "3s", "100%"), (response.Statistics.TotalTranscriptions, response.Statistics.TotalDurationDisplay, response.Statistics.SuccessRateDisplay));
        // One model takes all runs, so 100%, and its 1.5-second average shows as 2s.
        Assert.Equal(("whisper-large-v3", "100%", "2s avg"), (response.Statistics.ModelUsage[0].Model, response.Statistics.ModelUsage[0].PercentageDisplay, response.Statistics.ModelUsage[0].AverageDurationDisplay));
        // One point per day from 30 days back through today inclusive gives 31 points, and both
        // recordings fall on the last one.
        Assert.Equal(31, response.Trends!.Count);
        Assert.Equal(2, response.Trends[^1].Count);
        // Two runs used 2 credits against the stub's default limit of 100.
        Assert.Equal(("Free", "2 / 100"), (response.Quota!.PlanDisplay, response.Quota.UsageDisplay));
    }

    [Fact]
    public async Task UpdateCheckShowsItsOutcomeAndAppliesTheReadyUpdate()
    {
        using var server = new StubServer();
        using var app = new AppHarness(server);
        var settings = app.Main.Settings;
        // Apply stays off until a check prepares an update.
        Assert.False(settings.ApplyUpdateCommand.CanExecute(null));

        await settings.CheckForUpdatesCommand.ExecuteAsync(null);
        settings.ApplyUpdateCommand.Execute(null);

        // The message and the Applied flag come from the harness's update service.
        Assert.Equal("Update 1.1.0 is ready.", settings.UpdateMessage);
        Assert.True(app.Updates.Applied);
    }

    [Fact]
    public async Task ShellShowsEachSectionAndSignsOut()
    {
        using var server = new StubServer();
        using var app = await AppHarness.StartSignedInAsync(server);

        Assert.Equal([ShellSection.Record, ShellSection.History, ShellSection.Statistics, ShellSection.Settings], app.Main.Sections);
        app.Main.SelectedSection = ShellSection.Settings;
        var settings = Assert.IsType<SettingsViewModel>(app.Main.CurrentView);
        Assert.Equal(server.Settings.Url, settings.Supabase.Url);
        Assert.Equal("PARTIAL", settings.Integration.StatusLabel);
        // Setting the mode saves it at once, so it is still stored after signing out.
        settings.CrashUploadMode = CrashUploadMode.Manual;
        settings.SignOutCommand.Execute(null);

        Assert.Same(app.Main.SignIn, app.Main.CurrentView);
        Assert.Null(app.SessionStore.Load());
        Assert.Equal(CrashUploadMode.Manual, app.Preferences.Load().CrashUploadMode);
    }
}
