/*
 * Contract for a timer that raises Tick between Start and Stop.
 */
namespace BrileZa.Windows.App.Services;

public interface IHistoryRefreshTicker
{
    event EventHandler? Tick;

    void Start();

    void Stop();
}
