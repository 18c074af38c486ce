/*
 * Exercises following through the main view model on a StandInNetwork. Each test starts the app
 * with AppHarness, runs commands the way the UI would, then checks the view model, the
 * ContentStore and the curation files on disk. Edits made to the sources or vibes file outside the
 * app are picked up in the background, so checks on them go through AppHarness.Until instead of
 * asserting at once. Summon drives the same input-then-command path as the summon box. Each test
 * disposes the store that Started returns through a using.
 */
using Avalonia.Headless.XUnit;
using DoomScroller.App.Services;
using DoomScroller.App.ViewModels;
using DoomScroller.Core.Storage;
using static DoomScroller.Tests.App.StandInNetwork;

namespace DoomScroller.Tests.App;

/// <summary>Following jobs: the curation file, Takeout, summoning, groups and sources, unfollowing.</summary>
public sealed class FollowingTests
{
    /// <summary>
    /// Builds a started app. The optional callback runs after the profile and store exist but
    /// before InitializeAsync, so files it writes into the config directory are already there when
    /// initialization reads them, as the Takeout test needs.
    /// </summary>
    private static async Task<(MainWindowViewModel Vm, ContentStore Store, StandInNetwork Net)> Started(Action? beforeInit = null)
    {
        var net = new StandInNetwork();
        var vm = AppHarness.Start(out var store, network: net);
        beforeInit?.Invoke();
        await vm.InitializeAsync();
        return (vm, store, net);
    }

    /// <summary>
    /// The command works on SummonInput, so the input is set first. Awaiting ExecuteAsync means
    /// SummonStatus is final when the caller asserts on it.
    /// </summary>
    private static async Task Summon(MainWindowViewModel vm, string input)
    {
        vm.SummonInput = input;
        await vm.SummonCommand.ExecuteAsync(null);
    }

    [AvaloniaFact]
    public async Task Saving_the_curation_files_resyncs_the_store_and_the_nav_and_a_broken_save_keeps_the_last_state()
    {
        var (vm, store, _) = await Started();
        using var _s = store;
        // A group page is opened first so that a feed page is on screen, which lets the later
        // title check show that the open page is re-shown after the file changes.
        vm.ShowGroupCommand.Execute(vm.Groups.Single(g => g.Group.Key == "tech"));
        var feed = (FeedPageViewModel)vm.CurrentPage;
        var text = File.ReadAllText(AppPaths.SourcesFile);
        // Three edits go out in one write: the group is renamed, Tester is added above an existing
        // channel with a trailing comment holding its title, and the whole kottke source block is
        // deleted.
        File.WriteAllText(AppPaths.SourcesFile, text
            .Replace("title: \"Tech\"", "title: \"Tech Stuff\"")
            .Replace("        channels:\n          - UC4JX40jDee_tINbkjycV4Sg", $"        channels:\n          - {Tester}   # Doom Tester\n          - UC4JX40jDee_tINbkjycV4Sg")
            .Replace("      kottke:\n        title: \"kottke.org\"\n        feed: \"https://feeds.kottke.org/main\"\n        homepage: \"https://kottke.org\"\n", ""));

        // Waiting on the group's channel list proves the file was read back in; the store checks
        // below rely on that.
        Assert.True(await AppHarness.Until(() => vm.Groups.Single(g => g.Group.Key == "tech").Group.ChannelIds.Contains(Tester)));
        // The inline comment after the channel id becomes the stored channel title.
        Assert.Contains(store.GetChannels(), c => c.ChannelId == Tester && c.Title == "Doom Tester");
        Assert.DoesNotContain(store.GetSources(), s => s.SourceId == "kottke");
        Assert.DoesNotContain(vm.Sections.Single(s => s.Key == "blogs").Sources, s => s.SourceId == "kottke");
        Assert.True(await AppHarness.Until(() => feed.GroupTitle == "Tech Stuff"));   // the open group is re-shown

        // Unparseable YAML must not wipe state: the error shows on the settings page while Tester
        // stays in the store.
        File.WriteAllText(AppPaths.SourcesFile, "sections:\n  videos: {broken\n");
        Assert.True(await AppHarness.Until(() => vm.SettingsPage.CurationError is not null));
        Assert.Contains(store.GetChannels(), c => c.ChannelId == Tester);
        vm.ToggleManageGroupsCommand.Execute(null);
        // Manage mode has to be on before a removal can be armed, and arming followed by keep is
        // the two-step removal flow.
        vm.ArmGroupRemovalCommand.Execute(vm.Groups.Single(g => g.Group.Key == "gaming"));
        vm.RemoveGroupKeepCommand.Execute(null);   // an in-app change writes a good file
        Assert.True(await AppHarness.Until(() => vm.SettingsPage.CurationError is null));

        // Writing a file with a single vibe replaces the whole vibe list rather than adding to the
        // seeded vibes.
        File.WriteAllText(AppPaths.VibesFile, "vibes:\n  solo:\n    title: Solo\n    channels: [" + Tester + "]\n");
        Assert.True(await AppHarness.Until(() => vm.Vibes.Count == 1 && vm.Vibes[0].Title == "Solo"));
    }

