/*
 * Wraps the backend's HTTP functions: listing transcription models, uploading a recording for
 * transcription, and reading history and statistics. Each public method first calls
 * EnsureConfigured, then builds its request through CreateRequest and hands it to SendAsync.
 * SendAsync either deserializes the JSON body into the expected type or throws. A 401 raises
 * BackendUnauthorizedException, and any other failure raises InvalidOperationException carrying
 * the server's message. One HttpClient and one metadata provider are held for the service's
 * lifetime and shared by every call.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using BrileZa.Windows.Core.Auth;
using BrileZa.Windows.Core.Configuration;

namespace BrileZa.Windows.Core.Backend;

/// <summary>
/// Each value is sent to the statistics route as its lowercase name: week, month or all.
/// </summary>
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

/// <summary>
/// Both dependencies are optional, so the service can be built with no arguments.
/// </summary>
public sealed class BrileZaBackendService(
    HttpClient? httpClient = null,
    IClientRequestMetadataProvider? metadataProvider = null) : IBrileZaBackendService
{
    /// <summary>
    /// Without an injected client, the service creates its own and reuses it for every request.
    /// </summary>
    private readonly HttpClient _httpClient = httpClient ?? new HttpClient();
    private readonly IClientRequestMetadataProvider _metadataProvider = metadataProvider ?? new DefaultClientRequestMetadataProvider();

    public async Task<IReadOnlyList<TranscriptionModelDefinition>> FetchAvailableModelsAsync(
        SupabaseSettings settings,
        CancellationToken cancellationToken = default)
    {
        EnsureConfigured(settings);

        // The model list is public, so the anon key is the bearer credential.
        using var request = CreateRequest(HttpMethod.Get, settings, "models", settings.AnonKey);
        return await SendAsync<List<TranscriptionModelDefinition>>(request, cancellationToken);
    }

    public async Task<TranscriptionPipelineResult> TranscribeRecordingAsync(
        SupabaseSettings settings,
        AuthSession session,
        string filePath,
        TimeSpan duration,
        string transcriptionModelId,
        CancellationToken cancellationToken = default)
    {
        EnsureConfigured(settings);

        // The stream belongs to the multipart content, which is disposed along with the request
        // when the method ends. The part is always labelled audio/wav, whatever the file holds.
        var file = new StreamContent(File.OpenRead(filePath));
        file.Headers.ContentType = new MediaTypeHeaderValue("audio/wav");
        using var request = CreateRequest(HttpMethod.Post, settings, "transcribe", session.AccessToken);
        request.Content = new MultipartFormDataContent
        {
            { file, "file", Path.GetFileName(filePath) },
            { new StringContent(duration.TotalSeconds.ToString(CultureInfo.InvariantCulture)), "duration" },
            { new StringContent(transcriptionModelId), "model" },
        };

        return await SendAsync<TranscriptionPipelineResult>(request, cancellationToken);
    }

    public async Task<HistoryResponse> FetchHistoryAsync(
        SupabaseSettings settings,
        AuthSession session,
        HistoryQuery? query = null,
        CancellationToken cancellationToken = default)
    {
        EnsureConfigured(settings);

        // A null query becomes a default HistoryQuery, so the limit and offset defaults still
        // reach the server.
        query ??= new HistoryQuery();
        // Empty filters are left out rather than sent as blank values.
        var parameters = new (string Name, string? Value)[]
        {
            ("limit", query.Limit.ToString(CultureInfo.InvariantCulture)),
            ("offset", query.Offset.ToString(CultureInfo.InvariantCulture)),
            ("keyword", query.Keyword),
            ("startTime", query.StartTime),
            ("endTime", query.EndTime),
        };
        // The limit and offset are formatted numbers and so are always kept. With Limit 20, Offset
        // 0 and Keyword "a b", the string becomes "limit=20&offset=0&keyword=a%20b".
        var queryString = string.Join(
            "&",
            parameters
                .Where(parameter => !string.IsNullOrWhiteSpace(parameter.Value))
                .Select(parameter => $"{parameter.Name}={Uri.EscapeDataString(parameter.Value!)}"));

        using var request = CreateRequest(HttpMethod.Get, settings, $"history?{queryString}", session.AccessToken);
        return await SendAsync<HistoryResponse>(request, cancellationToken);
    }

    public async Task<StatisticsResponse> FetchStatisticsAsync(
        SupabaseSettings settings,
        AuthSession session,
        StatisticsTimeRange timeRange = StatisticsTimeRange.Week,
        bool includeTrends = false,
        CancellationToken cancellationToken = default)
    {
        EnsureConfigured(settings);

        // Any value outside Month and All, including an undefined enum value, falls back to
        // "week".
        var range = timeRange switch
        {
            StatisticsTimeRange.Month => "month",
            StatisticsTimeRange.All => "all",
            _ => "week",
        };
        // Literal lowercase strings are used because bool.ToString would produce "True" or
        // "False".
        var trends = includeTrends ? "true" : "false";
        using var request = CreateRequest(HttpMethod.Get, settings, $"statistics?timeRange={range}&includeTrends={trends}", session.AccessToken);
        return await SendAsync<StatisticsResponse>(request, cancellationToken);
    }

    private HttpRequestMessage CreateRequest(HttpMethod method, SupabaseSettings settings, string route, string bearerToken)
    {
        var normalized = settings.Url.TrimEnd('/');
        var request = new HttpRequestMessage(method, new Uri($"{normalized}/functions/v1/{route}", UriKind.Absolute));
        request.Headers.Add("apikey", settings.AnonKey);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken);

        // Metadata is read anew for every request, so device and version headers reflect the
        // provider's current values.
        var metadata = _metadataProvider.GetMetadata();
        request.Headers.Add("X-Device-Id", metadata.DeviceId);
        request.Headers.Add("X-Client-Platform", metadata.ClientPlatform);
        request.Headers.Add("X-App-Version", metadata.AppVersion);
        return request;
    }

    /// <summary>
    /// Sends the request and maps the outcome. A success body is read as JSON of type T. A
    /// non-success status turns the error body into an exception message.
    /// </summary>
    private async Task<T> SendAsync<T>(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            var message = await ReadErrorMessageAsync(response, cancellationToken);
            // A refused token gets its own type so callers can refresh the session and retry.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                throw new BackendUnauthorizedException(message);
            }

            throw new InvalidOperationException(message);
        }

        // A body whose JSON is the literal null deserializes to null and is reported as an empty
        // response.
        return await response.Content.ReadFromJsonAsync<T>(cancellationToken)
            ?? throw new InvalidOperationException("BrileZa backend response was empty.");
    }

    /// <summary>
    /// Prefers a non-blank "message" field from a JSON error body. When the body is not JSON, lacks
    /// the field or holds a blank one, the HTTP reason phrase is used, and a fixed text is used if
    /// that is also absent.
    /// </summary>
    private static async Task<string> ReadErrorMessageAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        try
        {
            var error = JsonSerializer.Deserialize<BackendErrorResponse>(body);
            if (!string.IsNullOrWhiteSpace(error?.Message))
            {
                return error.Message;
            }
        }
        catch (JsonException)
        {
            // A body that is not JSON falls through to the reason phrase.
        }

        return response.ReasonPhrase ?? "BrileZa backend request failed.";
    }

    /// <summary>
    /// Maps only the "message" property of an error body; other fields are ignored.
    /// </summary>
    private sealed record BackendErrorResponse(
        [property: JsonPropertyName("message")] string? Message);

    /// <summary>
    /// Runs before any request is built, so missing settings fail without touching the network.
    /// </summary>
    private static void EnsureConfigured(SupabaseSettings settings)
    {
        if (!settings.IsConfigured)
        {
            throw new InvalidOperationException("Supabase configuration is missing.");
        }
    }
}
