/*
 * Runs the core auth and backend services against an in-memory server configured per test. It
 * checks that refusals surface as exceptions with the server's or the client's message, that plan
 * and quota limits apply, and that history filters reach the server intact. Each test starts its
 * own StubServer, so a setting such as required email confirmation or an operations limit applies
 * only there.
 */
using BrileZa.Windows.Core.Auth;
using BrileZa.Windows.Core.Backend;

namespace BrileZa.Windows.Tests;

/// <summary>
/// The core services' rules and error paths against the stand-in server.
/// </summary>
public sealed class ServerTests
{
    [Fact]
    public async Task AuthErrorsSurfaceTheReason()
    {
        // Email confirmation is required, so the new account stays unconfirmed and the correct
        // password is refused with the server's reason.
        using var server = new StubServer(("RequireEmailConfirmation", "true"));
        var auth = server.Auth();
        await auth.SignUpWithPasswordAsync(server.Settings, "new@example.com", "secret-password");

        var unconfirmed = await Assert.ThrowsAsync<InvalidOperationException>(
            () => auth.SignInWithPasswordAsync(server.Settings, "new@example.com", "secret-password"));
        var wrongPassword = await Assert.ThrowsAsync<InvalidOperationException>(
            () => auth.SignInWithPasswordAsync(server.Settings, "new@example.com", "wrong-password"));
        // A whitespace-only anon key counts as missing configuration.
        var unconfigured = await Assert.ThrowsAsync<InvalidOperationException>(
            () => auth.SignInWithPasswordAsync(server.Settings with { AnonKey = " " }, "new@example.com", "secret-password"));
        // A session with an empty refresh token cannot be refreshed.
        var noRefreshToken = await Assert.ThrowsAsync<InvalidOperationException>(
            () => auth.RefreshSessionAsync(server.Settings, new AuthSession("new@example.com", "token", "", DateTimeOffset.UtcNow)));

        Assert.Equal("Email not confirmed", unconfirmed.Message);
        Assert.Equal("Invalid login credentials", wrongPassword.Message);
        Assert.Equal("Supabase configuration is missing.", unconfigured.Message);
        Assert.Contains("refresh token is missing", noRefreshToken.Message);
    }

    [Fact]
    public async Task BackendRefusalsBecomeTypedErrorsWithTheServerMessage()
    {
        // Only one free operation is allowed on this server.
        using var server = new StubServer(("FreeOperationsLimit", "1"));
        var backend = server.Backend();
        var session = await server.SignUpAsync();
        var file = Path.GetTempFileName();
        File.WriteAllBytes(file, new byte[64]);

        var unknownToken = await Assert.ThrowsAsync<BackendUnauthorizedException>(
            () => backend.FetchHistoryAsync(server.Settings, session with { AccessToken = "unknown" }));
        // The plan refusal and the unknown-model refusal do not use up the single free operation,
        // since the whisper-1 call after them still succeeds and only the next one hits the quota.
        var paid = await Assert.ThrowsAsync<InvalidOperationException>(
            () => backend.TranscribeRecordingAsync(server.Settings, session, file, TimeSpan.FromSeconds(1), "gpt-4o-transcribe"));
        var unknownModel = await Assert.ThrowsAsync<InvalidOperationException>(
            () => backend.TranscribeRecordingAsync(server.Settings, session, file, TimeSpan.FromSeconds(1), "no-such-model"));
        await backend.TranscribeRecordingAsync(server.Settings, session, file, TimeSpan.FromSeconds(1), "whisper-1");
        var quota = await Assert.ThrowsAsync<InvalidOperationException>(
            () => backend.TranscribeRecordingAsync(server.Settings, session, file, TimeSpan.FromSeconds(1), "whisper-1"));
        // Statistics are fetched after the quota is reached. A success rate of 25 matches one
        // success among the four transcription calls above.
        var statistics = await backend.FetchStatisticsAsync(server.Settings, session, StatisticsTimeRange.All);

        Assert.Equal("Invalid or expired token", unknownToken.Message);
        Assert.Contains("paid plan", paid.Message);
        Assert.Equal("Unknown transcription model 'no-such-model'.", unknownModel.Message);
        Assert.Contains("quota", quota.Message);
        Assert.Null(statistics.Trends);
        Assert.True(statistics.Quota!.HardReached);
        Assert.Equal(25, statistics.Statistics.SuccessRate);
    }

    [Fact]
    public async Task HistoryQueryValuesAreEscapedAndTimesAreInclusive()
    {
        using var server = new StubServer();
        var backend = server.Backend();
        var session = await server.SignUpAsync();
        var file = Path.GetTempFileName();
        File.WriteAllBytes(file, new byte[64]);
        var created = await backend.TranscribeRecordingAsync(server.Settings, session, file, TimeSpan.FromSeconds(2.5), "whisper-1");
        var item = (await backend.FetchHistoryAsync(server.Settings, session)).Data.Single();
        // The stored creation time in round-trip format is used as both the start and the end, so
        // the item matches only if both bounds are inclusive.
        var exactly = item.CreatedAt.ToString("O");

        // The mixed-case keyword containing spaces still has to match the single item.
        var matched = await backend.FetchHistoryAsync(server.Settings, session, new HistoryQuery(Keyword: "WHISPER 1 heard", StartTime: exactly, EndTime: exactly));
        // A keyword containing & and = has to reach the server as one value. It matches nothing,
        // so the result is empty.
        var missed = await backend.FetchHistoryAsync(server.Settings, session, new HistoryQuery(Keyword: "a&b=c"));

        Assert.Equal(created.Id, matched.Data.Single().Id);
        Assert.Equal(2.5, item.DurationSeconds);
        Assert.Empty(missed.Data);
    }
}
