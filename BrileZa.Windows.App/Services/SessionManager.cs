/*
 * Holds the current AuthSession in memory and mirrors it to the store. SetSession and SignOut are
 * the only places that change Session, and both raise SessionChanged. The restore, sign-in and
 * sign-up paths all end in SetSession. CallAsync wraps backend calls with one refresh-and-retry.
 * An InvalidOperationException from a refresh is taken as a refused token: the user is signed out
 * and the exception is rethrown.
 */
using BrileZa.Windows.Core.Auth;
using BrileZa.Windows.Core.Backend;
using BrileZa.Windows.Core.Configuration;

namespace BrileZa.Windows.App.Services;

/// <summary>
/// Owns the signed-in session: every new session is saved, an expired stored one is refreshed at
/// start, and a backend call refused as unauthorized is refreshed and retried once.
/// </summary>
public sealed class SessionManager(ISupabaseAuthService authService, ISessionStore sessionStore, SupabaseSettings settings)
{
    public SupabaseSettings Settings => settings;

    public AuthSession? Session { get; private set; }

    public event EventHandler? SessionChanged;

    public async Task RestoreAsync(CancellationToken cancellationToken = default)
    {
        var stored = sessionStore.Load();
        if (stored is null)
        {
            return;
        }

        // A still-valid stored session is used as-is, with no network call.
        if (stored.ExpiresAt > DateTimeOffset.UtcNow)
        {
            SetSession(stored);
            return;
        }

        try
        {
            // The refreshed session replaces the expired one on disk through SetSession.
            SetSession(await authService.RefreshSessionAsync(settings, stored, cancellationToken));
        }
        catch (InvalidOperationException)
        {
            // The server refused the stored refresh token, so the stored session is no use.
            SignOut();
            throw;
        }
    }

    public async Task SignInAsync(string email, string password, CancellationToken cancellationToken = default) =>
        SetSession(await authService.SignInWithPasswordAsync(settings, email, password, cancellationToken));

    public async Task<PasswordSignUpResult> SignUpAsync(string email, string password, CancellationToken cancellationToken = default)
    {
        var result = await authService.SignUpWithPasswordAsync(settings, email, password, cancellationToken);
        // Sign-up may return no session; the user then stays signed out and the caller reads the
        // result.
        if (result.Session is not null)
        {
            SetSession(result.Session);
        }

        return result;
    }

    public async Task SignInWithGoogleAsync(CancellationToken cancellationToken = default) =>
        SetSession(await authService.SignInWithGoogleAsync(settings, cancellationToken));

    public void SignOut()
    {
        sessionStore.Clear();
        Session = null;
        SessionChanged?.Invoke(this, EventArgs.Empty);
    }

    public async Task<T> CallAsync<T>(Func<AuthSession, Task<T>> call)
    {
        // Fails before any backend call while signed out.
        var session = Session ?? throw new InvalidOperationException("Sign in first.");
        try
        {
            return await call(session);
        }
        catch (BackendUnauthorizedException)
        {
            AuthSession refreshed;
            try
            {
                // Refreshes from the session captured at the start of this call, not from whatever
                // Session holds now.
                refreshed = await authService.RefreshSessionAsync(settings, session);
            }
            catch (InvalidOperationException)
            {
                SignOut();
                throw;
            }

            SetSession(refreshed);
            try
            {
                // Only one retry. A second unauthorized answer signs the user out and rethrows.
                return await call(refreshed);
            }
            catch (BackendUnauthorizedException)
            {
                SignOut();
                throw;
            }
        }
    }

    private void SetSession(AuthSession session)
    {
        // Saved before Session is set and the event raised, so handlers always see a session that
        // is already persisted.
        sessionStore.Save(session);
        Session = session;
        SessionChanged?.Invoke(this, EventArgs.Empty);
    }
}
