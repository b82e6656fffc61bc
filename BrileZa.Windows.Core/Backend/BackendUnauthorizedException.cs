/*
 * Sealed InvalidOperationException subtype carrying only a message, so callers can catch it apart
 * from other errors.
 */
namespace BrileZa.Windows.Core.Backend;

public sealed class BackendUnauthorizedException : InvalidOperationException
{
    public BackendUnauthorizedException(string message) : base(message)
    {
    }
}
