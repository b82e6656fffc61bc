/*
 * Describes a recording in progress: its file, device and start time.
 */
namespace BrileZa.Windows.App.Services;

public sealed record ActiveRecordingSession(
    string FilePath,
    string DeviceName,
    DateTimeOffset StartedAtUtc);
