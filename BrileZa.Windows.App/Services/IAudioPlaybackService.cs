/*
 * Contract for playing audio from a source string, with cancellation.
 */
namespace BrileZa.Windows.App.Services;

public interface IAudioPlaybackService
{
    Task PlayAsync(string source, CancellationToken cancellationToken = default);
}
