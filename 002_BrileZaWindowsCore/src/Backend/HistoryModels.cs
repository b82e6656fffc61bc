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

public sealed record HistoryResponse(
    [property: JsonPropertyName("data")] IReadOnlyList<HistoryItem> Data,
    [property: JsonPropertyName("pageInfo")] HistoryPageInfo PageInfo);
