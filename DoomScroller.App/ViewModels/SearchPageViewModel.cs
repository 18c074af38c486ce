/*
 * SearchAsync parses the query box, clears the previous results and takes one of three paths: the
 * hint for an empty query, an in-memory filter of starred items for relics:, or paged store
 * queries. Scopes become channel and source id lists, where null means no restriction and an empty
 * list means none of that kind. Store work runs on a thread-pool task, and the rows are merged
 * newest first and cut to Take.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DoomScroller.App.Services;
using DoomScroller.Core.Models;
using DoomScroller.Core.Services;
using DoomScroller.Core.Storage;

namespace DoomScroller.App.ViewModels;

/// <summary>
/// Search over stored videos and posts. Leading scopes (see <see cref="SearchQuery"/>) narrow it:
/// <c>videos:</c>, a section key, <c>vibe:KEY</c> and <c>source:KEY</c> add what they name, and
/// <c>relics:</c> keeps only remembered items; the rest is the text.
/// </summary>
public sealed partial class SearchPageViewModel : ItemActionsViewModel
{
    private const int Take = 100;
    private readonly CurationProvider _curation;
    private readonly VibeProvider _vibes;

    public SearchPageViewModel(ContentStore store, CurationProvider curation, VibeProvider vibes, ThumbnailCache thumbs) : base(store, thumbs)
    {
        _curation = curation;
        _vibes = vibes;
    }

    public ObservableCollection<object> Results { get; } = [];

    [ObservableProperty] private string _query = "";
    [ObservableProperty] private string _statusText = "";
    [ObservableProperty] private object? _selectedResult;
    [ObservableProperty] private bool _showHint = true;
    [ObservableProperty] private bool _showNoResults;

    [RelayCommand]
    private async Task SearchAsync()
    {
        // The predicate lets the parser treat a bare word as a section scope only when a section
        // with that key exists.
        var q = SearchQuery.Parse(Query, key => _curation.Sections.Any(s => s.Key == key));
        Results.Clear();
        SelectedResult = null;
        ShowNoResults = false;
        ShowHint = !q.HasScopes && q.Text.Length == 0;
        if (ShowHint)
        {
            StatusText = "";
            return;
        }

        // Null means everything; scopes other than relics: start from nothing and add what they name.
        List<string>? channels = null, sources = null;
        if (q.Videos || q.Sections.Count > 0 || q.VibeKeys.Count > 0 || q.SourceKeys.Count > 0)
        {
            // With videos: channels stays null (every channel) while sources start empty, so
            // "videos: cats" finds videos from any channel and no posts unless another scope adds
            // sources.
            channels = q.Videos ? null : [];
            sources = [];
            sources.AddRange(_curation.Sections.Where(s => q.Sections.Contains(s.Key)).SelectMany(s => s.Sources.Select(x => x.Key)));
            sources.AddRange(_curation.Sources.Where(s => q.SourceKeys.Contains(s.Key, StringComparer.OrdinalIgnoreCase)).Select(s => s.Key));
            foreach (var vibe in _vibes.Vibes.Where(v => q.VibeKeys.Contains(v.Key, StringComparer.OrdinalIgnoreCase)))
            {
                // The ?. skips vibe channels when videos: already allows every channel; the vibe's
                // groups are expanded into their channel ids.
                channels?.AddRange(vibe.ChannelIds.Concat(_curation.Groups.Where(g => vibe.GroupKeys.Contains(g.Key)).SelectMany(g => g.ChannelIds)));
                sources.AddRange(vibe.SourceKeys);
            }
        }

        var text = q.Text;
        // The relics path filters the whole starred lists with the relics page's text match, so
        // each list can exceed Take; the other path has the store page each kind to Take. The ! on
        // channels only silences nullability, and null still means all channels.
        var (videos, posts) = await Task.Run(() => q.Relics
            ? (Store.GetStarredVideos().Where(v => (channels is null || channels.Contains(v.ChannelId)) && RelicsPageViewModel.Matches(text, v.Title, v.ChannelTitle, v.Description)).ToList(),
               Store.GetStarredPosts().Where(p => (sources is null || sources.Contains(p.SourceId)) && RelicsPageViewModel.Matches(text, p.Title, p.SourceTitle, p.Summary)).ToList())
            : (Store.Query(new VideoQuery { ChannelIds = channels!, TextFilter = text, PageSize = Take }),
               Store.QueryPosts(new PostQuery { SourceIds = sources, TextFilter = text, PageSize = Take })));

        // The merge can hold more than Take rows, and only the newest Take are kept.
        foreach (var row in Rows(videos, posts).Take(Take)) Results.Add(row);
        ShowNoResults = Results.Count == 0;
        StatusText = Results.Count == 1 ? "1 result" : $"{Results.Count} results";
    }
}
