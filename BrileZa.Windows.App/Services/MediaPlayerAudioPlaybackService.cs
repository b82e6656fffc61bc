/*
 * Plays audio from an absolute URI through one shared WPF MediaPlayer. PlayAsync checks the source
 * string, then takes a one-permit semaphore so that only one stop, open, rewind and play sequence
 * runs at a time. OpenAsync turns the player's MediaOpened and MediaFailed events into a task that
 * ends after ten seconds or when the caller's token is cancelled. Playback starts only after that
 * task completes successfully.
 */
using System.Windows.Media;

namespace BrileZa.Windows.App.Services;

public sealed class MediaPlayerAudioPlaybackService : IAudioPlaybackService
{
    private static readonly TimeSpan PlaybackOpenTimeout = TimeSpan.FromSeconds(10);

    private readonly MediaPlayer _mediaPlayer = new();
    private readonly SemaphoreSlim _playbackGate = new(1, 1);

    public async Task PlayAsync(string source, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(source))
        {
            throw new InvalidOperationException("No audio source is available for this history item.");
        }

        if (!Uri.TryCreate(source, UriKind.Absolute, out var uri))
        {
            throw new InvalidOperationException("The history item audio URL is invalid.");
        }

        await _playbackGate.WaitAsync(cancellationToken);
        try
        {
            // Stops any current playback before the shared player is reopened with the new URI.
            _mediaPlayer.Stop();
            await OpenAsync(uri, cancellationToken);
            _mediaPlayer.Position = TimeSpan.Zero;
            _mediaPlayer.Play();
        }
        finally
        {
            _playbackGate.Release();
        }
    }

    private async Task OpenAsync(Uri uri, CancellationToken cancellationToken)
    {
        // Running continuations asynchronously keeps the code after the await from running inline
        // inside the player's event handler.
        var openCompletion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        EventHandler openedHandler = (_, _) => openCompletion.TrySetResult();
        EventHandler<ExceptionEventArgs> failedHandler = (_, args) => openCompletion.TrySetException(
            args.ErrorException ?? new InvalidOperationException("Windows could not start audio playback for this history item."));

        _mediaPlayer.MediaOpened += openedHandler;
        _mediaPlayer.MediaFailed += failedHandler;

        try
        {
            // Cancelling the token completes the task as cancelled, and the registration is
            // disposed when this block exits.
            using var cancellationRegistration = cancellationToken.Register(() => openCompletion.TrySetCanceled(cancellationToken));
            _mediaPlayer.Open(uri);
            // WaitAsync throws TimeoutException if neither event fires within the ten-second
            // limit. The catch below rewraps it with a user-facing message.
            await openCompletion.Task.WaitAsync(PlaybackOpenTimeout, cancellationToken);
        }
        catch (TimeoutException exception)
        {
            throw new InvalidOperationException("Audio playback timed out while opening this history item.", exception);
        }
        finally
        {
            // Unsubscribing keeps handlers from piling up on the shared player across calls.
            _mediaPlayer.MediaOpened -= openedHandler;
            _mediaPlayer.MediaFailed -= failedHandler;
        }
    }
}
