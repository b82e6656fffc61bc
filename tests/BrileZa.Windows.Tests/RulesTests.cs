/*
 * Checks configuration and display rules without a server. It covers how Supabase and update
 * settings pick each value from the packaged file, the local file and the environment, how the
 * preferred transcription model is chosen, how statistics and quota values are formatted, and that
 * the integration summary agrees with its checks. RulesTests sits in a collection with
 * parallelization disabled because its first test changes process environment variables.
 */
using BrileZa.Windows.App.Services;
using BrileZa.Windows.Core.Backend;
using BrileZa.Windows.Core.Configuration;
using BrileZa.Windows.Integration;

namespace BrileZa.Windows.Tests;

/// <summary>
/// This empty class only names the collection and switches off parallel runs for its members.
/// </summary>
[CollectionDefinition("Process environment", DisableParallelization = true)]
public sealed class ProcessEnvironmentCollection;

[Collection("Process environment")]
public sealed class RulesTests
{
    [Fact]
    public void SupabaseSettingsResolveEachValueByPrecedenceWithLabels()
    {
        var directory = Directory.CreateTempSubdirectory("brileza-config").FullName;
        // The current values are saved here and restored in finally, which also deletes the
        // directory, even when an assertion fails.
        var savedUrl = Environment.GetEnvironmentVariable("SUPABASE_URL");
        var savedKey = Environment.GetEnvironmentVariable("SUPABASE_ANON_KEY");
        try
        {
            // Clearing both variables makes the first load see no source at all.
            Environment.SetEnvironmentVariable("SUPABASE_URL", null);
            Environment.SetEnvironmentVariable("SUPABASE_ANON_KEY", null);
            var missing = WindowsAppSettingsLoader.Load(directory);
            Assert.False(missing.IsConfigured);
            Assert.Equal(("MISSING", "Missing"), (missing.EffectiveSourceBadge, missing.MaskedAnonKey));

            // A packaged file alone gives the PACKAGED badge.
            File.WriteAllText(Path.Combine(directory, "appsettings.json"), """{"Supabase":{"Url":"https://packaged.test","AnonKey":"packaged-key"}}""");
            Assert.Equal("PACKAGED", WindowsAppSettingsLoader.Load(directory).EffectiveSourceBadge);

            // The local file uses lowercase section and key names and still takes effect. It
            // overrides only the URL, while the environment overrides only the key.
            File.WriteAllText(Path.Combine(directory, "appsettings.local.json"), """{"supabase":{"url":"https://local.test"}}""");
            Environment.SetEnvironmentVariable("SUPABASE_ANON_KEY", "env-key-123");
            var mixed = WindowsAppSettingsLoader.Load(directory);
            Assert.Equal(("https://local.test", "env-key-123"), (mixed.Url, mixed.AnonKey));
            Assert.Equal(("appsettings.local.json", "Environment variable"), (mixed.UrlSourceDisplay, mixed.AnonKeySourceDisplay));
            // The URL and key come from different sources, which gives MIXED. The mask keeps the
            // first six characters and adds three dots, so env-key-123 becomes env-ke....
            Assert.Equal(("MIXED", "Mixed sources", "env-ke..."), (mixed.EffectiveSourceBadge, mixed.EffectiveSourceDisplayName, mixed.MaskedAnonKey));
        }
        finally
        {
            Environment.SetEnvironmentVariable("SUPABASE_URL", savedUrl);
            Environment.SetEnvironmentVariable("SUPABASE_ANON_KEY", savedKey);
            Directory.Delete(directory, recursive: true);
        }
    }

