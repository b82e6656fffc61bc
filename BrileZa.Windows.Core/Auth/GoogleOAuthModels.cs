/*
 * Abstractions for opening an OAuth sign-in address and then awaiting the callback URL at a
 * loopback redirect.
 */
namespace BrileZa.Windows.Core.Auth;

public interface IOAuthBrowserLauncher
{
    void Open(Uri uri);
}

public interface ILoopbackOAuthCallbackListener
{
    Task<string> WaitForCallbackUrlAsync(Uri redirectUri, CancellationToken cancellationToken = default);
}
