/*
 * Covers reading through the view models: filtering, opening, starring and marking videos and
 * posts, paging while a reload runs, the overview columns, vibes, relics and search. Started runs
 * InitializeAsync before Seed.Content so each test sees the seeded items, and an optional callback
 * adds more to the store. Several checks reload the page by hand after changing a filter before
 * reading the list. ScrollToEndDuringReload is shared by the video and post pages and checks that
 * a scroll racing a reload leaves the same rows as a quiet load.
 */
using Avalonia.Headless.XUnit;
using CommunityToolkit.Mvvm.Input;
using DoomScroller.App.ViewModels;
using DoomScroller.Core.Models;

namespace DoomScroller.Tests.App;

/// <summary>The reading jobs, through the view models as the App joins them.</summary>
public sealed class ReadingTests
{
    /// <summary>
    /// The store is not returned; tests reach it only through the seed callback.
    /// </summary>
    private static async Task<MainWindowViewModel> Started(Action<DoomScroller.Core.Storage.ContentStore>? seed = null)
    {
        var vm = AppHarness.Start(out var store);
        await vm.InitializeAsync();
        Seed.Content(store);
        seed?.Invoke(store);
        return vm;
    }

    [AvaloniaFact]
    public async Task Videos_filter_open_star_and_mark_all_watched()
    {
        var vm = await Started();
        vm.ShowGroupCommand.Execute(vm.Groups.Single(g => g.Group.Key == "tech"));
        var feed = (FeedPageViewModel)vm.CurrentPage;
        await feed.ReloadAsync();
        // The seeded tech videos come newest first. f2 is a short and drops out once HideShorts is
        // set.
        Assert.Equal(["f1", "l1", "f2"], feed.Videos.Select(v => v.VideoId));

        feed.HideShorts = true;
        await feed.ReloadAsync();
        Assert.Equal(["f1", "l1"], feed.Videos.Select(v => v.VideoId));
        // Opening a video marks it watched, and starring it afterwards leaves it watched.
        feed.OpenVideoCommand.Execute(feed.Videos[0]);
        feed.ToggleStarCommand.Execute(feed.Videos[0]);
        Assert.True(feed.Videos[0].Watched);

        // The test keeps using the same feed page after ShowAll, so the filters set on it still
        // apply.
        vm.ShowAllCommand.Execute(null);
        feed.UnwatchedOnly = true;
        await feed.ReloadAsync();
        // With unwatched only, the opened f1 is gone, and the nav count matches the two left.
        Assert.Equal(["l1", "v1"], feed.Videos.Select(v => v.VideoId));
        Assert.Equal(2, vm.AllUnwatched);
        // Marking all watched empties an unwatched-only list and zeroes the nav count.
        await feed.MarkAllWatchedCommand.ExecuteAsync(null);
        Assert.Empty(feed.Videos);
        Assert.Equal(0, vm.AllUnwatched);

        // A second start on the same profile restores both filters on the feed page it opens.
        var next = AppHarness.Start(out var store, DoomScroller.App.Services.AppPaths.ProfileName);
        using var _ = store;
        await next.InitializeAsync();
        var again = (FeedPageViewModel)next.CurrentPage;
        Assert.True(again.HideShorts && again.UnwatchedOnly);

        // 120 extra videos, one minute apart starting a day ago, give more than two pages for the
        // paging check.
        store.UpsertVideos(Enumerable.Range(0, 120).Select(i =>
            new VideoUpsert($"p{i}", Seed.Fireship, $"page {i}", DateTimeOffset.UtcNow.AddDays(-1).AddMinutes(-i), "", null)), DateTimeOffset.UtcNow);
        again.UnwatchedOnly = false;
        await ScrollToEndDuringReload(again.ReloadAsync, again.LoadMoreCommand, () => again.Videos.Select(v => v.VideoId));
    }

    /// <summary>
    /// A scroll to the end (as InfiniteScroll runs it) while a reload runs fetches no page for the list
    /// that the reload replaces: one more scroll after it gives the same rows as a plain reload and one.
    /// </summary>
    private static async Task ScrollToEndDuringReload(Func<Task> reload, IAsyncRelayCommand loadMore, Func<IEnumerable<string>> ids)
    {
        // A reload followed by one load-more gives a hundred rows, which is two pages.
        await reload();
        await loadMore.ExecuteAsync(null);
        var twoPages = ids().ToList();
        Assert.Equal(100, twoPages.Count);
        // The reload is started but not awaited, and a load-more runs only if the command allows
        // it during the reload. After the reload and one more load, the rows must equal the two
        // pages taken before.
        var running = reload();
        if (loadMore.CanExecute(null)) await loadMore.ExecuteAsync(null);
        await running;
        await loadMore.ExecuteAsync(null);
        Assert.Equal(twoPages, ids());
    }

