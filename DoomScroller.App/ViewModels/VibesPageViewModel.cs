/*
 * ShowVibeAsync sets the header at once, queries videos and posts off the UI thread, then replaces
 * Items with the merged rows, newest first.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using DoomScroller.App.Services;
using DoomScroller.Core.Models;
using DoomScroller.Core.Storage;

namespace DoomScroller.App.ViewModels;

/// <summary>One vibe: the latest videos of its channels and posts of its sources, merged freshest first.</summary>
public sealed partial class VibesPageViewModel : ItemActionsViewModel
{
    private const int Take = 100;
    private int _generation;

    public VibesPageViewModel(ContentStore store, ThumbnailCache thumbs) : base(store, thumbs) { }

    public ObservableCollection<object> Items { get; } = [];

    [ObservableProperty] private string _title = "Vibes";
    [ObservableProperty] private string _subtitle = "no vibes yet — add some in vibes.yaml";
    [ObservableProperty] private object? _selectedItem;
    [ObservableProperty] private bool _isEmpty = true;

    public async Task ShowVibeAsync(string title, string stats, List<string> channelIds, IReadOnlyList<string> sourceKeys)
    {
        // Every call bumps _generation. If another vibe was requested while this query ran, the
        // numbers differ and these stale rows are dropped, so quick switching shows only the last
        // vibe.
        var generation = ++_generation;
        Title = title;
        Subtitle = stats;
        var (videos, posts) = await Task.Run(() => (
            Store.Query(new VideoQuery { ChannelIds = channelIds, PageSize = Take }),
            Store.QueryPosts(new PostQuery { SourceIds = sourceKeys, PageSize = Take })));
        if (generation != _generation) return;
        Items.Clear();
        SelectedItem = null;
        // Up to Take videos and Take posts are merged, and only the newest Take are kept.
        foreach (var row in Rows(videos, posts).Take(Take)) Items.Add(row);
        IsEmpty = Items.Count == 0;
    }
}
