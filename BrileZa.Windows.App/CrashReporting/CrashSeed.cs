/*
 * Schedules a deliberate crash chosen by an environment variable, after first logging a breadcrumb
 * to the given crash reporter; an unset or blank variable does nothing.
 */
using System.Windows.Threading;

namespace BrileZa.Windows.App.CrashReporting;

public static class CrashSeed
{
    private const string CrashSeedVariable = "BRILEZA_CRASH_TEST";

    public static void ScheduleFromEnvironment(CrashReporter reporter, Dispatcher dispatcher)
    {
        var value = Environment.GetEnvironmentVariable(CrashSeedVariable);
        if (string.IsNullOrWhiteSpace(value))
            return;

        // Logged before the value is matched, so an unrecognised value still leaves a breadcrumb
        // but schedules nothing.
        reporter.AddBreadcrumb("crash-seed", "scheduled", value);
        // Trimmed and lowercased first, so " UI " selects the ui case.
        switch (value.Trim().ToLowerInvariant())
        {
            case "ui":
                // BeginInvoke only queues the throw, so it happens later on the dispatcher thread,
                // not inside this call.
                dispatcher.BeginInvoke(() => throw new InvalidOperationException("BRILEZA_CRASH_TEST ui seed."));
                break;
            case "background":
                ThreadPool.QueueUserWorkItem(_ => throw new InvalidOperationException("BRILEZA_CRASH_TEST background seed."));
                break;
            case "failfast":
                ThreadPool.QueueUserWorkItem(_ => Environment.FailFast("BRILEZA_CRASH_TEST failfast seed."));
                break;
        }
    }
}
