/*
 * Declares sign-in, sign-up and session-refresh operations against Supabase, which pair email and
 * password or Google. Each call takes the settings as an argument, so implementations need not
 * store them.
 */
using BrileZa.Windows.Core.Configuration;

namespace BrileZa.Windows.Core.Auth;

public interface ISupabaseAuthService
{
    Task<AuthSession> SignInWithPasswordAsync(SupabaseSettings settings, string email, string password, CancellationToken cancellationToken = default);
    Task<AuthSession> SignInWithGoogleAsync(SupabaseSettings settings, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes the current session and returns a new one.
    /// </summary>
    Task<AuthSession> RefreshSessionAsync(SupabaseSettings settings, AuthSession session, CancellationToken cancellationToken = default);
    Task<PasswordSignUpResult> SignUpWithPasswordAsync(SupabaseSettings settings, string email, string password, CancellationToken cancellationToken = default);
}
