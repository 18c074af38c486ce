using System.Collections.ObjectModel;
using DoomScroller.App.Services;
using DoomScroller.Core.Models;
using DoomScroller.Core.Services;
using DoomScroller.Core.Storage;

namespace DoomScroller.App.ViewModels;

/// <summary>
/// The Overview: one column per followed section — the videos, then each feed section in file
/// order — with its freshest items; each column pulls its next page on its own.
/// </summary>
public sealed class OverviewPageViewModel : ItemActionsViewModel
{
    private const int PageSize = 15;
    private readonly CurationProvider _curation;
    private int _generation;

    public OverviewPageViewModel(ContentStore store, CurationProvider curation, ThumbnailCache thumbs) : base(store, thumbs)
    {
        _curation = curation;
    }

    public ObservableCollection<OverviewColumnViewModel> Columns { get; } = [];

    /// <summary>Rebuilds the columns from the curation file and fills each with its first page.</summary>
    public async Task ReloadAsync()
    {
        var generation = ++_generation;
        var columns = new List<OverviewColumnViewModel>();
        if (_curation.HasVideosSection)
            columns.Add(new OverviewColumnViewModel("Videos", DoomIcons.Videos, c => LoadVideosAsync(c, generation)));
        foreach (var section in _curation.Sections)
        {
            var sourceIds = section.Sources.Select(s => s.Key).ToList();
            columns.Add(new OverviewColumnViewModel(section.Title, DoomIcons.Get(section.Icon), c => LoadPostsAsync(c, sourceIds, generation)));
        }
        Columns.Clear();
        foreach (var column in columns) Columns.Add(column);
        await Task.WhenAll(columns.Select(c => c.LoadMoreCommand.ExecuteAsync(null)));
    }

    /// <summary>Fresh first pages after a poll.</summary>
    public Task RefreshAsync() => ReloadAsync();

    private async Task LoadVideosAsync(OverviewColumnViewModel column, int generation)
    {
        var page = column.NextPage - 1;
        var videos = await Task.Run(() => Store.Query(new VideoQuery { ChannelIds = null!, Page = page, PageSize = PageSize }));
        Append(column, generation, videos.Count, Rows(videos, []));
    }

    private async Task LoadPostsAsync(OverviewColumnViewModel column, List<string> sourceIds, int generation)
    {
        var page = column.NextPage - 1;
        var posts = await Task.Run(() => Store.QueryPosts(new PostQuery { SourceIds = sourceIds, Page = page, PageSize = PageSize }));
        Append(column, generation, posts.Count, Rows([], posts));
    }

    private void Append(OverviewColumnViewModel column, int generation, int count, List<object> rows)
    {
        if (generation != _generation) return;
        foreach (var row in rows) column.Items.Add(row);
        column.NextPage++;
        column.HasMore = count == PageSize;
    }
}
