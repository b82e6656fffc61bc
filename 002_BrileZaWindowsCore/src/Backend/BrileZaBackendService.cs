using System.Net.Http.Headers;
using System.Net.Http.Json;
using BrileZa.Windows.Core.Auth;
using BrileZa.Windows.Core.Configuration;

namespace BrileZa.Windows.Core.Backend;

public enum StatisticsTimeRange
{
    Week,
    Month,
    All,
}

public interface IBrileZaBackendService
{
    Task<IReadOnlyList<TranscriptionModelDefinition>> FetchAvailableModelsAsync(SupabaseSettings settings, CancellationToken cancellationToken = default);
    /// <summary>
    /// The duration is passed alongside the file so the backend receives the recording length.
    /// </summary>
    Task<TranscriptionPipelineResult> TranscribeRecordingAsync(SupabaseSettings settings, AuthSession session, string filePath, TimeSpan duration, string transcriptionModelId, CancellationToken cancellationToken = default);
    /// <summary>
    /// A null query asks for history with no filters.
    /// </summary>
    Task<HistoryResponse> FetchHistoryAsync(SupabaseSettings settings, AuthSession session, HistoryQuery? query = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// Defaults to one week with no trend data.
    /// </summary>
    Task<StatisticsResponse> FetchStatisticsAsync(SupabaseSettings settings, AuthSession session, StatisticsTimeRange timeRange = StatisticsTimeRange.Week, bool includeTrends = false, CancellationToken cancellationToken = default);
}
