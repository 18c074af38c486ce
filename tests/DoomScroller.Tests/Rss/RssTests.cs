/*
 * Checks that the feed parser turns RSS 2.0, Atom and RDF documents into posts, and that the
 * poller stores them and honours HTTP validators and backoff. Parser tests go through a helper
 * that always passes the source id "src" and a fixed clock. They check how ids, titles, summaries,
 * links, dates, images and authors are chosen, including the fallbacks when elements are missing.
 * Poller tests share one ContentStore in a temporary directory, holding one source, and one
 * PollLog. A FakeHandler answers HTTP, and the tests read PollSummary counts, stored ETags, errors
 * and backoff times across consecutive polls.
 */
using System.Net;
using DoomScroller.Core.Models;
using DoomScroller.Core.Services;
using DoomScroller.Core.Storage;
using DoomScroller.Platforms.Rss;

namespace DoomScroller.Tests.Rss;

public sealed class RssFeedParserTests
{
    /// <summary>
    /// Fixed clock given to the parser: an item whose date cannot be read gets this value, as the
    /// third RSS item shows.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Because "src" is passed as the source id, every expected ItemId below starts with "src:".
    /// </summary>
    private static IReadOnlyList<PostUpsert> Parse(string xml) => RssFeedParser.Parse(TestData.Stream(xml), "src", Now);

    [Fact]
    public void Rss2_items_take_guid_ids_links_dates_images_comments_and_authors()
    {
        // The first item is complete. The second has only an enclosure, a thumbnail and a long
        // description. The third has a guid and an unreadable date. The fourth has a title but
        // neither link nor guid.
        var posts = Parse("""
            <rss xmlns:dc="http://purl.org/dc/elements/1.1/" xmlns:media="http://search.yahoo.com/mrss/"><channel>
              <item><title> First </title><link>https://x/1</link><guid>g1</guid><pubDate>Tue, 02 Jan 2024 10:00:00 GMT</pubDate>
                <description>&lt;p&gt;Hello &lt;img src="https://x/i.png"&gt;world&lt;/p&gt;</description>
                <comments>https://x/1#c</comments><dc:creator>Ann</dc:creator></item>
              <item><enclosure url="https://x/ep.mp3" type="audio/mpeg"/><media:thumbnail url="https://x/t.jpg"/>
                <description>An untitled episode about a great many things that goes on long enough to need cutting somewhere sensible</description></item>
              <item><guid>https://x/3</guid><pubDate>not a date</pubDate></item>
              <item><title>no link at all</title></item>
            </channel></rss>
            """);

        // Three posts, not four: the item with no link and no guid yields nothing.
        Assert.Equal(3, posts.Count);
        Assert.Equal(("src:g1", "First", "https://x/1", "https://x/1#c", "Ann"), (posts[0].ItemId, posts[0].Title, posts[0].Link, posts[0].CommentsUrl, posts[0].Author));
        // The escaped HTML description becomes plain text for the summary, and the first img src
        // becomes the image URL.
        Assert.Equal(("Hello world", "https://x/i.png"), (posts[0].Summary, posts[0].ImageUrl));
        Assert.Equal(new DateTimeOffset(2024, 1, 2, 10, 0, 0, TimeSpan.Zero), posts[0].PublishedAt);
        // With neither guid nor link, the enclosure URL becomes the id, and media:thumbnail
        // supplies the image.
        Assert.Equal(("src:https://x/ep.mp3", "https://x/t.jpg"), (posts[1].ItemId, posts[1].ImageUrl));
        Assert.EndsWith("…", posts[1].Title);
        // With no title, the description is cut to at most 91 characters ending in an ellipsis.
        Assert.True(posts[1].Title!.Length <= 91);
        // With no link element, the guid URL is reported as the link, the missing title becomes
        // "(untitled)" and the bad date falls back to Now.
        Assert.Equal(("https://x/3", "(untitled)", Now), (posts[2].Link, posts[2].Title, posts[2].PublishedAt));

        // An empty guid leaves the link as the id; dates read the same under any culture.
        var blank = TestData.InCulture("th-TH", () => Parse("""
            <rss><channel>
              <item><link>https://x/a</link><guid></guid><pubDate>Tue, 02 Jan 2024 10:00:00 GMT</pubDate></item>
              <item><link>https://x/b</link><guid> </guid></item>
            </channel></rss>
            """));
        Assert.Equal(["src:https://x/a", "src:https://x/b"], blank.Select(p => p.ItemId));
        Assert.Equal(new DateTimeOffset(2024, 1, 2, 10, 0, 0, TimeSpan.Zero), blank[0].PublishedAt);
    }

