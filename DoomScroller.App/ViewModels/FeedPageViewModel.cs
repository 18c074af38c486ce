using System.Collections.ObjectModel;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DoomScroller.App.Services;
using DoomScroller.Core.Models;
using DoomScroller.Core.Services;
using DoomScroller.Core.Storage;
using DoomScroller.Platforms.YouTube;

namespace DoomScroller.App.ViewModels;

/// <summary>
/// Video list for a group: the first page loads immediately, the rest as you scroll.
/// Filter toggles reload the list at once; the search text is debounced.
/// </summary>
public sealed partial class FeedPageViewModel : ViewModelBase
{
    private const int PageSize = 50;

    private readonly ContentStore _store;
    private readonly CurationProvider _curation;
    private readonly ThumbnailCache _thumbs;
    private readonly AppSettingsService _settings;
    private IReadOnlyCollection<string> _channelIds;
    private int _page;

    /// <summary>Fired after watched state changes, so sidebar counts can refresh.</summary>
    public event Action WatchedChanged;

    /// <summary>Fired after a channel is unfollowed, so a summon status line about it can be cleared.</summary>
    public event Action ChannelUnfollowed;

    public ObservableCollection<VideoItemViewModel> Videos { get; } = [];

    [ObservableProperty] private string _groupTitle = "All videos";
    [ObservableProperty] private string _searchText;

    // Persisted across sessions, backed by AppSettings.
    // Applying them means reloading the list, which the change handlers do.
    [ObservableProperty] private bool _unwatchedOnly;
    [ObservableProperty] private bool _hideShorts;
    [ObservableProperty] private VideoItemViewModel _selectedVideo;
    [ObservableProperty] [NotifyCanExecuteChangedFor(nameof(LoadMoreCommand))] private bool _hasMore;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private bool _isEmpty;

    /// <summary>
    /// Bumped on every ReloadAsync. A load that completes after a newer one has
    /// started must not overwrite the list; checking the generation before applying
    /// a completed load discards the stale one.
    /// </summary>
    private int _loadGeneration;

    public FeedPageViewModel(ContentStore store, CurationProvider curation, ThumbnailCache thumbs, AppSettingsService settings)
    {
        _store = store;
        _curation = curation;
        _thumbs = thumbs;
        _settings = settings;
        // Set through the fields, not the properties, so the change handlers don't save settings
        // or reload before ShowChannels has supplied the channels.
        _unwatchedOnly = settings.Current.UnwatchedOnly;
        _hideShorts = settings.Current.HideShorts;
        _searchDebounce.Tick += (_, _) =>
        {
            // Stopping here makes each pause in typing produce exactly one reload.
            _searchDebounce.Stop();
            _ = ReloadAsync();
        };
    }

    /// <summary>
    /// A DispatcherTimer ticks on the UI thread, so the debounced ReloadAsync starts there.
    /// </summary>
    private readonly DispatcherTimer _searchDebounce = new() { Interval = TimeSpan.FromMilliseconds(300) };

    partial void OnSearchTextChanged(string value)
    {
        // Restarting the timer commits the filter 300ms after the user stops typing.
        _searchDebounce.Stop();
        _searchDebounce.Start();
    }

    partial void OnUnwatchedOnlyChanged(bool value)
    {
        _settings.Current.UnwatchedOnly = value;
        _settings.Save();
        _ = ReloadAsync();
    }

    partial void OnHideShortsChanged(bool value)
    {
        _settings.Current.HideShorts = value;
        _settings.Save();
        _ = ReloadAsync();
    }

    /// <summary>
    /// Switches the list to a different set of channels: a different feed group,
    /// or a single channel drilled into from the group header.
    /// </summary>
    public Task ShowChannels(string title, IReadOnlyCollection<string> channelIds)
    {
        GroupTitle = title;
        _channelIds = channelIds;
        return ReloadAsync();
    }

    public async Task ReloadAsync()
    {
        _page = 0;
        // A reload bumps the generation and owns the list from then on; LoadMoreAsync only reads
        // it.
        var generation = ++_loadGeneration;
        IsLoading = true;
        // Load-more stays off until this page is in, so no later page is fetched for the list
        // that this reload replaces.
        HasMore = false;
        var items = await QueryPageAsync(0);
        if (generation != _loadGeneration) return; // a newer ReloadAsync owns the list now
        // The list is cleared only after the query returns, so the old rows stay visible while a
        // reload is running.
        Videos.Clear();
        SelectedVideo = null;
        AppendItems(items);
        // A short page means the end was reached: 50 rows gives true, 37 gives false. Exactly 50
        // remaining rows costs one more fetch that returns empty.
        HasMore = items.Count == PageSize;
        IsEmpty = Videos.Count == 0;
        // A superseded load returns before this, so only the newest load clears IsLoading.
        IsLoading = false;
    }

