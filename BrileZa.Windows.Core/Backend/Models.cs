/*
 * Records here are deserialized from backend JSON with System.Text.Json, each property bound to
 * the key named in its JsonPropertyName attribute. StatisticsResponse bundles user statistics,
 * optional trend points and an optional quota snapshot. The statistics, model-usage and quota
 * records add computed display strings built only from their own deserialized values, so those
 * properties can be read in any order. The remaining records carry transcription model definitions
 * and finished pipeline results.
 */
using System.Text.Json.Serialization;

namespace BrileZa.Windows.Core.Backend;

/// <summary>
/// Durations arrive in seconds and sizes in bytes; the Display properties below turn them into text
/// through the two private formatters.
/// </summary>
public sealed record UserStatistics(
    [property: JsonPropertyName("totalTranscriptions")] int TotalTranscriptions,
    [property: JsonPropertyName("totalDuration")] double TotalDurationSeconds,
    [property: JsonPropertyName("totalFileSize")] long TotalFileSizeBytes,
    [property: JsonPropertyName("averageDuration")] double AverageDurationSeconds,
    [property: JsonPropertyName("thisWeekCount")] int ThisWeekCount,
    [property: JsonPropertyName("thisMonthCount")] int ThisMonthCount,
    [property: JsonPropertyName("modelUsage")] IReadOnlyList<ModelUsageStat> ModelUsage,
    [property: JsonPropertyName("successRate")] double SuccessRate)
{
    public string TotalDurationDisplay => FormatDuration(TotalDurationSeconds);

    public string AverageDurationDisplay => FormatDuration(AverageDurationSeconds);

    public string TotalFileSizeDisplay => FormatBytes(TotalFileSizeBytes);

    /// <summary>
    /// The value is already on a 0–100 scale; 97.24 shows "97.2%".
    /// </summary>
    public string SuccessRateDisplay => $"{SuccessRate:0.#}%";

    private static string FormatDuration(double durationSeconds)
    {
        // Negative inputs are clamped to zero and show as "0s".
        var duration = TimeSpan.FromSeconds(Math.Max(durationSeconds, 0));
        if (duration.TotalHours >= 1)
        {
            // Hours come from TotalHours rather than the Hours component, so totals past a day
            // keep counting up: 90061 seconds shows "25:01:01", and 3661 seconds shows "01:01:01"
            // because hours are padded to two digits.
            return $@"{(int)duration.TotalHours:00}:{duration:mm\:ss}";
        }

        if (duration.TotalMinutes >= 1)
        {
            // This branch covers one minute up to an hour, so 75 seconds shows "01:15". Values
            // just under a minute fall through to the seconds branch, where 59.6 seconds rounds to
            // "60s".
            return duration.ToString(@"mm\:ss");
        }

        // Halves round up, so 2.5 seconds shows "3s".
        return $"{Math.Round(duration.TotalSeconds, MidpointRounding.AwayFromZero):0}s";
    }

    private static string FormatBytes(long bytes)
    {
        string[] units = ["B", "KB", "MB", "GB"];
        // Negative byte counts are clamped to zero, so they show "0 B".
        double value = Math.Max(bytes, 0);
        var unitIndex = 0;
        // Division stops at GB, so larger totals stay in GB: 1536 bytes shows "1.5 KB" and 2 TiB
        // shows "2048 GB".
        while (value >= 1024 && unitIndex < units.Length - 1)
        {
            value /= 1024;
            unitIndex++;
        }

        // The "0.#" format keeps at most one decimal and drops a trailing zero, so exactly 1024
        // bytes shows "1 KB".
        return $"{value:0.#} {units[unitIndex]}";
    }
}

public sealed record ModelUsageStat(
    [property: JsonPropertyName("model")] string Model,
    [property: JsonPropertyName("count")] int Count,
    [property: JsonPropertyName("percentage")] double Percentage,
    [property: JsonPropertyName("avgDuration")] double AverageDurationSeconds)
{
    public string PercentageDisplay => $"{Percentage:0.#}%";

    /// <summary>
    /// This display does not go through FormatDuration, so 125 seconds shows "125s avg" rather than
    /// minutes. Halves round up, so 4.5 shows "5s avg".
    /// </summary>
    public string AverageDurationDisplay => $"{Math.Round(AverageDurationSeconds, MidpointRounding.AwayFromZero):0}s avg";
}

