/*
 * Exercises the crash reporter directly and through the settings view model. It covers writing
 * reports with breadcrumbs, uploading pending reports and dumps to the in-memory server, keeping
 * files when uploads fail, choosing passes by upload mode, and exporting a redacted support
 * bundle. Every test uses a newly created temporary directory, either through AppHarness or
 * directly, so reports and dumps written by one test are not seen by another.
 */
using System.IO.Compression;
using System.Net;
using BrileZa.Windows.App.CrashReporting;

namespace BrileZa.Windows.Tests;

public sealed class CrashReportingTests
{
    [Fact]
    public async Task UploadNowSendsAndRemovesReportsAndDumpsAndCountsThem()
    {
        using var server = new StubServer();
        using var app = new AppHarness(server);
        app.CrashReporter.AddBreadcrumb("record", "start", "whisper-1");
        var report = app.CrashReporter.WriteReport(new InvalidOperationException("boom"), "dispatcher");
        var dumps = Directory.CreateDirectory(Path.Combine(app.Directory, "dumps")).FullName;
        // Only the dump named after the app executable is expected to upload. The other dump is
        // not counted at all, not even as skipped, and stays on disk, as the final assertion on
        // the remaining file names checks.
        File.WriteAllBytes(Path.Combine(dumps, "BrileZa.Windows.App.exe.42.dmp"), [1, 2, 3]);
        File.WriteAllBytes(Path.Combine(dumps, "Other.exe.7.dmp"), [1]);
        // The report is read before the upload because a successful pass deletes it, and the path
        // from WriteReport would then point at nothing.
        var written = File.ReadAllText(report);

        await app.Main.Settings.UploadCrashReportsCommand.ExecuteAsync(null);

        Assert.Contains("boom", written);
        Assert.Contains("\"Action\": \"start\"", written);
        // Both counts are 1 of 1: one managed report and only the app's own dump.
        Assert.Equal("Reports: 1 of 1 uploaded, 0 failed. Dumps: 1 of 1 uploaded, 0 skipped, 0 failed.", app.Main.Settings.CrashUploadMessage);
        Assert.Empty(app.CrashReporter.GetPendingReports());
        Assert.Equal(["Other.exe.7.dmp"], Directory.GetFiles(dumps).Select(Path.GetFileName));
    }

    [Fact]
    public async Task FailedUploadsKeepTheFilesAndAnOverlappingPassReturnsAlreadyRunning()
    {
        using var server = new StubServer();
        var directory = Directory.CreateTempSubdirectory("brileza-crash").FullName;
        var handler = new HeldFailingHandler();
        // The reporter gets an HttpClient over a handler that fails every request, and its dumps
        // folder is a subfolder the test never creates.
        var reporter = new CrashReporter(directory, Path.Combine(directory, "none"), "1.2.3", new HttpClient(handler));
        reporter.WriteReport(new InvalidOperationException("first"), "app-domain");

        // The first pass is not awaited. Its request waits inside the handler until Release
        // completes, so the second call overlaps it and returns at once with the shared
        // AlreadyRunning summary.
        var firstPass = reporter.UploadPendingAsync(server.Settings);
        var overlapping = await reporter.UploadPendingAsync(server.Settings);
        // Release is completed only after the overlapping call has returned. Released earlier, the
        // first pass could finish and the second call would run a real pass instead.
        handler.Release.SetResult();
        var summary = await firstPass;

        Assert.Same(CrashUploadSummary.AlreadyRunning, overlapping);
        // This is the released pass's summary. The report stays pending because its upload got a
        // server error.
        Assert.Equal(new CrashUploadSummary(1, 0, 1, 0, 0, 0, 0), summary);
        Assert.Single(reporter.GetPendingReports());
    }