    [RelayCommand(CanExecute = nameof(HasMore))]
    private async Task LoadMoreAsync()
    {
        var generation = _loadGeneration;
        // Pages are zero-based and the counter advances before the query, so the first LoadMore
        // fetches page 1, the second 50 rows.
        var items = await QueryPageAsync(++_page);
        if (generation != _loadGeneration) return; // ReloadAsync() reset to page 0 while this was in flight
        AppendItems(items);
        HasMore = items.Count == PageSize;
    }

    [RelayCommand]
    private void OpenVideo(VideoItemViewModel item)
    {
        if (item is null) return;
        Browser.Open(YouTubeUrls.Watch(item.VideoId));
        // Opening a video is the same as watching it — no need to find the eye too.
        SetWatched(item, true);
    }

    [RelayCommand]
    private void OpenChannel(VideoItemViewModel item)
    {
        if (item is null) return;
        Browser.Open(YouTubeUrls.Channel(item.Video.ChannelId));
    }

    [RelayCommand]
    private void ToggleWatched(VideoItemViewModel item)
    {
        if (item is null) return;
        SetWatched(item, !item.Watched);
    }

    [RelayCommand]
    private void ToggleStar(VideoItemViewModel item)
    {
        if (item is null) return;
        item.Starred = !item.Starred;
        _store.SetVideoStarred(item.VideoId, item.Starred);
    }

    [RelayCommand]
    private async Task UnfollowChannelAsync(VideoItemViewModel item)
    {
        if (item is null) return;
        _curation.RemoveChannel(item.Video.ChannelId);
        // The list reloads before either event fires.
        _store.DeactivateChannel(item.Video.ChannelId);
        DoomLog.Info($"unfollowed channel {item.ChannelTitle} ({item.Video.ChannelId})");
        await ReloadAsync();
        WatchedChanged?.Invoke();
        ChannelUnfollowed?.Invoke();
    }

    [RelayCommand]
    private async Task MarkAllWatchedAsync()
    {
        // Capture on the UI thread, then run the write off it.
        var channels = _channelIds;
        await Task.Run(() => _store.MarkAllWatched(channels));
        // Rows are updated only after the write has finished.
        foreach (var v in Videos) v.Watched = true;
        WatchedChanged?.Invoke();
        // Without the filter the marked rows stay valid; with it they all have to drop out.
        if (UnwatchedOnly) await ReloadAsync();
    }

    private void SetWatched(VideoItemViewModel item, bool watched)
    {
        _store.SetWatched(item.VideoId, watched);
        item.Watched = watched;
        WatchedChanged?.Invoke();
        // Optimistic single-item update: no full reload, so the row stays in place.
    }

    // SQLite read runs off the UI thread, so a slow query doesn't freeze the window.
    private Task<List<Video>> QueryPageAsync(int page)
    {
        // Filter values are read now, on the UI thread, so the background query isn't affected by
        // later changes to them.
        var query = new VideoQuery
        {
            ChannelIds = _channelIds,
            UnwatchedOnly = UnwatchedOnly,
            ExcludeShorts = HideShorts,
            TextFilter = SearchText,
            Page = page,
            PageSize = PageSize
        };
        return Task.Run(() => _store.Query(query));
    }

    private void AppendItems(List<Video> items)
    {
        foreach (var video in items)
        {
            var vm = new VideoItemViewModel(video);
            Videos.Add(vm);
            // Not awaited: rows appear at once and each thumbnail fills in when it arrives.
            _ = LoadThumbnailAsync(vm);
        }
        IsEmpty = Videos.Count == 0;
    }

    private async Task LoadThumbnailAsync(VideoItemViewModel vm)
    {
        // Only the Avalonia Bitmap assignment needs the UI thread; the cache
        // read and download don't.
        var bitmap = await _thumbs.GetVideoThumbAsync(vm.VideoId);
        // With no bitmap the row keeps its current thumbnail.
        if (bitmap is not null)
            await Dispatcher.UIThread.InvokeAsync(() => vm.Thumbnail = bitmap);
    }
}
