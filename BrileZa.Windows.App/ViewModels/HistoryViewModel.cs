/*
 * Pages through the user's transcription history ten items at a time. Keyword, the two time
 * filters and Offset form the HistoryQuery that LoadAsync sends through SessionManager.CallAsync.
 * The reply replaces Items and PageInfo, which drive PageDisplay and the paging commands. A ticker
 * started by SetActive reloads the current page on every tick while the section is shown. Load,
 * parse and playback errors land in StatusMessage rather than escaping.
 */
using System.Globalization;
using BrileZa.Windows.App.Services;
using BrileZa.Windows.Core.Backend;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BrileZa.Windows.App.ViewModels;

public sealed partial class HistoryViewModel : ObservableObject
{
    private const int PageSize = 10;

    private readonly SessionManager _sessions;
    private readonly IBrileZaBackendService _backend;
    private readonly IHistoryRefreshTicker _ticker;
    private readonly IAudioPlaybackService _playback;
    private readonly IClipboardService _clipboard;

    public HistoryViewModel(
        SessionManager sessions,
        IBrileZaBackendService backend,
        IHistoryRefreshTicker ticker,
        IAudioPlaybackService playback,
        IClipboardService clipboard)
    {
        _sessions = sessions;
        _backend = backend;
        _ticker = ticker;
        _playback = playback;
        _clipboard = clipboard;
        // Each tick reloads with the current filters and offset.
        _ticker.Tick += async (_, _) => await LoadAsync();
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PageDisplay))]
    private IReadOnlyList<HistoryItem> _items = [];

    /// <summary>
    /// A new PageInfo re-evaluates whether NextPage can run, since that depends on HasMore.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PageDisplay))]
    [NotifyCanExecuteChangedFor(nameof(NextPageCommand))]
    private HistoryPageInfo? _pageInfo;

    /// <summary>
    /// A changed Offset re-evaluates PreviousPage, which is enabled only above zero.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(PreviousPageCommand))]
    private int _offset;

    [ObservableProperty]
    private string? _keyword;

    /// <summary>
    /// Typed by the user as a local date or time, such as 2026-12-01 or 2026-12-01 18:30.
    /// </summary>
    [ObservableProperty]
    private string? _startTime;

    [ObservableProperty]
    private string? _endTime;

    [ObservableProperty]
    private string? _statusMessage;

    /// <summary>
    /// For example, Offset 10 with 4 items of 14 shows "11-14 of 14". A zero total shows the empty
    /// text.
    /// </summary>
    public string PageDisplay => PageInfo is null || PageInfo.Total == 0
        ? "No transcriptions"
        : $"{PageInfo.Offset + 1}-{PageInfo.Offset + Items.Count} of {PageInfo.Total}";

    /// <summary>
    /// The ticker refreshes the list only while the section is shown.
    /// </summary>
    public void SetActive(bool active)
    {
        if (active)
        {
            _ticker.Start();
            // Loads at once instead of waiting a full interval for the first tick; the task is not
            // awaited.
            _ = LoadAsync();
        }
        else
        {
            _ticker.Stop();
        }
    }

    public async Task LoadAsync()
    {
        // Both times are checked before any request. A bad one leaves the current list as it was
        // and shows the expected format.
        if (!TryParseTime(StartTime, out var startTime) || !TryParseTime(EndTime, out var endTime))
        {
            StatusMessage = "Enter times such as 2026-12-01 or 2026-12-01 18:30.";
            return;
        }

        try
        {
            // Blank filters reach the query as null.
            var query = new HistoryQuery(PageSize, Offset, Keyword, startTime, endTime);
            var response = await _sessions.CallAsync(session => _backend.FetchHistoryAsync(_sessions.Settings, session, query));
            Items = response.Data;
            PageInfo = response.PageInfo;
            StatusMessage = null;
        }
        catch (Exception exception)
        {
            // On failure the previous items stay on screen.
            StatusMessage = exception.Message;
        }
    }

    [RelayCommand]
    private Task SearchAsync()
    {
        // A new search always restarts at the first page.
        Offset = 0;
        return LoadAsync();
    }

    [RelayCommand(CanExecute = nameof(CanGoNext))]
    private Task NextPageAsync()
    {
        Offset += PageSize;
        return LoadAsync();
    }

    private bool CanGoNext() => PageInfo?.HasMore == true;

    [RelayCommand(CanExecute = nameof(CanGoPrevious))]
    private Task PreviousPageAsync()
    {
        // Clamped, so the offset never goes below 0.
        Offset = Math.Max(Offset - PageSize, 0);
        return LoadAsync();
    }

    private bool CanGoPrevious() => Offset > 0;

    [RelayCommand]
    private async Task PlayAsync(HistoryItem item)
    {
        try
        {
            // A missing AudioUrl is passed on as an empty string.
            await _playback.PlayAsync(item.AudioUrl ?? string.Empty);
        }
        catch (Exception exception)
        {
            StatusMessage = exception.Message;
        }
    }

    [RelayCommand]
    private void Copy(HistoryItem item)
    {
        _clipboard.SetText(item.Text);
        StatusMessage = "Transcript copied to the clipboard.";
    }

    private static bool TryParseTime(string? text, out string? isoTime)
    {
        isoTime = null;
        if (string.IsNullOrWhiteSpace(text))
        {
            return true;
        }

        // Parsed in the user's culture; text without an offset is taken as local time.
        if (!DateTimeOffset.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.AssumeLocal, out var time))
        {
            return false;
        }

        // The round-trip "O" form keeps the local offset, so 18:30 at UTC+1 becomes
        // …T18:30:00.0000000+01:00.
        isoTime = time.ToString("O", CultureInfo.InvariantCulture);
        return true;
    }
}
