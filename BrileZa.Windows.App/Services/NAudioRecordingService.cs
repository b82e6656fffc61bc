/*
 * Records from the default capture device to a WAV file under the temp folder. Start creates a
 * WasapiCapture and a WaveFileWriter. The capture's DataAvailable handler appends each buffer to
 * the writer under _gate and publishes that buffer's peak as the level. Stop ends capture, closes
 * the writer under the same lock and returns the file's path, device, duration and size. Start and
 * Stop must alternate; each throws when called in the wrong state.
 */
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace BrileZa.Windows.App.Services;

/// <summary>
/// WASAPI capture from the default input device into a WAV file under the user's temp folder.
/// </summary>
public sealed class NAudioRecordingService : IRecordingService
{
    /// <summary>
    /// Serialises buffer writes in the capture callback against Stop closing and clearing the
    /// writer.
    /// </summary>
    private readonly Lock _gate = new();
    private WasapiCapture? _capture;
    private WaveFileWriter? _writer;
    private ActiveRecordingSession? _session;
    /// <summary>
    /// Written by the capture callback and read by the UI ticker, hence the Volatile access on both
    /// sides.
    /// </summary>
    private float _currentLevel;

    /// <summary>
    /// True from Start until Stop, since _capture is set and cleared only there.
    /// </summary>
    public bool IsRecording => _capture is not null;

    /// <summary>
    /// Peak of the latest captured buffer, 0 to 1.
    /// </summary>
    public float CurrentLevel => Volatile.Read(ref _currentLevel);

    public string GetDefaultInputDeviceName()
    {
        using var enumerator = new MMDeviceEnumerator();
        // Both the enumerator and the endpoint are disposed after the name is read.
        using var device = enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Console);
        return device.FriendlyName;
    }

    public ActiveRecordingSession Start()
    {
        if (_capture is not null)
        {
            throw new InvalidOperationException("A recording is already in progress.");
        }

        var directory = Path.Combine(Path.GetTempPath(), "BrileZa");
        Directory.CreateDirectory(directory);
        // Names carry the UTC time to the second under %TEMP%\BrileZa.
        var filePath = Path.Combine(directory, $"recording-{DateTime.UtcNow:yyyyMMdd-HHmmss}.wav");

        var capture = new WasapiCapture();
        // The writer takes the capture's own format, so the WAV header matches the raw bytes
        // written.
        var writer = new WaveFileWriter(filePath, capture.WaveFormat);
        capture.DataAvailable += (_, args) =>
        {
            lock (_gate)
            {
                // The null-conditional drops any buffer that arrives after Stop has cleared the
                // writer.
                _writer?.Write(args.Buffer, 0, args.BytesRecorded);
            }

            Volatile.Write(ref _currentLevel, ReadPeak(args.Buffer, args.BytesRecorded, capture.WaveFormat));
        };

        // Fields are set before StartRecording, so the first buffer already finds a writer.
        _writer = writer;
        _capture = capture;
        _session = new ActiveRecordingSession(filePath, GetDefaultInputDeviceName(), DateTimeOffset.UtcNow);
        capture.StartRecording();
        return _session;
    }

    public CompletedRecordingSession Stop()
    {
        if (_capture is null || _writer is null || _session is null)
        {
            throw new InvalidOperationException("No recording is in progress.");
        }

        // Dispose waits for the capture thread, so every buffer is written before the file closes.
        _capture.StopRecording();
        _capture.Dispose();

        TimeSpan duration;
        lock (_gate)
        {
            // TotalTime is read before Dispose, while the writer is still open.
            duration = _writer.TotalTime;
            _writer.Dispose();
            _writer = null;
        }

        var session = _session;
        _capture = null;
        _session = null;
        // Resets the level so the meter reads zero once recording ends.
        Volatile.Write(ref _currentLevel, 0);
        // Length is read after the writer is disposed, so it includes the finished header.
        return new CompletedRecordingSession(session.FilePath, session.DeviceName, duration, new FileInfo(session.FilePath).Length);
    }

    /// <summary>
    /// Shared-mode WASAPI delivers 32-bit float samples; 16-bit PCM is read as well.
    /// </summary>
    private static float ReadPeak(byte[] buffer, int count, WaveFormat format)
    {
        var peak = 0f;
        if (format.BitsPerSample == 32)
        {
            // Each float sample is 4 bytes; the loop bound ignores a trailing partial sample.
            for (var index = 0; index + 4 <= count; index += 4)
            {
                peak = Math.Max(peak, Math.Abs(BitConverter.ToSingle(buffer, index)));
            }
        }
        else if (format.BitsPerSample == 16)
        {
            for (var index = 0; index + 2 <= count; index += 2)
            {
                // Dividing by 32768 maps -32768 to 1.0. Formats other than 32- and 16-bit give a
                // level of 0.
                peak = Math.Max(peak, Math.Abs(BitConverter.ToInt16(buffer, index) / 32768f));
            }
        }

        // Float samples can exceed 1, so the level is clamped to the 0 to 1 range.
        return Math.Min(peak, 1f);
    }
}
