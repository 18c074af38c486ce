/*
 * Shared commands and row building for pages that list videos and posts together. Each open
 * command starts the browser and then runs the matching mark command, which writes the flag to the
 * store, updates the row and raises StateChanged. ToggleRelic flips the row first and then stores
 * the new value. Rows pairs each item with PublishedAt so both kinds sort on one timeline; the
 * sort is stable, so at equal times videos stay ahead of posts. Thumbnail loads start but are not
 * awaited, so images arrive after the list is shown.
 */
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using DoomScroller.App.Services;
using DoomScroller.Core.Models;
using DoomScroller.Core.Storage;
using DoomScroller.Platforms.YouTube;

namespace DoomScroller.App.ViewModels;

/// <summary>
/// What the mixed video-and-post pages (Overview, Vibes, Search) do with an item: open it (which
/// marks it watched or read), open its channel or comments, mark it, remember or forget it.
/// </summary>
public abstract partial class ItemActionsViewModel : ViewModelBase
{
    protected readonly ContentStore Store;
    private readonly ThumbnailCache _thumbs;

    protected ItemActionsViewModel(ContentStore store, ThumbnailCache thumbs)
    {
        Store = store;
        _thumbs = thumbs;
    }

    /// <summary>Watched, read or starred state changed, so badges can refresh.</summary>
    public event Action? StateChanged;

    [RelayCommand]
    private void OpenVideo(VideoItemViewModel? item)
    {
        if (item is null) return;
        Browser.Open(YouTubeUrls.Watch(item.VideoId));
        MarkWatched(item);
    }

    [RelayCommand]
    private void OpenChannel(VideoItemViewModel? item)
    {
        if (item is not null) Browser.Open(YouTubeUrls.Channel(item.Video.ChannelId));
    }

    [RelayCommand]
    private void MarkWatched(VideoItemViewModel? item)
    {
        if (item is null) return;
        Store.SetWatched(item.VideoId, true);
        item.Watched = true;
        StateChanged?.Invoke();
    }

    [RelayCommand]
    private void OpenPost(PostItemViewModel? item)
    {
        if (item is null) return;
        // A null Link is passed on as an empty string, and the post is marked read either way.
        Browser.Open(item.Post.Link ?? "");
        MarkRead(item);
    }

    [RelayCommand]
    private void OpenComments(PostItemViewModel? item)
    {
        // A post without a comments URL does nothing and is not marked read.
        if (item?.Post.CommentsUrl is not { } url) return;
        Browser.Open(url);
        MarkRead(item);
    }

    [RelayCommand]
    private void MarkRead(PostItemViewModel? item)
    {
        if (item is null) return;
        Store.SetRead(item.ItemId, true);
        item.Read = true;
        StateChanged?.Invoke();
    }

    [RelayCommand]
    private void ToggleRelic(object? item)
    {
        // Any other argument returns before StateChanged, so nothing refreshes.
        switch (item)
        {
            case VideoItemViewModel v:
                v.Starred = !v.Starred;
                Store.SetVideoStarred(v.VideoId, v.Starred);
                break;
            case PostItemViewModel p:
                p.Starred = !p.Starred;
                Store.SetPostStarred(p.ItemId, p.Starred);
                break;
            default:
                return;
        }
        StateChanged?.Invoke();
    }

    /// <summary>Row view models for videos and posts, newest first, with their images loading behind.</summary>
    protected List<object> Rows(IEnumerable<Video> videos, IEnumerable<Post> posts) =>
        videos.Select(v => (v.PublishedAt, Row: (object)Row(v)))
            .Concat(posts.Select(p => (p.PublishedAt, Row: (object)Row(p))))
            .OrderByDescending(x => x.PublishedAt)
            .Select(x => x.Row)
            .ToList();

    protected VideoItemViewModel Row(Video video)
    {
        var vm = new VideoItemViewModel(video);
        // The discarded task lets the row come back at once; the bitmap is set later if the load
        // produces one.
        _ = LoadAsync(_thumbs.GetVideoThumbAsync(video.VideoId), b => vm.Thumbnail = b);
        return vm;
    }

    protected PostItemViewModel Row(Post post)
    {
        var vm = new PostItemViewModel(post);
        if (post.ImageUrl is { } url) _ = LoadAsync(_thumbs.GetImageAsync(url), b => vm.Image = b);
        return vm;
    }

    private static async Task LoadAsync(Task<Bitmap?> load, Action<Bitmap> set)
    {
        // A null result leaves the image unset. The setter runs on the UI thread because the
        // awaited load may finish elsewhere.
        if (await load is { } bitmap) await Dispatcher.UIThread.InvokeAsync(() => set(bitmap));
    }
}
