/*
 * Exercises ContentStore against a real database file in a temporary directory, with one store per
 * test that is disposed before the directory. Every seeded date and cutoff derives from one shared
 * Now, and time assertions compare whole Unix seconds. The tests cover channel import against
 * sync, ingest cutoffs, poll backoff, starring against pruning, text search and post paging.
 */
using DoomScroller.Core.Models;
using DoomScroller.Core.Storage;

namespace DoomScroller.Tests.Core;

public sealed class ContentStoreTests : IDisposable
{
    private readonly TempDir _dir = new();
    private readonly ContentStore _store;
    /// <summary>
    /// Static, so the same instant is shared by every test in the class.
    /// </summary>
    private static readonly DateTimeOffset Now = DateTimeOffset.UtcNow;

    public ContentStoreTests() => _store = new ContentStore(_dir.File("doom.db"));

    public void Dispose() { _store.Dispose(); _dir.Dispose(); }

    /// <summary>
    /// Makes a video upsert published daysAgo days before Now, with the last field null.
    /// </summary>
    private static VideoUpsert V(string id, string channel, int daysAgo, string title = "a video", string desc = "") =>
        new(id, channel, title, Now.AddDays(-daysAgo), desc, null);

    [Fact]
    public void Import_deactivates_missing_imported_channels_but_never_file_channels()
    {
        // Import and sync track their channels separately: the later import omits UCb, so UCb is
        // deactivated, while UCf from the sync stays active.
        _store.ImportChannels([("UCa", "A", null), ("UCb", "B", null)]);
        _store.SyncChannels([("UCf", "F", null)]);
        // UCa appears twice and a blank id is included; neither produces an extra channel, as the
        // listing below shows.
        var second = _store.ImportChannels([("UCa", "A", null), ("UCa", "A again", null), ("", "blank", null)]);

        Assert.Equal(new ImportResult(0, 1, 1, 1), second);
        Assert.Equal(["UCa", "UCf"], _store.GetChannels().Select(c => c.ChannelId).Order());
        // A file sync that drops a file channel deactivates only that one.
        Assert.Equal(1, _store.SyncChannels([]).Deactivated);
        Assert.Equal(["UCa"], _store.GetChannels().Select(c => c.ChannelId));
        // Deactivated channels stay stored: all three are returned when activeOnly is false.
        Assert.Equal(3, _store.GetChannels(activeOnly: false).Count);
    }

    [Fact]
    public void Ingest_cutoffs_skip_only_new_items_older_than_the_window()
    {
        _store.AddChannel("UCa", "A", null);
        _store.UpsertVideos([V("old", "UCa", 100)], Now);
        // The cutoff is a delegate read at upsert time and filters only inserts. "old" is past the
        // 30-day window but already exists, so it is retitled. "older" is new but too old, so it
        // is skipped. "new" is the single insert.
        _store.VideoIngestCutoff = () => Now.AddDays(-30);
        var inserted = _store.UpsertVideos([V("old", "UCa", 100, "renamed"), V("older", "UCa", 200), V("new", "UCa", 1)], Now);

        Assert.Equal(1, inserted);
        // Query returns the newest first.
        Assert.Equal(["new", "old"], _store.Query(new VideoQuery { ChannelIds = ["UCa"] }).Select(v => v.VideoId));
        Assert.Equal("renamed", _store.Query(new VideoQuery { ChannelIds = ["UCa"] })[1].Title);
        // Stored times keep their order and value whatever calendar the writing culture uses.
        TestData.InCulture("th-TH", () => _store.UpsertVideos([V("thai", "UCa", 2)], Now));
        // Index 1 is the row written under the Thai culture: at 2 days old it sorts between new (1
        // day) and old (100 days).
        Assert.Equal(Now.AddDays(-2).ToUnixTimeSeconds(), _store.Query(new VideoQuery { ChannelIds = ["UCa"] })[1].PublishedAt.ToUnixTimeSeconds());

        _store.SyncSources([("s1", "news", "S1", "http://x/feed", null)]);
        // Post cutoffs are set per source. s1 gets a 7-day window, so the 30-day post is skipped
        // and the 1-day post is inserted.
        _store.PostIngestCutoff = id => id == "s1" ? Now.AddDays(-7) : null;
        var posts = _store.UpsertPosts([
            new PostUpsert("s1:a", "s1", "fresh", "http://x/a", null, Now.AddDays(-1), null, null, null),
            new PostUpsert("s1:b", "s1", "stale", "http://x/b", null, Now.AddDays(-30), null, null, null)], Now);
        Assert.Equal(1, posts);
    }

    [Fact]
    public void Poll_errors_back_off_exponentially_and_success_clears_them()
    {
        _store.AddChannel("UCa", "A", null);
        _store.SavePollError("UCa", "boom", Now);
        // The 400-character message is stored cut to 300. After two errors the backoff ends 2
        // hours past Now, so a due check at 1 hour finds nothing and one at 3 hours finds the
        // channel.
        _store.SavePollError("UCa", new string('x', 400), Now);
        var channel = _store.GetChannels().Single();
        Assert.Equal(2, channel.ErrorCount);
        Assert.Equal(Now.AddHours(2).ToUnixTimeSeconds(), channel.BackoffUntil!.Value.ToUnixTimeSeconds());
        Assert.Equal(300, channel.LastError!.Length);
        Assert.Empty(_store.GetChannelsDueForPoll(Now.AddHours(1)));
        Assert.Single(_store.GetChannelsDueForPoll(Now.AddHours(3)));

        // Success resets the error count and backoff and stores the quoted ETag.
        _store.SavePollSuccess("UCa", "\"etag\"", "Mon, 01 Jan 2024 00:00:00 GMT", Now);
        channel = _store.GetChannels().Single();
        Assert.Equal((0, null, "\"etag\""), (channel.ErrorCount, channel.BackoffUntil, channel.Etag));

        _store.SyncSources([("s1", "news", "S1", "http://x/feed", null)]);
        _store.SaveSourcePollError("s1", "HTTP 500", Now);
        // A rate limit moves the backoff to the given time without counting as an error; the count
        // stays at 1, from the HTTP 500.
        _store.SaveSourceRateLimited("s1", Now.AddMinutes(5), Now);
        var source = _store.GetSources().Single();
        Assert.Equal(1, source.ErrorCount);
        Assert.Equal(Now.AddMinutes(5).ToUnixTimeSeconds(), source.BackoffUntil!.Value.ToUnixTimeSeconds());
    }

