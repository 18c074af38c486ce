/*
 * Tests CurationProvider on a copy of the sources.yaml test data placed in a fresh temporary
 * directory for each test. The provider reads groups, sections and titles, and rewrites the file
 * on in-app edits so that a new provider sees them. It reloads when the file changes on disk,
 * keeps the last good state when a parse fails, and raises Changed for these events.
 * CurationMigration folds older groups and local-sources files into the same file and leaves
 * backups of them.
 */
using DoomScroller.Core.Services;

namespace DoomScroller.Tests.Core;

public sealed class CurationTests : IDisposable
{
    /// <summary>
    /// Fresh is absent from the sample file and appears only when a test adds it.
    /// </summary>
    private const string Tim = "UC4JX40jDee_tINbkjycV4Sg", Prime = "UC8ENHE5xdFSwx71u3fDH5Xw",
        Smarter = "UC6107grRI4m0o2-emgoDnAA", Linus = "UCXuqSBlHAE6Xw-yeJA0Tunw", Fresh = "UCsBjURrPoezykLs9EqgamOA";
    private readonly TempDir _dir = new();
    private readonly string _path;

    public CurationTests()
    {
        _path = _dir.File("sources.yaml");
        File.WriteAllText(_path, TestData.Read("sources.yaml"));
    }

    public void Dispose() => _dir.Dispose();

    [Fact]
    public void Reads_groups_ungrouped_sections_and_comment_titles()
    {
        var curation = new CurationProvider(_path);

        Assert.Null(curation.LastError);
        Assert.True(curation.HasVideosSection);
        Assert.Equal(["tech", "science"], curation.Groups.Select(g => g.Key));
        // Grouped channels come in file order, followed by the ungrouped ones.
        Assert.Equal([Tim, Prime, Smarter, Linus], curation.AllChannelIds);
        Assert.Equal([Linus], curation.Ungrouped);
        Assert.Equal("ThePrimeagen", curation.ChannelTitle(Prime));
        Assert.Equal(["news", "blogs"], curation.Sections.Select(s => s.Key));
        Assert.Equal(["bbc-world", "kottke"], curation.Sources.Select(s => s.Key));
        // A source with no homepage reads as the empty string.
        Assert.Equal(("news", ""), (curation.Sources[0].Section, curation.Sources[1].Homepage));
        Assert.Equal("Science", curation.GroupTitleOf(Smarter));
        Assert.Equal("Ungrouped", curation.GroupTitleOf(Linus));
        // A channel the file does not follow has no group title, unlike an ungrouped one, which
        // gets "Ungrouped".
        Assert.Null(curation.GroupTitleOf(Fresh));
    }

    [Fact]
    public void In_app_changes_rewrite_the_file_with_names_kept()
    {
        var curation = new CurationProvider(_path);
        var changes = 0;
        curation.Changed += () => Interlocked.Increment(ref changes);

        // AddGroup turns the title into a key and returns it: "Dev Tools!" becomes dev-tools.
        var key = curation.AddGroup("Dev Tools!");
        curation.AddChannel(Fresh, "Fireship", key, move: true);
        curation.AddChannel(Linus, "LTT", null, move: false);          // already followed: stays put
        curation.AddChannel(Prime, "ThePrimeagen", key, move: true);   // moved into the new group
        // keep: true moves the group's channels to Ungrouped; keep: false drops them, which
        // removes Tim, while Prime survives because it was already moved.
        curation.RemoveGroup("science", keep: true);
        curation.RemoveGroup("tech", keep: false);
        // UniqueKey returns bbc-world-2 because bbc-world is already taken.
        curation.AddSource("news", curation.UniqueKey("BBC World"), "BBC again", "https://x/feed", "https://x");
        curation.RemoveSource("kottke");
        // The bulk add skips followed channels (Fresh keeps "Fireship") and blank ids; Tim,
        // dropped with tech, comes back ungrouped.
        curation.AddChannels([(Tim, "Tim"), (Fresh, "dup"), ("", "blank")]);

        Assert.Equal("dev-tools", key);
        // A second provider reads the file back, which shows the edits were written out.
        var reread = new CurationProvider(_path);
        Assert.Equal(["dev-tools"], reread.Groups.Select(g => g.Key));
        Assert.Equal([Fresh, Prime], reread.Groups[0].ChannelIds);
        Assert.Equal([Linus, Smarter, Tim], reread.Ungrouped);
        Assert.Equal("Fireship", reread.ChannelTitle(Fresh));
        Assert.Equal("LTT", reread.ChannelTitle(Linus));
        Assert.Equal(["bbc-world", "bbc-world-2"], reread.Sources.Select(s => s.Key));
        Assert.Empty(reread.Sections.Single(s => s.Key == "blogs").Sources);
        curation.RemoveChannel(Prime);
        Assert.Null(new CurationProvider(_path).GroupTitleOf(Prime));
        // Counted with Interlocked because the handler may run off the test thread.
        Assert.True(changes >= 10);
    }

