/*
 * Signs users in to a Supabase auth server over HTTP and turns each reply into an AuthSession. It
 * supports password sign-in, password sign-up, refresh-token renewal, and a Google OAuth flow that
 * runs through the system browser and a loopback listener. Each public method checks the settings,
 * builds a request against the auth/v1 endpoints under the configured base URL, and sends it
 * through one HttpClient. The JSON payload, or the error body, becomes either a session or an
 * InvalidOperationException. In the Google path the loopback wait starts before the browser opens;
 * the returned state is then checked, tokens are read from the callback URL, and the email is
 * fetched with the new access token.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using BrileZa.Windows.Core.Configuration;

namespace BrileZa.Windows.Core.Auth;

/// <summary>
/// Any dependency left null is replaced by a default instance, so callers and tests can supply
/// their own HTTP client, browser launcher or callback listener.
/// </summary>
public sealed class SupabaseAuthService(
    HttpClient? httpClient = null,
    IOAuthBrowserLauncher? browserLauncher = null,
    ILoopbackOAuthCallbackListener? callbackListener = null) : ISupabaseAuthService
{
    /// <summary>
    /// This exact address must match the port and path the loopback listener waits on and the
    /// redirect URL allowed by the service; each sign-in adds its own state value as the query.
    /// </summary>
    private static readonly Uri GoogleRedirectUri = new("http://localhost:5173/auth/callback", UriKind.Absolute);
    private readonly HttpClient _httpClient = httpClient ?? new HttpClient();
    private readonly IOAuthBrowserLauncher _browserLauncher = browserLauncher ?? new SystemOAuthBrowserLauncher();
    private readonly ILoopbackOAuthCallbackListener _callbackListener = callbackListener ?? new LoopbackOAuthCallbackListener();

    /// <summary>
    /// Sends the email and password to the token endpoint with grant_type=password. Throws unless
    /// the reply carries both an access token and a refresh token.
    /// </summary>
    public async Task<AuthSession> SignInWithPasswordAsync(
        SupabaseSettings settings,
        string email,
        string password,
        CancellationToken cancellationToken = default)
    {
        EnsureConfigured(settings);

        using var request = CreatePasswordRequest(
            HttpMethod.Post,
            BuildTokenEndpoint(settings.Url),
            settings.AnonKey,
            email,
            password);

        using var response = await _httpClient.SendAsync(request, cancellationToken);
        var payload = await ReadAuthPayloadAsync(response, cancellationToken);

        // The typed email is used only when the server's reply has no user email.
        return ResolvePasswordSession(payload, email);
    }

    public async Task<AuthSession> SignInWithGoogleAsync(
        SupabaseSettings settings,
        CancellationToken cancellationToken = default)
    {
        EnsureConfigured(settings);

        // The callback must bring back this sign-in's random state, so tokens that another page
        // sends to the loopback address are not taken.
        var state = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        // The state becomes the redirect's query, e.g. the fixed callback address followed by
        // ?state= and 32 uppercase hex characters from the 16 random bytes.
        var redirectUri = new Uri($"{GoogleRedirectUri.AbsoluteUri}?state={state}", UriKind.Absolute);
        var authorizeEndpoint = BuildGoogleAuthorizeEndpoint(settings.Url, redirectUri);
        // The listener task is started before the browser opens so that a fast redirect cannot
        // arrive before anything is waiting; it is awaited only after the launch.
        var callbackTask = _callbackListener.WaitForCallbackUrlAsync(redirectUri, cancellationToken);
        _browserLauncher.Open(authorizeEndpoint);

        var callbackUrl = await callbackTask;
        var callbackParameters = ParseCallbackParameters(callbackUrl);
        // A missing or blank state throws from GetRequiredParameter with its own message; any
        // other value must match exactly, in the same case.
        if (GetRequiredParameter(callbackParameters, "state") != state)
        {
            throw new InvalidOperationException("Supabase OAuth callback does not belong to this sign-in.");
        }

        var accessToken = GetRequiredParameter(callbackParameters, "access_token");
        // Unlike the password path, a missing refresh token is allowed here and stored as an empty
        // string, which RefreshSessionAsync later rejects.
        var refreshToken = callbackParameters.TryGetValue("refresh_token", out var value) ? value : string.Empty;
        // The callback parameters carry no email, so a second request to the user endpoint
        // supplies it.
        var email = await FetchUserEmailAsync(settings, accessToken, cancellationToken);

        return new AuthSession(
            email,
            accessToken,
            refreshToken,
            ResolveExpiry(callbackParameters));
    }

    /// <summary>
    /// Exchanges the stored refresh token for new tokens at the token endpoint with
    /// grant_type=refresh_token.
    /// </summary>
    public async Task<AuthSession> RefreshSessionAsync(
        SupabaseSettings settings,
        AuthSession session,
        CancellationToken cancellationToken = default)
    {
        EnsureConfigured(settings);

        if (string.IsNullOrWhiteSpace(session.RefreshToken))
        {
            throw new InvalidOperationException("The current session cannot be refreshed because the refresh token is missing.");
        }

        using var request = CreateRefreshRequest(
            BuildRefreshEndpoint(settings.Url),
            settings.AnonKey,
            session.RefreshToken);

        using var response = await _httpClient.SendAsync(request, cancellationToken);
        var payload = await ReadAuthPayloadAsync(response, cancellationToken);
        // Only the access token is required here; the email and the refresh token fall back to the
        // old session's values.
        if (string.IsNullOrWhiteSpace(payload.AccessToken))
        {
            throw new InvalidOperationException("Supabase refresh response did not include a new access token.");
        }

        return new AuthSession(
            ResolveEmail(payload.User?.Email, session.Email),
            payload.AccessToken,
            string.IsNullOrWhiteSpace(payload.RefreshToken) ? session.RefreshToken : payload.RefreshToken,
            ResolveExpiry(payload));
    }

    /// <summary>
    /// Registers the account, and a reply that lacks either token gives a result with a null
    /// session instead of an exception.
    /// </summary>
    public async Task<PasswordSignUpResult> SignUpWithPasswordAsync(
        SupabaseSettings settings,
        string email,
        string password,
        CancellationToken cancellationToken = default)
    {
        EnsureConfigured(settings);

        using var request = CreatePasswordRequest(
            HttpMethod.Post,
            BuildSignUpEndpoint(settings.Url),
            settings.AnonKey,
            email,
            password);

        using var response = await _httpClient.SendAsync(request, cancellationToken);
        var payload = await ReadAuthPayloadAsync(response, cancellationToken);
        var session = HasPasswordSession(payload) ? ResolvePasswordSession(payload, email) : null;

        return new PasswordSignUpResult(
            ResolveEmail(payload.User?.Email, email),
            session);
    }

    /// <summary>
    /// Authenticates with the user's own access token as the bearer while still sending the anon
    /// key as apikey.
    /// </summary>
    private async Task<string> FetchUserEmailAsync(
        SupabaseSettings settings,
        string accessToken,
        CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, BuildUserEndpoint(settings.Url));
        request.Headers.Add("apikey", settings.AnonKey);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

        using var response = await _httpClient.SendAsync(request, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            var error = await response.Content.ReadFromJsonAsync<SupabaseErrorResponse>(cancellationToken);
            // The error text is chosen in this order: message, then error_description, then the
            // HTTP reason phrase, then a fixed text.
            var message = error?.Message ?? error?.ErrorDescription ?? response.ReasonPhrase ?? "Failed to load the OAuth user profile.";
            throw new InvalidOperationException(message);
        }

        var payload = await response.Content.ReadFromJsonAsync<SupabaseUser>(cancellationToken)
            ?? throw new InvalidOperationException("Supabase did not return the OAuth user profile.");

        // A blank profile email is replaced by the literal "google-user".
        return string.IsNullOrWhiteSpace(payload.Email) ? "google-user" : payload.Email;
    }

    /// <summary>
    /// Shared by sign-in and sign-up. The anon key goes both in the apikey header and as the bearer
    /// token, and the caller disposes the returned request.
    /// </summary>
    private static HttpRequestMessage CreatePasswordRequest(
        HttpMethod method,
        Uri endpoint,
        string anonKey,
        string email,
        string password)
    {
        var request = new HttpRequestMessage(method, endpoint)
        {
            Content = JsonContent.Create(new PasswordGrantRequest(email, password))
        };

        request.Headers.Add("apikey", anonKey);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", anonKey);
        return request;
    }

    /// <summary>
    /// Builds the refresh request with the same anon-key headers as the password request, but with
    /// only the refresh token in the JSON body.
    /// </summary>
    private static HttpRequestMessage CreateRefreshRequest(
        Uri endpoint,
        string anonKey,
        string refreshToken)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, endpoint)
        {
            Content = JsonContent.Create(new RefreshGrantRequest(refreshToken))
        };

        request.Headers.Add("apikey", anonKey);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", anonKey);
        return request;
    }

    /// <summary>
    /// The whole redirect URL is escaped, so its own ?state= stays inside redirect_to and does not
    /// become a top-level authorize parameter. prompt=select_account is appended after it.
    /// </summary>
    private static Uri BuildGoogleAuthorizeEndpoint(string supabaseUrl, Uri redirectUri)
    {
        // Trimming the trailing slash makes a base URL with or without a final "/" produce a
        // single slash before auth/v1.
        var normalized = supabaseUrl.TrimEnd('/');
        var redirect = Uri.EscapeDataString(redirectUri.AbsoluteUri);
        return new Uri($"{normalized}/auth/v1/authorize?provider=google&redirect_to={redirect}&prompt=select_account", UriKind.Absolute);
    }

    private static Uri BuildSignUpEndpoint(string supabaseUrl)
    {
        var normalized = supabaseUrl.TrimEnd('/');
        return new Uri($"{normalized}/auth/v1/signup", UriKind.Absolute);
    }

    private static Uri BuildTokenEndpoint(string supabaseUrl)
    {
        var normalized = supabaseUrl.TrimEnd('/');
        return new Uri($"{normalized}/auth/v1/token?grant_type=password", UriKind.Absolute);
    }

    private static Uri BuildRefreshEndpoint(string supabaseUrl)
    {
        var normalized = supabaseUrl.TrimEnd('/');
        return new Uri($"{normalized}/auth/v1/token?grant_type=refresh_token", UriKind.Absolute);
    }

    private static Uri BuildUserEndpoint(string supabaseUrl)
    {
        var normalized = supabaseUrl.TrimEnd('/');
        return new Uri($"{normalized}/auth/v1/user", UriKind.Absolute);
    }

    /// <summary>
    /// Turns a non-success status into an exception using the same message fallback as the profile
    /// request, ending in "Authentication failed.". A success body that deserializes to null also
    /// throws.
    /// </summary>
    private static async Task<SupabaseAuthPayload> ReadAuthPayloadAsync(
        HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        if (!response.IsSuccessStatusCode)
        {
            var error = await response.Content.ReadFromJsonAsync<SupabaseErrorResponse>(cancellationToken);
            var message = error?.Message ?? error?.ErrorDescription ?? response.ReasonPhrase ?? "Authentication failed.";
            throw new InvalidOperationException(message);
        }

        return await response.Content.ReadFromJsonAsync<SupabaseAuthPayload>(cancellationToken)
            ?? throw new InvalidOperationException("Supabase auth response was empty.");
    }

    /// <summary>
    /// Refuses a payload without both tokens, so a password session always has a refresh token.
    /// </summary>
    private static AuthSession ResolvePasswordSession(SupabaseAuthPayload payload, string requestedEmail)
    {
        if (!HasPasswordSession(payload))
        {
            throw new InvalidOperationException("Supabase auth response did not include a session.");
        }

        return new AuthSession(
            ResolveEmail(payload.User?.Email, requestedEmail),
            payload.AccessToken,
            payload.RefreshToken,
            ResolveExpiry(payload));
    }

    private static string ResolveEmail(string? responseEmail, string requestedEmail)
    {
        return string.IsNullOrWhiteSpace(responseEmail) ? requestedEmail : responseEmail;
    }

    private static bool HasPasswordSession(SupabaseAuthPayload payload)
    {
        return !string.IsNullOrWhiteSpace(payload.AccessToken) && !string.IsNullOrWhiteSpace(payload.RefreshToken);
    }

    /// <summary>
    /// A positive expires_at wins as an absolute time. Otherwise expires_in is added to the current
    /// UTC time, e.g. 3600 gives one hour from now. A negative or missing expires_in is clamped to
    /// 0, which means the session expires immediately.
    /// </summary>
    private static DateTimeOffset ResolveExpiry(SupabaseAuthPayload response)
    {
        if (response.ExpiresAtUnixSeconds > 0)
        {
            return DateTimeOffset.FromUnixTimeSeconds(response.ExpiresAtUnixSeconds);
        }

        return DateTimeOffset.UtcNow.AddSeconds(Math.Max(response.ExpiresInSeconds, 0));
    }

    /// <summary>
    /// Uses the same precedence as the payload overload, but unparseable or non-positive values
    /// fall through. For example, "expires_at=abc&amp;expires_in=3600" gives now plus 3600 seconds,
    /// and when neither value is usable the default is one hour.
    /// </summary>
    private static DateTimeOffset ResolveExpiry(IReadOnlyDictionary<string, string> callbackParameters)
    {
        if (callbackParameters.TryGetValue("expires_at", out var expiresAtValue) &&
            long.TryParse(expiresAtValue, out var expiresAtUnix) &&
            expiresAtUnix > 0)
        {
            return DateTimeOffset.FromUnixTimeSeconds(expiresAtUnix);
        }

        if (callbackParameters.TryGetValue("expires_in", out var expiresInValue) &&
            int.TryParse(expiresInValue, out var expiresInSeconds) &&
            expiresInSeconds > 0)
        {
            return DateTimeOffset.UtcNow.AddSeconds(expiresInSeconds);
        }

        return DateTimeOffset.UtcNow.AddHours(1);
    }

    /// <summary>
    /// Keys are matched case-insensitively. The query is read before the fragment, so a key present
    /// in both takes the fragment's value.
    /// </summary>
    private static IReadOnlyDictionary<string, string> ParseCallbackParameters(string callbackUrl)
    {
        var uri = new Uri(callbackUrl, UriKind.Absolute);
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        PopulateParameters(values, uri.Query);
        PopulateParameters(values, uri.Fragment);
        return values;
    }

    /// <summary>
    /// Pairs without '=' or with an empty key are skipped, empty values are kept, and a repeated
    /// key keeps its last value. For example, "#a=1&amp;=2&amp;b" yields only a=1.
    /// </summary>
    private static void PopulateParameters(IDictionary<string, string> values, string rawSegment)
    {
        if (string.IsNullOrWhiteSpace(rawSegment))
        {
            return;
        }

        var trimmed = rawSegment.TrimStart('?', '#');
        foreach (var pair in trimmed.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var separatorIndex = pair.IndexOf('=');
            if (separatorIndex <= 0)
            {
                continue;
            }

            // UnescapeDataString decodes percent escapes but leaves '+' as a literal plus.
            var key = Uri.UnescapeDataString(pair[..separatorIndex]);
            var value = Uri.UnescapeDataString(pair[(separatorIndex + 1)..]);
            values[key] = value;
        }
    }

    /// <summary>
    /// Treats a present but blank value the same as a missing one.
    /// </summary>
    private static string GetRequiredParameter(IReadOnlyDictionary<string, string> values, string key)
    {
        if (values.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value))
        {
            return value;
        }

        throw new InvalidOperationException($"Supabase OAuth callback did not include '{key}'.");
    }

    /// <summary>
    /// The JSON property names give the wire field names the auth endpoints read and return.
    /// </summary>
    private sealed record PasswordGrantRequest(
        [property: JsonPropertyName("email")] string Email,
        [property: JsonPropertyName("password")] string Password);

    private sealed record RefreshGrantRequest(
        [property: JsonPropertyName("refresh_token")] string RefreshToken);

    private sealed record SupabaseErrorResponse(
        [property: JsonPropertyName("message")] string? Message,
        [property: JsonPropertyName("error_description")] string? ErrorDescription);

    /// <summary>
    /// expires_in and expires_at are non-nullable, so absent fields deserialize to 0, which
    /// ResolveExpiry treats as not given.
    /// </summary>
    private sealed record SupabaseAuthPayload(
        [property: JsonPropertyName("access_token")] string? AccessToken,
        [property: JsonPropertyName("refresh_token")] string? RefreshToken,
        [property: JsonPropertyName("expires_in")] int ExpiresInSeconds,
        [property: JsonPropertyName("expires_at")] long ExpiresAtUnixSeconds,
        [property: JsonPropertyName("user")] SupabaseUser? User);

    private sealed record SupabaseUser(
        [property: JsonPropertyName("email")] string? Email);

    /// <summary>
    /// Every public method calls this first, so no request is sent and no listener is started with
    /// incomplete settings.
    /// </summary>
    private static void EnsureConfigured(SupabaseSettings settings)
    {
        if (!settings.IsConfigured)
        {
            throw new InvalidOperationException("Supabase configuration is missing.");
        }
    }
}