    [AvaloniaFact]
    public async Task Feed_sections_list_posts_mark_read_and_badge_unread()
    {
        // 120 news posts fill more than two pages for the same paging check.
        var vm = await Started(store => store.UpsertPosts(Enumerable.Range(0, 120).Select(i => new PostUpsert($"guardian-world:{i}",
            "guardian-world", $"story {i}", $"https://x/g{i}", null, DateTimeOffset.UtcNow.AddDays(-1).AddMinutes(-i), null, null, null)), DateTimeOffset.UtcNow));
        vm.ShowSectionCommand.Execute(vm.Sections.Single(s => s.Key == "news"));
        var news = (PostsPageViewModel)vm.CurrentPage;
        await ScrollToEndDuringReload(news.ReloadAsync, news.LoadMoreCommand, () => news.Posts.Select(p => p.ItemId));

        var discussions = vm.Sections.Single(s => s.Key == "discussions");
        vm.ShowSectionCommand.Execute(discussions);
        var posts = (PostsPageViewModel)vm.CurrentPage;
        await posts.ReloadAsync();
        // ShowAllInSection widens the open page to the whole section and retitles it.
        vm.ShowAllInSectionCommand.Execute(null);
        Assert.Equal("All Discussions", posts.PageTitle);
        await posts.ReloadAsync();
        Assert.Equal(["hn-frontpage:1", "hn-frontpage:2"], posts.Posts.Select(p => p.ItemId));

        posts.OpenPostCommand.Execute(posts.Posts[0]);
        // Running the dispatcher's jobs lets the unread badges update before they are read.
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        Assert.Equal(1, discussions.Unread);
        Assert.Equal(1, discussions.Sources.Single(s => s.SourceId == "hn-frontpage").Unread);

        // Unread-only plus a search term narrows the list to the one unread post matching garden;
        // marking all read then clears the section badge.
        posts.UnreadOnly = true;
        posts.SearchText = "garden";
        await posts.ReloadAsync();
        Assert.Equal(["hn-frontpage:2"], posts.Posts.Select(p => p.ItemId));
        await posts.MarkAllReadCommand.ExecuteAsync(null);
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        Assert.Equal(0, discussions.Unread);
    }

    [AvaloniaFact]
    public async Task Overview_has_a_column_per_section_that_grows_on_its_own()
    {
        // Twenty extra videos from two days ago push the videos column past its first fifteen.
        var vm = await Started(store => store.UpsertVideos(Enumerable.Range(0, 20).Select(i =>
            new VideoUpsert($"x{i}", Seed.Fireship, $"more {i}", DateTimeOffset.UtcNow.AddDays(-2).AddMinutes(-i), "", null)), DateTimeOffset.UtcNow));
        vm.ShowOverviewSectionCommand.Execute(null);
        var overview = (OverviewPageViewModel)vm.CurrentPage;
        await overview.ReloadAsync();

        Assert.Equal(["Videos", "Discussions", "News", "Blogs", "Podcasts"], overview.Columns.Select(c => c.Title));
        var videos = overview.Columns[0];
        // The column opens at fifteen with more available. Loading more adds the rest: four seeded
        // videos plus twenty gives twenty-four, with nothing left.
        Assert.Equal((15, true), (videos.Items.Count, videos.HasMore));
        Assert.Equal("f1", ((VideoItemViewModel)videos.Items[0]).VideoId);
        Assert.Equal(2, overview.Columns[1].Items.Count);
        await videos.LoadMoreCommand.ExecuteAsync(null);
        Assert.Equal((24, false), (videos.Items.Count, videos.HasMore));
        // Growing one column leaves the others as they were.
        Assert.Equal(2, overview.Columns[1].Items.Count);
        // Toggling a relic on a discussion post makes it the single item on the relics page.
        overview.ToggleRelicCommand.Execute(overview.Columns[1].Items[0]);
        Assert.Single((await Relics(vm)).Items);
    }

    private static async Task<RelicsPageViewModel> Relics(MainWindowViewModel vm)
    {
        vm.ShowRelicsSectionCommand.Execute(null);
        var relics = (RelicsPageViewModel)vm.CurrentPage;
        await relics.ReloadAsync();
        return relics;
    }