    [Fact]
    public void UpdateOptionsFollowPrecedenceAndNormalizeValues()
    {
        var directory = Directory.CreateTempSubdirectory("brileza-updates").FullName;
        // The packaged file enables updates and sets a feed URL with a trailing slash, and the
        // local file disables them.
        File.WriteAllText(Path.Combine(directory, "appsettings.json"), """{"Updates":{"Enabled":true,"FeedBaseUrl":"https://packaged.test/feed/"}}""");
        File.WriteAllText(Path.Combine(directory, "appsettings.local.json"), """{"updates":{"enabled":false}}""");
        // The environment value maybe is not a boolean and does not override the local value. The
        // padded channel Prod is trimmed and normalized to production.
        var environment = new Dictionary<string, string?>
        {
            [AppUpdateOptions.EnabledEnvironmentVariable] = "maybe",
            [AppUpdateOptions.ChannelEnvironmentVariable] = " Prod ",
        };

        // The environment is supplied through a lookup delegate, so no process variables change.
        // The directory is deleted right after Load, so the assertions rely only on what Load
        // already read.
        var options = AppUpdateOptions.Load(directory, name => environment.GetValueOrDefault(name));
        Directory.Delete(directory, recursive: true);

        Assert.False(options.Enabled);
        Assert.Equal("https://packaged.test/feed", options.FeedBaseUrl);
        Assert.Equal("production", options.Channel);
        Assert.Equal(
            ("appsettings.local.json", "appsettings.json", "Environment variable"),
            (options.EnabledSourceDisplay, options.FeedBaseUrlSourceDisplay, options.ChannelSourceDisplay));
    }

    [Fact]
    public void PreferredModelIsTheDefaultElseTheFirstListed()
    {
        // An empty list gives the default id. Dropping the first fallback model removes the
        // default, so the first remaining entry wins.
        Assert.Equal("whisper-large-v3", TranscriptionModelCatalog.ResolvePreferredModelId([]));
        var withoutDefault = TranscriptionModelCatalog.FallbackModels.Skip(1).ToList();
        Assert.Equal("whisper-large-v3-turbo", TranscriptionModelCatalog.ResolvePreferredModelId(withoutDefault));
        // An uppercase copy of the default appended last is still preferred over earlier entries,
        // and its id comes back with its own casing.
        var shouted = withoutDefault.Append(TranscriptionModelCatalog.FallbackModels[0] with { Id = "WHISPER-LARGE-V3" }).ToList();
        Assert.Equal("WHISPER-LARGE-V3", TranscriptionModelCatalog.ResolvePreferredModelId(shouted));
    }

    [Fact]
    public void StatisticsAndQuotaDisplaysFollowTheirRules()
    {
        // 3725 seconds is 1 hour, 2 minutes and 5 seconds, shown as 01:02:05. The 2.5 average
        // shows as 3s, 2 TiB as 2048 GB, and 97.24 as 97.2%.
        var statistics = new UserStatistics(3, 3725, 2L * 1024 * 1024 * 1024 * 1024, 2.5, 1, 2, [], 97.24);
        Assert.Equal(("01:02:05", "3s", "2048 GB", "97.2%"), (statistics.TotalDurationDisplay, statistics.AverageDurationDisplay, statistics.TotalFileSizeDisplay, statistics.SuccessRateDisplay));
        // 90 seconds drops the hour part and shows 01:30. 90000 seconds is 25 hours, and hours are
        // not wrapped at 24.
        Assert.Equal(("01:30", "25:00:00"), ((statistics with { TotalDurationSeconds = 90 }).TotalDurationDisplay, (statistics with { TotalDurationSeconds = 90000 }).TotalDurationDisplay));

        // With no display name and a limit of 0, the plan shows its id, usage shows only the used
        // count, and the reset text passes through.
        var unlimited = new QuotaSnapshot(new QuotaPlan("free", null, 0), new QuotaUsage(12), false, false, null, null, "in 3 days");
        Assert.Equal(("free", "12 used", "in 3 days"), (unlimited.PlanDisplay, unlimited.UsageDisplay, unlimited.ResetDisplay));
        // With a display name and a limit of 100, usage shows 12 / 100, and a null reset text
        // reads Not provided.
        var limited = new QuotaSnapshot(new QuotaPlan("free", "Free", 100), new QuotaUsage(12), false, false, null, null, null);
        Assert.Equal(("Free", "12 / 100", "Not provided"), (limited.PlanDisplay, limited.UsageDisplay, limited.ResetDisplay));
    }

    [Fact]
    public void IntegrationSummaryStateAgreesWithItsChecks()
    {
        // The real service inspects the machine running the tests, so the expected state is
        // derived from the same summary's checks. Any Warning check gives PARTIAL, and otherwise
        // READY.
        var summary = new DesktopIntegrationService().GetSummary();
        var expected = summary.Checks.Any(check => check.State == IntegrationCheckState.Warning)
            ? (IntegrationCheckState.Warning, "PARTIAL")
            : (IntegrationCheckState.Ready, "READY");
        Assert.Equal(expected, (summary.State, summary.StatusLabel));
    }
}
