/*
 * Describes a finished recording: its file, device, duration and size in bytes.
 */
namespace BrileZa.Windows.App.Services;

public sealed record CompletedRecordingSession(
    string FilePath,
    string DeviceName,
    TimeSpan Duration,
    long FileSizeBytes);