    [Fact]
    public async Task UploadModeDecidesWhichPassesRun()
    {
        using var server = new StubServer();
        using var app = new AppHarness(server);
        app.CrashReporter.WriteReport(new InvalidOperationException("kept"), "unobserved-task");
        // Counts how many times the prompt callback runs across the five passes.
        var asked = 0;
        bool Decline()
        {
            asked++;
            return false;
        }

        // Off does nothing even when the user asks, Manual does nothing at startup, and a declined
        // Prompt keeps the report. An agreed Prompt uploads it, and the last pass finds nothing
        // left.
        var off = await app.CrashReporter.RunUploadPassAsync(server.Settings, CrashUploadMode.Off, requestedByUser: true, Decline);
        var manualAtStart = await app.CrashReporter.RunUploadPassAsync(server.Settings, CrashUploadMode.Manual, requestedByUser: false, Decline);
        var promptDeclined = await app.CrashReporter.RunUploadPassAsync(server.Settings, CrashUploadMode.Prompt, requestedByUser: false, Decline);
        var promptAgreed = await app.CrashReporter.RunUploadPassAsync(server.Settings, CrashUploadMode.Prompt, requestedByUser: false, () => true);
        var nothingLeft = await app.CrashReporter.RunUploadPassAsync(server.Settings, CrashUploadMode.Prompt, requestedByUser: false, Decline);

        Assert.All([off, manualAtStart, promptDeclined, nothingLeft], summary => Assert.False(summary.HasActivity));
        Assert.Equal(1, promptAgreed.ManagedReportsUploaded);
        // asked is 1 because only the declined Prompt pass called Decline. Off, Manual and the
        // pass with nothing pending never asked.
        Assert.Equal(1, asked);
    }

    [Fact]
    public async Task SupportBundleRedactsUserFoldersAndTokens()
    {
        using var server = new StubServer();
        using var app = new AppHarness(server);
        // The breadcrumb carries a Windows user folder and a URL whose query holds token and key
        // values. The report message below carries a Unix-style user path.
        app.CrashReporter.AddBreadcrumb("playback", "open", @"C:\Users\alice\AppData\Local\BrileZa https://x.test/a?access_token=abc123&apikey=key456#f");
        app.CrashReporter.WriteReport(new IOException("/Users/bob/Library/brileza.log is locked"), "dispatcher");

        app.Main.Settings.ExportSupportBundleCommand.Execute(null);

        // The bundle is found by name pattern in the harness directory, which SettingsViewModel
        // received as its last constructor argument. Single fails if no bundle or more than one
        // was written.
        using var zip = ZipFile.OpenRead(Directory.GetFiles(app.Directory, "BrileZa-support-*.zip").Single());
        var entries = zip.Entries.ToDictionary(entry => entry.FullName, entry => new StreamReader(entry.Open()).ReadToEnd());
        var text = string.Join("\n", entries.Values);
        Assert.Contains("summary.txt", entries.Keys);
        Assert.Contains(entries.Keys, name => name.StartsWith("crash-reports/"));
        Assert.Contains(@"C:\Users\<user>\AppData", text);
        Assert.Contains("/Users/<user>/Library", text);
        // Only the parameter values are replaced. The parameter names, the separators and the
        // fragment survive.
        Assert.Contains("?access_token=<redacted>&apikey=<redacted>#f", text);
        Assert.DoesNotContain("alice", text);
        Assert.DoesNotContain("bob", text);
        Assert.DoesNotContain("abc123", text);
        Assert.DoesNotContain("key456", text);
        // The anon key from the server settings must not appear anywhere in the bundle.
        Assert.DoesNotContain(StubServer.AnonKey, text);
    }

    /// <summary>
    /// Holds every request until Release completes, then answers 500, so a test can keep an upload
    /// pass in flight as long as it needs. RunContinuationsAsynchronously makes SetResult return
    /// before the held request resumes, instead of running the upload's continuation inline on the
    /// test thread.
    /// </summary>
    private sealed class HeldFailingHandler : HttpMessageHandler
    {
        public TaskCompletionSource Release { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            await Release.Task;
            return new HttpResponseMessage(HttpStatusCode.InternalServerError);
        }
    }
}
