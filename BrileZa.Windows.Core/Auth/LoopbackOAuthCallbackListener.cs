using System.Net;
using System.Text;

namespace BrileZa.Windows.Core.Auth;

/// <summary>
/// Tokens arrive in the URL fragment, which a browser never sends to a server, so a callback
/// whose query is still the redirect address's own gets a page whose script adds the fragment
/// to the query.
/// </summary>
public sealed class LoopbackOAuthCallbackListener : ILoopbackOAuthCallbackListener
{
    private const string FragmentRelayPage =
        "<html><body><script>location.replace(location.pathname + (location.search ? location.search + '&' : '?') + location.hash.substring(1));</script></body></html>";

    private const string CompletedPage =
        "<html><body>BrileZa sign-in is complete. You can close this browser window.</body></html>";

    public async Task<string> WaitForCallbackUrlAsync(Uri redirectUri, CancellationToken cancellationToken = default)
    {
        // Started before the first await, so the listener is up before the caller opens the browser.
        using var listener = new HttpListener();
        listener.Prefixes.Add($"{redirectUri.Scheme}://{redirectUri.Host}:{redirectUri.Port}{redirectUri.AbsolutePath.TrimEnd('/')}/");
        listener.Start();
        using var registration = cancellationToken.Register(listener.Stop);

        while (true)
        {
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync();
            }
            catch (Exception) when (cancellationToken.IsCancellationRequested)
            {
                throw new OperationCanceledException(cancellationToken);
            }

            var callbackUrl = context.Request.Url!;
            var hasAnswer = callbackUrl.Query != redirectUri.Query;
            var page = Encoding.UTF8.GetBytes(hasAnswer ? CompletedPage : FragmentRelayPage);
            context.Response.ContentType = "text/html; charset=utf-8";
            await context.Response.OutputStream.WriteAsync(page, cancellationToken);
            context.Response.Close();

            if (hasAnswer)
            {
                return callbackUrl.AbsoluteUri;
            }
        }
    }
}