    [AvaloniaFact]
    public async Task A_takeout_csv_on_a_cold_start_is_folded_into_the_curation_file()
    {
        // The CSV has to be present before InitializeAsync, because it is folded in on a cold
        // start; its header row follows the Takeout column layout.
        var (vm, store, _) = await Started(() => File.WriteAllText(Path.Combine(AppPaths.ConfigDir, "subscriptions.csv"),
            $"Channel Id,Channel Url,Channel Title\n{Tester},http://www.youtube.com/channel/{Tester},Doom Tester\n"));
        using var _s = store;
        // The imported channel lands in the curation file with its title as an inline comment, the
        // same shape hand-written entries use.
        Assert.Contains($"{Tester}   # Doom Tester", File.ReadAllText(AppPaths.SourcesFile));
        Assert.Contains(store.GetChannels(), c => c.ChannelId == Tester);
        Assert.True(await AppHarness.Until(() => vm.UngroupedUnwatched == 0 && vm.Groups.Count > 0));
    }

    [AvaloniaFact]
    public async Task Summon_a_channel_by_url_handle_or_video_into_a_group_or_a_new_one()
    {
        var (vm, store, net) = await Started();
        using var _s = store;
        vm.ToggleSummonCommand.Execute(null);
        // An empty input is refused before any lookup, and the status prompts for a URL.
        await Summon(vm, "");
        Assert.Equal("Paste a channel or feed URL.", vm.SummonStatus);

        // Choosing the new-group option switches the view model into creating mode instead of
        // selecting an existing group.
        vm.SelectedFollowGroup = vm.FollowGroups.Single(o => o.IsNew);
        Assert.True(vm.IsCreatingGroup);
        vm.NewGroupName = "Testers";
        // Adding the group also selects it, so the next summon goes into that group.
        vm.AddNewGroupCommand.Execute(null);
        Assert.Equal("Testers", vm.SelectedFollowGroup.Label);
        vm.ShowGroupCommand.Execute(vm.Groups.Single(g => g.Title == "Testers"));
        var feed = (FeedPageViewModel)vm.CurrentPage;
        // A bare handle resolves without an API key, and the status reports the channel title and
        // its video count.
        await Summon(vm, "@doomtester");
        Assert.Equal("following Doom Tester · 1 video", vm.SummonStatus);
        Assert.True(await AppHarness.Until(() => feed.Videos.Any(v => v.Video.ChannelId == Tester)));   // the open group shows it
        Assert.Equal("Testers", vm.Groups.Single(g => g.Group.ChannelIds.Contains(Tester)).Title);

        // The duplicate check names the group the channel is already in, whichever group is
        // selected.
        vm.SelectedFollowGroup = vm.FollowGroups[0];
        // A short video link is traced to its channel through an oembed request, which the request
        // log then shows.
        await Summon(vm, "https://youtu.be/doom0000001");
        Assert.Equal("already following Doom Tester (in Testers)", vm.SummonStatus);
        Assert.Contains(net.Requests, r => r.Contains("/oembed?url="));

        // With a key set, handles go through the forHandle lookup. A handle the network does not
        // answer produces the try-again message.
        vm.SettingsPage.YouTubeApiKey = "KEY";
        await Summon(vm, "https://www.youtube.com/@Fireship");
        Assert.StartsWith("already following Fireship", vm.SummonStatus);
        Assert.Contains(net.Requests, r => r.Contains("forHandle=%40Fireship"));
        await Summon(vm, "https://www.youtube.com/@nobody-here");
        Assert.Equal("the summoning fizzled — YouTube didn't answer. Try again.", vm.SummonStatus);

        vm.ToggleManageGroupsCommand.Execute(null);
        vm.ArmGroupRemovalCommand.Execute(vm.Groups.Single(g => g.Title == "Testers"));
        // Removing with unfollow uses the same arm-then-confirm flow as keep, ending on the
        // unfollow command.
        vm.RemoveGroupUnfollowCommand.Execute(null);
        Assert.DoesNotContain(store.GetChannels(), c => c.ChannelId == Tester);   // summoned ('manual') channels too
    }

