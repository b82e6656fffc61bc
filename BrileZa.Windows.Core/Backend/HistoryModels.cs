/*
 * Records describing a paged history request and the JSON it returns, with JsonPropertyName
 * attributes mapping the wire's camelCase names onto properties, some renamed to carry units.
 */
using System.Text.Json.Serialization;

namespace BrileZa.Windows.Core.Backend;

/// <summary>
/// Defaults request ten items starting at offset zero.
/// </summary>
public sealed record HistoryQuery(
    int Limit = 10,
    int Offset = 0,
    string? Keyword = null,
    string? StartTime = null,
    string? EndTime = null);

/// <summary>
/// Data holds a single page of items, and PageInfo describes where that page sits within the full
/// result set.
/// </summary>
public sealed record HistoryResponse(
    [property: JsonPropertyName("data")] IReadOnlyList<HistoryItem> Data,
    [property: JsonPropertyName("pageInfo")] HistoryPageInfo PageInfo);

/// <summary>
/// The JSON duration is read as seconds and fileSize as bytes, and AudioUrl may be null.
/// </summary>
public sealed record HistoryItem(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("text")] string Text,
    [property: JsonPropertyName("model")] string Model,
    [property: JsonPropertyName("duration")] double DurationSeconds,
    [property: JsonPropertyName("fileSize")] long FileSizeBytes,
    [property: JsonPropertyName("createdAt")] DateTimeOffset CreatedAt,
    [property: JsonPropertyName("audioUrl")] string? AudioUrl);

/// <summary>
/// HasMore is read as sent in the JSON, not computed from Total, Limit and Offset.
/// </summary>
public sealed record HistoryPageInfo(
    [property: JsonPropertyName("total")] int Total,
    [property: JsonPropertyName("limit")] int Limit,
    [property: JsonPropertyName("offset")] int Offset,
    [property: JsonPropertyName("hasMore")] bool HasMore);
