/*
 * Drives a paged, filterable list of posts. Choosing sources, toggling unread-only and debounced
 * search typing all go through ReloadAsync, which queries page zero on the thread pool and
 * replaces Posts, while LoadMore appends later pages. A shared generation counter lets any load
 * that finishes after a newer reload discard its results. Read and star changes are written to the
 * store and mirrored on the item view models, and read changes raise ReadChanged. Thumbnails load
 * in the background for each item and are assigned on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DoomScroller.App.Services;
using DoomScroller.Core.Models;
using DoomScroller.Core.Storage;

namespace DoomScroller.App.ViewModels;

public sealed partial class PostsPageViewModel : ViewModelBase
{
    private const int PageSize = 50;

    private readonly ContentStore _store;
    private readonly ThumbnailCache _images;
    private readonly DispatcherTimer _searchDebounce;

    private IReadOnlyCollection<string>? _sourceIds;
    private int _page;
    /// <summary>
    /// Each reload increments this. A load whose captured value no longer matches has been
    /// superseded and drops its results.
    /// </summary>
    private int _loadGeneration;

    public ObservableCollection<PostItemViewModel> Posts { get; } = new();

    [ObservableProperty] private string _pageTitle = "Discussions";
    [ObservableProperty] private string? _searchText;
    [ObservableProperty] private bool _unreadOnly;
    [ObservableProperty] private PostItemViewModel? _selectedPost;
    [ObservableProperty][NotifyCanExecuteChangedFor(nameof(LoadMoreCommand))] private bool _hasMore;
    [ObservableProperty] private bool _isEmpty;

    public event Action? ReadChanged;

    public PostsPageViewModel(ContentStore store, ThumbnailCache images)
    {
        _store = store;
        _images = images;

        // Debounce search typing so each keystroke doesn't hit the database.
        _searchDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
        _searchDebounce.Tick += (_, _) =>
        {
            // Stopping makes the timer fire once per pause in typing rather than every 300 ms.
            _searchDebounce.Stop();
            _ = ReloadAsync();
        };
    }

    partial void OnSearchTextChanged(string? value)
    {
        // Restarting resets the 300 ms wait, so a reload happens only once typing pauses that
        // long.
        _searchDebounce.Stop();
        _searchDebounce.Start();
    }

    partial void OnUnreadOnlyChanged(bool value) => _ = ReloadAsync();

    public void ShowSources(string title, IReadOnlyCollection<string>? sourceIds)
    {
        PageTitle = title;
        _sourceIds = sourceIds;
        _ = ReloadAsync();
    }

    public async Task ReloadAsync()
    {
        _page = 0;
        int generation = ++_loadGeneration;
        // Load-more stays off until this page is in, so no later page is fetched for the list
        // that this reload replaces.
        HasMore = false;
        var items = await QueryPageAsync(0);
        if (generation != _loadGeneration)
        {
            return; // A newer filter superseded this load.
        }

        Posts.Clear();
        SelectedPost = null;
        AppendItems(items);
        // A full page means more rows may exist: 50 items enables load-more, while 37 disables it.
        // When the total is an exact multiple of 50, it stays on once more, and that final fetch
        // returns fewer items and turns it off.
        HasMore = items.Count == PageSize;
    }

    [RelayCommand(CanExecute = nameof(HasMore))]
    private async Task LoadMoreAsync()
    {
        // This captures the counter without incrementing it, so a reload started during this fetch
        // invalidates it, but this call never invalidates a reload.
        int generation = _loadGeneration;
        // _page is advanced before the query, so the field already names the page being fetched.
        var items = await QueryPageAsync(++_page);
        if (generation != _loadGeneration)
        {
            return;
        }

        AppendItems(items);
        HasMore = items.Count == PageSize;
    }

    [RelayCommand]
    private void OpenPost(PostItemViewModel? item)
    {
        if (item is null)
        {
            return;
        }

        Browser.Open(item.Post.Link);
        SetRead(item, true);
    }

    [RelayCommand]
    private void OpenComments(PostItemViewModel? item)
    {
        string? url = item?.Post.CommentsUrl;
        if (url is null)
        {
            return;
        }

        Browser.Open(url);
        // item is non-null here because url was read from it.
        SetRead(item!, true);
    }

    [RelayCommand]
    private void ToggleRead(PostItemViewModel? item)
    {
        if (item is null)
        {
            return;
        }

        SetRead(item, !item.Read);
    }

    [RelayCommand]
    private void ToggleStar(PostItemViewModel? item)
    {
        if (item is null)
        {
            return;
        }

        item.Starred = !item.Starred;
        _store.SetPostStarred(item.ItemId, item.Starred);
    }

    [RelayCommand]
    private async Task MarkAllReadAsync()
    {
        // The filter is copied before awaiting, so a source change during the update can't alter
        // which sources get marked.
        IReadOnlyCollection<string>? sources = _sourceIds;
        await Task.Run(() => _store.MarkAllRead(sources));

        foreach (var post in Posts)
        {
            post.Read = true;
        }

        ReadChanged?.Invoke();
        // In the unread-only view, every shown post is now read, so a reload removes them.
        if (UnreadOnly)
        {
            await ReloadAsync();
        }
    }

    private void SetRead(PostItemViewModel item, bool read)
    {
        _store.SetRead(item.ItemId, read);
        item.Read = read;
        ReadChanged?.Invoke();
    }

    /// <summary>
    /// The filters are read into the query on the calling thread, and only the store call runs on
    /// the thread pool.
    /// </summary>
    private Task<List<Post>> QueryPageAsync(int page)
    {
        var query = new PostQuery
        {
            SourceIds = _sourceIds,
            UnreadOnly = UnreadOnly,
            TextFilter = SearchText,
            Page = page,
            PageSize = PageSize,
        };
        return Task.Run(() => _store.QueryPosts(query));
    }

    private void AppendItems(List<Post> items)
    {
        foreach (var post in items)
        {
            var vm = new PostItemViewModel(post);
            Posts.Add(vm);
            if (post.ImageUrl is not null)
            {
                _ = LoadImageAsync(vm, post.ImageUrl);
            }
        }

        // IsEmpty is set only after appending, so an empty later page leaves it false while
        // earlier posts remain.
        IsEmpty = Posts.Count == 0;
    }

    private async Task LoadImageAsync(PostItemViewModel vm, string url)
    {
        var bitmap = await _images.GetImageAsync(url);
        if (bitmap is not null)
        {
            // The property is set on the UI thread, whatever thread the cache call resumed on.
            await Dispatcher.UIThread.InvokeAsync(() => vm.Image = bitmap);
        }
    }
}
