/*
 * Opens a URI through the operating system's shell so its registered handler, usually the default
 * browser, shows the OAuth page.
 */
using System.Diagnostics;

namespace BrileZa.Windows.Core.Auth;

public sealed class SystemOAuthBrowserLauncher : IOAuthBrowserLauncher
{
    public void Open(Uri uri)
    {
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = uri.AbsoluteUri,
                UseShellExecute = true,
            });
        }
        catch (Exception ex)
        {
            // Rethrows any failure as one exception type and keeps the original as the inner
            // exception.
            throw new InvalidOperationException($"Failed to open the system browser for OAuth: {ex.Message}", ex);
        }
    }
}
