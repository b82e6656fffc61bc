/*
 * Holds a signed-in user's email, both tokens and the access token's expiry.
 */
namespace BrileZa.Windows.Core.Auth;

public sealed record AuthSession(
    string Email,
    string AccessToken,
    string RefreshToken,
    DateTimeOffset ExpiresAt);