    [AvaloniaFact]
    public async Task Summon_a_source_by_feed_or_page_and_refuse_a_feed_already_present()
    {
        var (vm, store, _) = await Started();
        using var _s = store;
        // Summoning from a feed section puts the box in source mode, so inputs are read as feeds
        // or pages rather than channels.
        vm.ShowSectionCommand.Execute(vm.Sections.Single(s => s.Key == "blogs"));
        vm.ToggleSummonCommand.Execute(null);
        Assert.False(vm.SummonIsChannel);

        // A feed URL is added under the open section, and a site root also resolves to a feed,
        // here a different one.
        await Summon(vm, "http://127.0.0.1:9/feed.xml");
        Assert.Equal("added Local Gazette · 1 post", vm.SummonStatus);
        await Summon(vm, "http://127.0.0.1:9/");
        Assert.Equal("added Local Atom · 1 post", vm.SummonStatus);
        // Adding the same feed again is refused by name. An unreachable path puts the network
        // error text into the status.
        await Summon(vm, "http://127.0.0.1:9/feed.xml");
        Assert.Equal("already added: Local Gazette", vm.SummonStatus);
        await Summon(vm, "http://127.0.0.1:9/nothing");
        Assert.StartsWith("Name or service not known", vm.SummonStatus);

        // The two new sources are appended to the section in summon order, with ids taken from
        // their titles: "Local Gazette" becomes local-gazette.
        Assert.True(await AppHarness.Until(() => vm.Sections.Single(s => s.Key == "blogs").Sources.TakeLast(2).Select(s => s.SourceId)
            .SequenceEqual(["local-gazette", "local-atom"])));
        Assert.Equal("blogs", vm.SelectedSummonSection.Key);
        Assert.Equal(2, store.GetSources().Count(s => s.SourceId.StartsWith("local-")));
    }

    [AvaloniaFact]
    public async Task Groups_are_removed_keeping_or_unfollowing_and_marked_sources_are_deleted()
    {
        var (vm, store, _) = await Started();
        using var _s = store;
        vm.ShowVideosSectionCommand.Execute(null);
        vm.ToggleManageGroupsCommand.Execute(null);
        vm.ArmGroupRemovalCommand.Execute(vm.Groups.Single(g => g.Group.Key == "tech"));
        Assert.Equal("Unfollow its 13 channels", vm.GroupRemovalUnfollowLabel);
        // Keep removes only the group, so its channels stay in the sources file.
        vm.RemoveGroupKeepCommand.Execute(null);
        Assert.True(await AppHarness.Until(() => vm.Groups.All(g => g.Group.Key != "tech")));
        Assert.Contains(Fireship, File.ReadAllText(AppPaths.SourcesFile));

        vm.ToggleManageGroupsCommand.Execute(null);
        vm.ArmGroupRemovalCommand.Execute(vm.Groups.Single(g => g.Group.Key == "gaming"));
        // Unfollowing gaming drops its channel from the store, while channels of other groups
        // stay.
        vm.RemoveGroupUnfollowCommand.Execute(null);
        Assert.True(await AppHarness.Until(() => vm.Groups.All(g => g.Group.Key != "gaming")));
        Assert.DoesNotContain(store.GetChannels(), c => c.ChannelId == "UC7_YxT-KID8kRbqZo7MyscQ");
        Assert.Contains(store.GetChannels(), c => c.ChannelId == Fireship);

        vm.ShowSectionCommand.Execute(vm.Sections.Single(s => s.Key == "news"));
        vm.ToggleManageSourcesCommand.Execute(null);
        // In manage mode a source is marked rather than opened. Marking two gives a plural label,
        // and deleting them leaves four of the six news sources.
        vm.ToggleSourceMarkCommand.Execute(vm.CurrentSection.Sources[0]);
        vm.ToggleSourceMarkCommand.Execute(vm.CurrentSection.Sources[1]);
        Assert.Equal("Delete 2 sources", vm.RemoveMarkedLabel);
        vm.RemoveMarkedSourcesCommand.Execute(null);
        Assert.True(await AppHarness.Until(() => vm.CurrentSection?.Sources.Count == 4));
        Assert.True(await AppHarness.Until(() => store.GetSources().Count(s => s.Section == "news") == 4));   // synced in the background
    }

    [AvaloniaFact]
    public async Task Unfollowing_from_a_video_drops_the_channel_from_the_file_and_the_lists()
    {
        var (vm, store, _) = await Started();
        using var _s = store;
        // A refresh runs first so the feed has fetched videos and thumbnails to unfollow from.
        await vm.RefreshCommand.ExecuteAsync(null);
        vm.ShowAllCommand.Execute(null);
        var feed = (FeedPageViewModel)vm.CurrentPage;
        await feed.ReloadAsync();
        var linus = feed.Videos.Single(v => v.Video.ChannelId == Linus);
        Assert.True(await AppHarness.Until(() => Directory.GetFiles(AppPaths.ThumbsDir, "*.img").Length == 3));   // thumbnails cached on disk

        // The command takes a video row and acts on its channel. The checks after it wait because
        // the list and the store update in the background.
        await feed.UnfollowChannelCommand.ExecuteAsync(linus);

        // Requiring a count above zero rules out passing on an empty or not-yet-reloaded list.
        Assert.True(await AppHarness.Until(() => feed.Videos.Count > 0 && feed.Videos.All(v => v.Video.ChannelId != Linus)));
        Assert.DoesNotContain(Linus, File.ReadAllText(AppPaths.SourcesFile));
        Assert.True(await AppHarness.Until(() => store.GetChannels().All(c => c.ChannelId != Linus)));
    }
}
