/*
 * Contract for recording: Start yields an active session and Stop a completed one, with level and
 * device queries.
 */
namespace BrileZa.Windows.App.Services;

public interface IRecordingService
{
    bool IsRecording { get; }
    float CurrentLevel { get; }

    string GetDefaultInputDeviceName();

    ActiveRecordingSession Start();

    CompletedRecordingSession Stop();
}