    [Fact]
    public void Atom_and_rdf_entries_parse_and_malformed_xml_is_a_format_error()
    {
        // The first entry has an edit link before a plain link. The second entry has neither id
        // nor link.
        var atom = Parse("""
            <feed xmlns="http://www.w3.org/2005/Atom">
              <entry><title>A</title><id>tag:1</id><link rel="edit" href="https://x/edit"/><link href="https://x/a"/>
                <updated>2024-03-01T00:00:00Z</updated><content>&lt;b&gt;body&lt;/b&gt;</content><author><name>Bo</name></author></entry>
              <entry><title>No link</title></entry>
            </feed>
            """);
        // Single() proves the linkless entry is dropped. The rel="edit" link is passed over for
        // the plain one, and the content HTML is stripped to "body".
        Assert.Equal(("src:tag:1", "https://x/a", "body", "Bo"), (atom.Single().ItemId, atom[0].Link, atom[0].Summary, atom[0].Author));
        // The Atom updated element supplies the publish date.
        Assert.Equal(new DateTimeOffset(2024, 3, 1, 0, 0, 0, TimeSpan.Zero), atom[0].PublishedAt);
        // An empty Atom id falls back to the link, as an empty RSS guid does.
        Assert.Equal("src:https://x/e", Parse("""<feed xmlns="http://www.w3.org/2005/Atom"><entry><id></id><link href="https://x/e"/></entry></feed>""").Single().ItemId);

        var rdf = Parse("""
            <rdf:RDF xmlns:rdf="http://www.w3.org/1999/02/22-rdf-syntax-ns#" xmlns="http://purl.org/rss/1.0/" xmlns:dc="http://purl.org/dc/elements/1.1/">
              <item><title>R</title><link>https://x/r</link><dc:date>2024-05-05T05:05:05Z</dc:date><dc:creator>Cy</dc:creator></item>
            </rdf:RDF>
            """);
        // An RDF item with no guid takes its link as the id, and dc:creator supplies the author.
        Assert.Equal(("src:https://x/r", "Cy"), (rdf.Single().ItemId, rdf[0].Author));

        // An unknown root element yields no posts rather than an error.
        Assert.Empty(Parse("<html/>"));
        Assert.Throws<FormatException>(() => Parse("<rss><channel>"));
    }
}

/// <summary>
/// Each test gets a fresh database. Dispose closes the store before deleting the directory that
/// holds its file.
/// </summary>
public sealed class RssPollerTests : IDisposable
{
    private const string Feed = """<rss><channel><item><title>One</title><link>https://x/1</link></item><item><title>Two</title><link>https://x/2</link></item></channel></rss>""";
    private readonly TempDir _dir = new();
    private readonly ContentStore _store;
    private readonly PollLog _log = new();

    public RssPollerTests()
    {
        _store = new ContentStore(_dir.File("doom.db"));
        // Registers the one source "s1". Its URL is never reached, because every request goes to
        // the FakeHandler.
        _store.SyncSources([("s1", "news", "S1", "http://127.0.0.1/feed", null)]);
    }

    public void Dispose() { _store.Dispose(); _dir.Dispose(); }

    /// <summary>
    /// The handler comes back through out so a test can inspect the requests it recorded.
    /// </summary>
    private RssPoller Poller(Func<HttpRequestMessage, HttpResponseMessage> answer, out FakeHandler handler)
    {
        handler = new FakeHandler(answer);
        return new RssPoller(_store, new HttpClient(handler), _log);
    }

    [Fact]
    public async Task A_new_feed_stores_posts_and_validators_then_a_304_sends_them_back()
    {
        // Answers 304 whenever If-None-Match is sent, and otherwise the two-item feed tagged "v1".
        var poller = Poller(r => r.Headers.IfNoneMatch.Count > 0
            ? new HttpResponseMessage(HttpStatusCode.NotModified)
            : FakeHandler.Text(Feed).WithETag("\"v1\""), out var handler);

        // The first poll logs New and counts two stored posts. The second counts the source as
        // unchanged, matching the New-then-Unchanged events checked below.
        Assert.Equal(new PollSummary(1, 0, 2, 0, 0), await poller.PollAllAsync());
        Assert.Equal("\"v1\"", _store.GetSources().Single().Etag);
        Assert.Equal(new PollSummary(0, 1, 0, 0, 0), await poller.PollAllAsync());
        // The second request carries the ETag saved from the first response.
        Assert.Equal("\"v1\"", handler.Requests[1].Headers.IfNoneMatch.Single().ToString());
        Assert.Equal([PollEventKind.New, PollEventKind.Unchanged], _log.Snapshot().Select(e => e.Kind));
        // Polling the source directly also meets a 304, so no posts are added.
        Assert.Equal(0, await poller.PollSourceNowAsync(_store.GetSources().Single()));
    }

    [Fact]
    public async Task Errors_back_off_and_a_429_defers_until_its_retry_after()
    {
        var poller = Poller(_ => new HttpResponseMessage(HttpStatusCode.InternalServerError), out _);
        // A 500 counts as an error and is saved as LastError "HTTP 500".
        Assert.Equal(new PollSummary(0, 0, 0, 1, 0), await poller.PollAllAsync());
        Assert.Equal("HTTP 500", _store.GetSources().Single().LastError);
        Assert.Equal(new PollSummary(0, 0, 0, 0, 0), await poller.PollAllAsync()); // backing off

        // Recording a success makes the source due again, so the next poll reaches the
        // rate-limited server.
        _store.SaveSourcePollSuccess("s1", null, null, DateTimeOffset.UtcNow);
        var limited = Poller(_ =>
        {
            var r = new HttpResponseMessage(HttpStatusCode.TooManyRequests);
            r.Headers.RetryAfter = new System.Net.Http.Headers.RetryConditionHeaderValue(TimeSpan.FromMinutes(20));
            return r;
        }, out _);
        Assert.Equal(new PollSummary(0, 0, 0, 0, 1), await limited.PollAllAsync());
        var until = _store.GetSources().Single().BackoffUntil!.Value;
        // BackoffUntil follows the 20-minute Retry-After. The range leaves room for time passing
        // during the test.
        Assert.InRange(until - DateTimeOffset.UtcNow, TimeSpan.FromMinutes(18), TimeSpan.FromMinutes(21));
        Assert.Equal(PollEventKind.RateLimited, _log.Snapshot().Last().Kind);
    }
}

internal static class ResponseExtensions
{
    /// <summary>
    /// Sets the ETag and returns the same response, so a handler lambda can build and tag it in one
    /// expression.
    /// </summary>
    public static HttpResponseMessage WithETag(this HttpResponseMessage r, string etag)
    {
        r.Headers.ETag = new System.Net.Http.Headers.EntityTagHeaderValue(etag);
        return r;
    }
}
