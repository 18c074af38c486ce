/*
 * Loads starred videos and posts from the content store off the calling thread and merges them
 * into one master list, newest first. Items is a filtered projection of that list, which
 * ApplyFilter rebuilds whenever the kind or search text changes. ReloadAsync must run before
 * anything is listed. Video thumbnails load in the background and are assigned on the UI thread.
 * The commands either open links in the browser or unstar an item, which also removes it from both
 * lists.
 */
using System.Collections.ObjectModel;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DoomScroller.App.Services;
using DoomScroller.Core.Models;
using DoomScroller.Core.Storage;
using DoomScroller.Platforms.YouTube;

namespace DoomScroller.App.ViewModels;

/// <summary>
/// Videos and posts you've marked as important ("relics"), merged into one list with the
/// newest-starred first and filtered by kind and search text. Unstarring removes an item from the list.
/// </summary>
public sealed partial class RelicsPageViewModel : ViewModelBase
{
    private readonly ContentStore _store;
    private readonly ThumbnailCache _thumbs;

    // Everything is kept off-screen so search and tab switches react instantly.
    private readonly List<object> _all = new();
    /// <summary>
    /// Bound list rebuilt wholesale by ApplyFilter, so its order always follows _all.
    /// </summary>
    public ObservableCollection<object> Items { get; } = new();

    /// <summary>
    /// ApplyFilter compares these strings literally: "Posts" hides videos, "Videos" hides posts,
    /// and any other value shows both.
    /// </summary>
    public IReadOnlyList<string> KindChoices { get; } = ["Everything", "Videos", "Posts"];

    [ObservableProperty]
    private string _selectedKind = "Everything";

    [ObservableProperty]
    private string _filterText = "";

    // Kept across filter changes while it is still listed.
    [ObservableProperty]
    private object? _selectedItem;

    [ObservableProperty]
    private bool _hasNoRelics;

    [ObservableProperty]
    private bool _hasNoMatches;

    public RelicsPageViewModel(ContentStore store, ThumbnailCache thumbs)
    {
        _store = store;
        _thumbs = thumbs;
    }

    public async Task ReloadAsync()
    {
        // Both store queries run together inside one Task.Run, so the caller is not blocked while
        // they read.
        var (videos, posts) = await Task.Run(() => (_store.GetStarredVideos(), _store.GetStarredPosts()));

        // Merge, newest-starred first; items without a star time fall back to when they were first seen.
        var merged = videos.Select(v => (When: v.StarredAt ?? v.FirstSeenAt, Item: (object)new VideoItemViewModel(v)))
            .Concat(posts.Select(p => (When: p.StarredAt ?? p.FirstSeenAt, Item: (object)new PostItemViewModel(p))))
            .OrderByDescending(x => x.When)
            .Select(x => x.Item)
            .ToList();

        // The master list is replaced only after the merged list is fully built.
        _all.Clear();
        _all.AddRange(merged);

        foreach (var item in _all)
        {
            if (item is VideoItemViewModel vm)
            {
                // Not awaited, so the list appears at once and thumbnails fill in as they arrive.
                _ = LoadThumbnailAsync(vm);
            }
        }

        ApplyFilter();
    }

    partial void OnSelectedKindChanged(string value) => ApplyFilter();

    partial void OnFilterTextChanged(string value) => ApplyFilter();

    private void ApplyFilter()
    {
        // Whitespace-only text trims to empty, which Matches treats as matching everything.
        var text = FilterText.Trim();

        // Captured before Items is cleared, so it can be restored if the item survives the new
        // filter.
        var previousSelection = SelectedItem;
        Items.Clear();
        foreach (var item in _all.Where(item =>
                     {
                         switch (item)
                         {
                             case VideoItemViewModel v:
                                 return SelectedKind != "Posts" && Matches(text, v.Title, v.ChannelTitle, v.Video.Description);
                             case PostItemViewModel p:
                                 return SelectedKind != "Videos" && Matches(text, p.Title, p.SourceTitle, p.Post.Summary);
                             default:
                                 return false;
                         }
                     }))
        {
            Items.Add(item);
        }

        SelectedItem = previousSelection != null && Items.Contains(previousSelection) ? previousSelection : null;
        // The two flags are never both true: with 3 relics and none matching, only HasNoMatches is
        // set.
        HasNoRelics = _all.Count == 0;
        HasNoMatches = _all.Count > 0 && Items.Count == 0;
    }

    /// <summary>
    /// Case-insensitive substring test over the non-null fields, so "rust" matches the title
    /// "Trusty".
    /// </summary>
    internal static bool Matches(string text, params string?[] fields) =>
        text.Length == 0 || fields.Any(f => f?.Contains(text, StringComparison.OrdinalIgnoreCase) == true);

    [RelayCommand]
    private void OpenVideo(VideoItemViewModel? item)
    {
        if (item is null)
        {
            return;
        }

        Browser.Open(YouTubeUrls.Watch(item.VideoId));
    }

    [RelayCommand]
    private void OpenPost(PostItemViewModel? item)
    {
        if (item is null)
        {
            return;
        }

        Browser.Open(item.Post.Link);
    }

    [RelayCommand]
    private void OpenChannel(VideoItemViewModel? item)
    {
        if (item is null)
        {
            return;
        }

        Browser.Open(YouTubeUrls.Channel(item.Video.ChannelId));
    }

    [RelayCommand]
    private void OpenComments(PostItemViewModel? item)
    {
        // Does nothing for a null item or for a post without a comments URL.
        var url = item?.Post.CommentsUrl;
        if (url is null)
        {
            return;
        }

        Browser.Open(url);
    }

    [RelayCommand]
    private void Unstar(object? item)
    {
        switch (item)
        {
            case VideoItemViewModel v:
                // The store is updated first, and the item is then dropped from both lists without
                // a reload.
                _store.SetVideoStarred(v.VideoId, false);
                break;
            case PostItemViewModel p:
                _store.SetPostStarred(p.ItemId, false);
                break;
            default:
                return;
        }

        _all.Remove(item);
        Items.Remove(item);
        // Compared by reference, which clears the selection only when the removed item itself was
        // selected.
        if (SelectedItem == item)
        {
            SelectedItem = null;
        }
        // Recomputed because removing the last visible item can change which empty-state message
        // applies.
        HasNoRelics = _all.Count == 0;
        HasNoMatches = _all.Count > 0 && Items.Count == 0;
    }

    private async Task LoadThumbnailAsync(VideoItemViewModel vm)
    {
        var bitmap = await _thumbs.GetVideoThumbAsync(vm.VideoId);
        if (bitmap is not null)
        {
            // The bitmap is assigned on the UI thread because Thumbnail is bound to the view. A
            // null result leaves the existing thumbnail unchanged.
            await Dispatcher.UIThread.InvokeAsync(() => vm.Thumbnail = bitmap);
        }
    }
}
