using System.Windows.Threading;

namespace BrileZa.Windows.App.Services;

/// <summary>
/// Ticks on the UI thread, so view models can update bound values from the handler.
/// </summary>
public sealed class DispatcherTimerTicker : IRecordingTicker, IHistoryRefreshTicker
{
    private readonly DispatcherTimer _timer;

    public DispatcherTimerTicker(TimeSpan interval)
    {
        _timer = new DispatcherTimer { Interval = interval };
        _timer.Tick += (sender, args) => Tick?.Invoke(this, args);
    }

    public event EventHandler? Tick;

    public void Start() => _timer.Start();

    public void Stop() => _timer.Stop();
}