    [Fact]
    public void A_saved_edit_reloads_and_a_broken_one_keeps_the_last_good_state()
    {
        var curation = new CurationProvider(_path);
        var changes = 0;
        curation.Changed += () => Interlocked.Increment(ref changes);

        // Removing the ungrouped line on disk triggers a reload; Eventually polls until the reload
        // lands.
        File.WriteAllText(_path, File.ReadAllText(_path).Replace("      - UCXuqSBlHAE6Xw-yeJA0Tunw       # Linus Tech Tips\n", ""));
        Assert.True(TestData.Eventually(() => curation.Ungrouped.Count == 0));

        // Broken YAML sets LastError but keeps the previous three channels.
        File.WriteAllText(_path, "sections:\n  videos: [unclosed\n");
        Assert.True(TestData.Eventually(() => curation.LastError is not null));
        Assert.Equal(3, curation.AllChannelIds.Count);
        Assert.True(changes >= 2);

        // A file with only a news section parses, clears the error and has no videos section.
        File.WriteAllText(_path, "sections:\n  news:\n    title: News\n    sources: {}\n");
        Assert.True(TestData.Eventually(() => curation.LastError is null && !curation.HasVideosSection));
    }

    [Fact]
    public void Migration_folds_old_groups_and_local_sources_in_and_retires_them()
    {
        var groups = _dir.File("groups.yaml");
        var local = _dir.File("sources.local.yaml");
        // tech repeats Tim and lists Fresh twice, once padded with spaces and once with a title
        // comment; music adds Smarter, which is already followed, and a new id. The migrated tech
        // group keeps Prime, trims and dedupes Fresh, and music gets only the new id.
        File.WriteAllText(groups, $"""
            groups:
              tech:
                title: Tech again
                channels:
                  - {Tim}
                  - " {Fresh} "
                  - {Fresh}   # Fireship
              music:
                channels: [{Smarter}, UCmusicmusicmusicmusic01]
            """);
        // The existing bbc-world is not replaced, npr's feed is trimmed, the removed key gone is
        // not added, and a source without a feed is skipped.
        File.WriteAllText(local, """
            removed: [kottke, gone]
            added:
              news:
                bbc-world: { title: Replaced?, feed: "https://other" }
                npr: { title: NPR, feed: " https://npr/feed " }
                gone: { title: Gone, feed: "https://gone" }
              podcasts:
                atp: { title: ATP, feed: "https://atp/rss" }
                nofeed: { title: Nothing }
            """);

        // Run returns true only when it migrated, leaving .pre-curation.bak copies, so a second
        // Run returns false.
        Assert.True(CurationMigration.Run(_path, groups, local));

        // Parse reads the text directly, with no provider or file watching involved.
        var file = CurationProvider.Parse(File.ReadAllText(_path));
        var tech = file.Videos!.Groups.Single(g => g.Key == "tech");
        Assert.Equal([Tim, Prime, Fresh], tech.Channels);
        Assert.Equal(["UCmusicmusicmusicmusic01"], file.Videos.Groups.Single(g => g.Key == "music").Channels);
        Assert.Equal("Fireship", file.ChannelTitles[Fresh]);
        Assert.Equal(["bbc-world", "npr"], file.Sections.Single(s => s.Key == "news").Sources.Select(s => s.Key));
        Assert.Equal("https://npr/feed", file.Sections.Single(s => s.Key == "news").Sources[1].Feed);
        Assert.Equal(["atp"], file.Sections.Single(s => s.Key == "podcasts").Sources.Select(s => s.Key));
        Assert.Empty(file.Sections.Single(s => s.Key == "blogs").Sources);
        Assert.True(File.Exists(groups + ".pre-curation.bak") && File.Exists(local + ".pre-curation.bak"));
        Assert.False(CurationMigration.IsNeeded(groups, local));
        Assert.False(CurationMigration.Run(_path, groups, local));
    }
}
