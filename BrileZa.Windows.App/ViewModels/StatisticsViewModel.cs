/*
 * Loads statistics for the chosen time range, a week with trends by default, through the session
 * manager's CallAsync, which hands the current session to the backend call. Response is replaced
 * only on success, so a failure keeps the last result and shows the exception message.
 */
using BrileZa.Windows.App.Services;
using BrileZa.Windows.Core.Backend;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BrileZa.Windows.App.ViewModels;

public sealed partial class StatisticsViewModel(SessionManager sessions, IBrileZaBackendService backend) : ObservableObject
{
    public IReadOnlyList<StatisticsTimeRange> TimeRanges { get; } = Enum.GetValues<StatisticsTimeRange>();

    [ObservableProperty]
    private StatisticsTimeRange _selectedTimeRange = StatisticsTimeRange.Week;

    [ObservableProperty]
    private bool _includeTrends = true;

    [ObservableProperty]
    private StatisticsResponse? _response;

    [ObservableProperty]
    private string? _statusMessage;

    [RelayCommand]
    public async Task LoadAsync()
    {
        try
        {
            Response = await sessions.CallAsync(session =>
                backend.FetchStatisticsAsync(sessions.Settings, session, SelectedTimeRange, IncludeTrends));
            StatusMessage = null;
        }
        catch (Exception exception)
        {
            StatusMessage = exception.Message;
        }
    }
}