    [Fact]
    public void Starred_items_list_newest_starred_first_and_survive_pruning()
    {
        _store.AddChannel("UCa", "A", null);
        // v1 and v2 are 100 days old, past the 30-day prune point; v3 is 1 day old.
        _store.UpsertVideos([V("v1", "UCa", 100), V("v2", "UCa", 100), V("v3", "UCa", 1)], Now);
        _store.SetVideoStarred("v1", true);
        _store.SetVideoStarred("v2", true);
        // Ordered by when each video was starred, latest first, so v2 comes before v1.
        Assert.Equal(["v2", "v1"], _store.GetStarredVideos().Select(v => v.VideoId));

        // Starred videos are exempt from pruning: nothing goes while both old ones are starred,
        // and unstarring v1 lets it be removed.
        Assert.Equal(0, _store.PruneVideos(Now.AddDays(-30)));
        _store.SetVideoStarred("v1", false);
        Assert.Equal(1, _store.PruneVideos(Now.AddDays(-30)));
        // A null ChannelIds lists videos from every channel.
        Assert.Equal(["v3", "v2"], _store.Query(new VideoQuery { ChannelIds = null! }).Select(v => v.VideoId));

        _store.SyncSources([("s1", "news", "S1", "http://x/feed", null)]);
        _store.UpsertPosts([
            new PostUpsert("s1:a", "s1", "kept", "http://x/a", null, Now.AddDays(-60), null, null, null),
            new PostUpsert("s1:b", "s1", "gone", "http://x/b", null, Now.AddDays(-60), null, null, null)], Now);
        _store.SetPostStarred("s1:a", true);
        // PrunePosts takes per-source cutoffs; the starred post survives and the other 60-day-old
        // post is removed.
        Assert.Equal(1, _store.PrunePosts([("s1", Now.AddDays(-30))]));
        Assert.Equal(["s1:a"], _store.GetStarredPosts().Select(p => p.ItemId));
    }

    [Fact]
    public void Text_search_uses_words_and_falls_back_to_substrings()
    {
        _store.AddChannel("UCa", "Rustaceans", null);
        _store.AddChannel("UCb", "Other", null);
        _store.UpsertVideos([
            V("v1", "UCa", 1, "Async runtimes compared"),
            V("v2", "UCb", 1, "C++ tips", "about the borrow checker"),
            V("v3", "UCb", 1, "Gardening")], Now);

        // "borrow chec" matches a description, with its last word treated as a prefix, and
        // "rustace" matches a channel title.
        Assert.Equal(["v2"], _store.Query(new VideoQuery { ChannelIds = null!, TextFilter = "borrow chec" }).Select(v => v.VideoId));
        Assert.Equal(["v1"], _store.Query(new VideoQuery { ChannelIds = null!, TextFilter = "rustace" }).Select(v => v.VideoId));
        // No indexable word: the substring fallback still finds "C++".
        Assert.Equal(["v2"], _store.Query(new VideoQuery { ChannelIds = null!, TextFilter = "++" }).Select(v => v.VideoId));
        // FtsQuery quotes each word, drops the user's own quotes and extra spaces, and makes only
        // the last word a prefix term.
        Assert.Equal("\"rust\" \"async\" \"run\"*", ContentStore.FtsQuery("rust  \"async\" run"));

        _store.SyncSources([("s1", "news", "News", "http://x/feed", null)]);
        _store.UpsertPosts([new PostUpsert("s1:a", "s1", "Election results", "http://x/a", null, Now, "polls closed", null, "Ann")], Now);
        // Post search also matches the author field.
        Assert.Single(_store.QueryPosts(new PostQuery { TextFilter = "ann" }));
        Assert.Empty(_store.QueryPosts(new PostQuery { TextFilter = "weather" }));
    }

    [Fact]
    public void Default_post_query_returns_the_first_page()
    {
        _store.SyncSources([("s1", "news", "News", "http://x/feed", null)]);
        _store.UpsertPosts(Enumerable.Range(0, 60).Select(i =>
            new PostUpsert($"s1:{i}", "s1", $"post {i}", $"http://x/{i}", null, Now.AddMinutes(-i), null, null, null)), Now);

        // A default PostQuery returns one page of 50, newest first, while unread counts and
        // mark-all-read still see all 60 posts.
        var page = _store.QueryPosts(new PostQuery());
        Assert.Equal(50, page.Count);
        Assert.Equal("s1:0", page[0].ItemId);
        Assert.Equal(60, _store.UnreadCountsBySource()["s1"]);
        Assert.Equal(60, _store.MarkAllRead(["s1"]));
    }
}