    [AvaloniaFact]
    public async Task A_vibe_merges_its_groups_channels_and_sources_freshest_first()
    {
        var vm = await Started();
        vm.ShowVibeCommand.Execute(vm.Vibes.Single(v => v.Vibe.Key == "deep-work"));
        var vibes = (VibesPageViewModel)vm.CurrentPage;
        // The vibe is shown with explicit channels and sources, and posts and videos merge into
        // one list ordered by freshness.
        await vibes.ShowVibeAsync("Deep Work", "", [Seed.Fireship, Seed.Veritasium], ["hn-frontpage"]);

        Assert.Equal(["hn-frontpage:1", "f1", "v1", "hn-frontpage:2", "f2"],
            vibes.Items.Select(i => i is VideoItemViewModel v ? v.VideoId : ((PostItemViewModel)i).ItemId));
        Assert.Equal("Deep Work", vibes.Title);
        // MarkRead acts on posts and MarkWatched on videos, each changing its item in place.
        vibes.MarkReadCommand.Execute(vibes.Items[0]);
        vibes.MarkWatchedCommand.Execute(vibes.Items[1]);
        Assert.True(((VideoItemViewModel)vibes.Items[1]).Watched && ((PostItemViewModel)vibes.Items[0]).Read);

        // A vibe with no channels and no sources leaves the page empty.
        await vibes.ShowVibeAsync("Wanderlust", "", [], []);
        Assert.True(vibes.IsEmpty);
    }

    [AvaloniaFact]
    public async Task Relics_list_remembered_items_newest_first_filter_and_forget()
    {
        var vm = await Started(store =>
        {
            store.SetVideoStarred("v1", true);
            store.SetPostStarred("bbc-world:1", true);
            store.SetVideoStarred("f1", true);
        });
        var relics = await Relics(vm);
        // Here the relics come out in the reverse of the starring order.
        Assert.Equal(["f1", "bbc-world:1", "v1"], relics.Items.Select(i => i is VideoItemViewModel v ? v.VideoId : ((PostItemViewModel)i).ItemId));

        // SelectedKind filters by type, and Everything turns that filter off.
        relics.SelectedKind = "Posts";
        Assert.Single(relics.Items);
        relics.SelectedKind = "Everything";
        relics.FilterText = "fire";
        Assert.Equal(2, relics.Items.Count);
        // Unstarring the first match removes it: once the filter is cleared, only two of the three
        // relics remain.
        relics.UnstarCommand.Execute(relics.Items[0]);
        relics.FilterText = "";
        Assert.Equal(2, relics.Items.Count);
        relics.FilterText = "nothing like this";
        Assert.True(relics.HasNoMatches);
    }

    [AvaloniaFact]
    public async Task Search_reads_leading_scopes_with_or_without_a_space()
    {
        var vm = await Started(store => store.SetPostStarred("hn-frontpage:1", true));
        vm.ShowSearchSectionCommand.Execute(null);
        var search = (SearchPageViewModel)vm.CurrentPage;
        string[] Ids() => search.Results.Select(i => i is VideoItemViewModel v ? v.VideoId : ((PostItemViewModel)i).ItemId).ToArray();

        // An empty query shows the hint instead of searching.
        await search.SearchCommand.ExecuteAsync(null);
        Assert.True(search.ShowHint);
        search.Query = "rust";
        await search.SearchCommand.ExecuteAsync(null);
        Assert.Equal(["hn-frontpage:1", "f1", "l1"], Ids());
        // A leading scope narrows results by kind and works with or without a space after the
        // colon.
        search.Query = "videos: rust";
        await search.SearchCommand.ExecuteAsync(null);
        Assert.Equal(["f1", "l1"], Ids());
        search.Query = "discussions:rust";
        await search.SearchCommand.ExecuteAsync(null);
        Assert.Equal(["hn-frontpage:1"], Ids());
        // The relics scope keeps only starred items, here the one post starred at the start.
        search.Query = "relics: rust";
        await search.SearchCommand.ExecuteAsync(null);
        Assert.Equal(["hn-frontpage:1"], Ids());
        // Two scopes in one query, a vibe and a source, give these three posts.
        search.Query = "vibe:the-signal source:hn-frontpage";
        await search.SearchCommand.ExecuteAsync(null);
        Assert.Equal(["hn-frontpage:1", "hn-frontpage:2", "bbc-world:1"], Ids());
        // A scope with no matching items shows the no-results state rather than the hint.
        search.Query = "news: rust";
        await search.SearchCommand.ExecuteAsync(null);
        Assert.True(search.ShowNoResults);
    }
}