/// <summary>
/// Date is kept as the server's string and never parsed here.
/// </summary>
public sealed record TrendPoint(
    [property: JsonPropertyName("date")] string Date,
    [property: JsonPropertyName("count")] int Count,
    [property: JsonPropertyName("duration")] double DurationSeconds,
    [property: JsonPropertyName("fileSize")] long FileSizeBytes);

/// <summary>
/// Wire names mix snake_case and camelCase, so each JsonPropertyName must match its server key
/// exactly.
/// </summary>
public sealed record QuotaSnapshot(
    [property: JsonPropertyName("plan")] QuotaPlan? Plan,
    [property: JsonPropertyName("usage")] QuotaUsage? Usage,
    [property: JsonPropertyName("hard_reached")] bool HardReached,
    [property: JsonPropertyName("soft_reached")] bool SoftReached,
    [property: JsonPropertyName("next_reset_at")] DateTimeOffset? NextResetAtUtc,
    [property: JsonPropertyName("status")] string? Status,
    [property: JsonPropertyName("nextResetReadable")] string? NextResetReadable)
{
    /// <summary>
    /// Name comes first, then code, then a generic label.
    /// </summary>
    public string PlanDisplay => Plan?.Name ?? Plan?.Code ?? "Quota";

    /// <summary>
    /// Used comes from Usage and the limit from Plan, and each falls back to 0 when its object or
    /// field is null. For example, a missing usage block with a limit of 50 shows "0 / 50".
    /// </summary>
    public string UsageDisplay
    {
        get
        {
            var used = Usage?.OperationsUsed ?? 0;
            var limit = Plan?.OperationsLimit ?? 0;
            // A missing or zero limit counts as unlimited, giving "12 used" instead of "12 / 0".
            return limit > 0 ? $"{used} / {limit}" : $"{used} used";
        }
    }

    /// <summary>
    /// The timestamp wins over the server's text and is shown in this machine's local time.
    /// </summary>
    public string ResetDisplay => NextResetAtUtc?.ToLocalTime().ToString("yyyy-MM-dd HH:mm") ?? NextResetReadable ?? "Not provided";
}

/// <summary>
/// Every field is nullable, and QuotaSnapshot's display properties fall back to defaults when these
/// values are null.
/// </summary>
public sealed record QuotaPlan(
    [property: JsonPropertyName("code")] string? Code,
    [property: JsonPropertyName("name")] string? Name,
    [property: JsonPropertyName("operations_limit")] int? OperationsLimit);

public sealed record QuotaUsage(
    [property: JsonPropertyName("operations_used")] int? OperationsUsed);

/// <summary>
/// Statistics is the only non-nullable part of the payload. Callers must null-check Trends and
/// Quota before using them.
/// </summary>
public sealed record StatisticsResponse(
    [property: JsonPropertyName("statistics")] UserStatistics Statistics,
    [property: JsonPropertyName("trends")] IReadOnlyList<TrendPoint>? Trends,
    [property: JsonPropertyName("quota")] QuotaSnapshot? Quota);

public sealed record TranscriptionModelMetadata(
    [property: JsonPropertyName("color")] string? Color,
    [property: JsonPropertyName("badge")] string? Badge,
    [property: JsonPropertyName("description")] string? Description);

/// <summary>
/// Metadata is optional, so its color, badge and description may be absent as a whole or field by
/// field.
/// </summary>
public sealed record TranscriptionModelDefinition(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("owner")] string Owner,
    [property: JsonPropertyName("isPaid")] bool IsPaid,
    [property: JsonPropertyName("creditsPerRun")] int CreditsPerRun,
    [property: JsonPropertyName("metadata")] TranscriptionModelMetadata? Metadata);

/// <summary>
/// DurationSeconds is in seconds, matching the units used by the statistics records.
/// </summary>
public sealed record TranscriptionPipelineResult(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("text")] string Text,
    [property: JsonPropertyName("model")] string Model,
    [property: JsonPropertyName("duration")] double DurationSeconds);
