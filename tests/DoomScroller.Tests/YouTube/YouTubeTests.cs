/*
 * Checks the YouTube ingest paths: the Atom feed parser, the feed poller, the CSV subscription
 * importer, the Data API service and the shorts probe. Each test starts from a fresh ContentStore
 * in a temporary directory that already holds channel Ch. HTTP goes to FakeHandler lambdas, so
 * tests can assert both the requests sent and the state stored afterwards. Api builds a
 * YouTubeApiService whose fake server answers by path and query. This lets each test pick success,
 * failure or quota answers per channel or playlist. The parsers are static and are checked
 * directly on inline XML, CSV and JSON.
 */
using System.Net;
using DoomScroller.Core.Ingest;
using DoomScroller.Core.Models;
using DoomScroller.Core.Services;
using DoomScroller.Core.Storage;
using DoomScroller.Platforms.YouTube;

namespace DoomScroller.Tests.YouTube;

public sealed class YouTubeTests : IDisposable
{
    /// <summary>
    /// The channel every test starts with. Its uploads playlist appears in the rescan test as the
    /// same id with "UC" replaced by "UU".
    /// </summary>
    private const string Ch = "UCaaaaaaaaaaaaaaaaaaaaaa";
    private readonly TempDir _dir = new();
    private readonly ContentStore _store;
    private readonly PollLog _log = new();

    public YouTubeTests()
    {
        _store = new ContentStore(_dir.File("doom.db"));
        _store.AddChannel(Ch, Ch, null);
    }

    public void Dispose() { _store.Dispose(); _dir.Dispose(); }

    /// <summary>
    /// Builds a channel feed with the given title and one entry per video. Each entry is tagged
    /// with Ch and dated in round-trip "O" format.
    /// </summary>
    private static string Feed(string title, params (string Id, DateTimeOffset At)[] videos) => $"""
        <feed xmlns="http://www.w3.org/2005/Atom" xmlns:yt="http://www.youtube.com/xml/schemas/2015" xmlns:media="http://search.yahoo.com/mrss/">
          <title>{title}</title>
          {string.Concat(videos.Select(v => $"<entry><yt:videoId>{v.Id}</yt:videoId><yt:channelId>{Ch}</yt:channelId><title>t {v.Id}</title><published>{v.At:O}</published></entry>"))}
        </feed>
        """;

    [Fact]
    public void Atom_parser_skips_incomplete_entries_and_cuts_descriptions()
    {
        // v1 is complete, with a 900-character description and numeric views. v2 has an unreadable
        // date, v3 lacks a channel id, and v4 has non-numeric views.
        var feed = AtomFeedParser.ParseFeed(TestData.Stream($"""
            <feed xmlns="http://www.w3.org/2005/Atom" xmlns:yt="http://www.youtube.com/xml/schemas/2015" xmlns:media="http://search.yahoo.com/mrss/">
              <title>Chan</title>
              <entry><yt:videoId>v1</yt:videoId><yt:channelId>{Ch}</yt:channelId><title>One</title><published>2024-01-01T00:00:00+00:00</published>
                <media:group><media:description>{new string('d', 900)}</media:description><media:community><media:statistics views="1234"/></media:community></media:group></entry>
              <entry><yt:videoId>v2</yt:videoId><yt:channelId>{Ch}</yt:channelId><title>Bad date</title><published>yesterday</published></entry>
              <entry><yt:videoId>v3</yt:videoId><title>No channel</title><published>2024-01-01T00:00:00Z</published></entry>
              <entry><yt:videoId>v4</yt:videoId><yt:channelId>{Ch}</yt:channelId><title>Plain</title><published>2024-01-02T00:00:00Z</published>
                <media:group><media:community><media:statistics views="lots"/></media:community></media:group></entry>
            </feed>
            """));
        Assert.Equal("Chan", feed.ChannelTitle);
        // Entries with no channel id or no readable date are dropped. An unreadable view count
        // does not drop v4.
        Assert.Equal(["v1", "v4"], feed.Entries.Select(e => e.VideoId));
        // The 900-character description is cut to 500, and "1234" views parse to a long.
        Assert.Equal((500, 1234L), (feed.Entries[0].Description.Length, feed.Entries[0].Views!.Value));
        Assert.Null(feed.Entries[1].Views);
    }

    [Fact]
    public async Task Feed_poller_stores_videos_heals_titles_and_handles_304_and_errors()
    {
        // The handler reads this local on every call, so the test can switch the response between
        // polls.
        var status = HttpStatusCode.OK;
        var handler = new FakeHandler(r =>
        {
            if (status != HttpStatusCode.OK) return new HttpResponseMessage(status);
            var ok = FakeHandler.Text(Feed("Real Title", ("v1", DateTimeOffset.UtcNow), ("v2", DateTimeOffset.UtcNow)));
            ok.Headers.ETag = new System.Net.Http.Headers.EntityTagHeaderValue("\"e1\"");
            return ok;
        });
        var poller = new FeedPoller(_store, new HttpClient(handler), _log);

        Assert.Equal(new PollSummary(1, 0, 2, 0, 0), await poller.PollAllAsync());
        var channel = _store.GetChannels().Single();
        // The channel was added with its id as title, so the poll replaces it with the feed title
        // and saves the ETag.
        Assert.Equal(("Real Title", "\"e1\""), (channel.Title, channel.Etag));
        Assert.Equal(2, _store.CountVideosForChannel(Ch));
        Assert.Contains(YouTubeUrls.Feed(Ch), handler.Requests[0].RequestUri!.ToString());

        status = HttpStatusCode.NotModified;
        // A 304 reports NotModified with no new videos, after sending the saved ETag.
        Assert.Equal(new ChannelPollResult(PollOutcome.NotModified, 0), await poller.PollChannelAsync(channel));
        Assert.Equal("\"e1\"", handler.Requests[1].Headers.IfNoneMatch.Single().ToString());

        status = HttpStatusCode.NotFound;
        Assert.Equal(PollOutcome.Error, (await poller.PollChannelAsync(channel)).Outcome);
        // After a 404 the channel is not due even now, so the error has put it into backoff.
        Assert.Empty(_store.GetChannelsDueForPoll(DateTimeOffset.UtcNow));
        Assert.Equal([PollEventKind.New, PollEventKind.Unchanged, PollEventKind.Error], _log.Snapshot().Select(e => e.Kind));
    }

    [Fact]
    public void Takeout_csv_rows_parse_with_header_quotes_and_short_rows()
    {
        // The header and blank lines are skipped, and quoted commas and doubled quotes are
        // unescaped. A two-field row is dropped and a fourth column ignored. Tuples come out as
        // id, title, url, unlike the column order id, url, title.
        var rows = SubscriptionImporter.Parse(TestData.Stream(
            "Channel Id,Channel Url,Channel Title\n\nUC1,http://y/1,\"Tom, \"\"the\"\" Tinker\"\nUC2,short\nUC3,http://y/3,Three,extra\n"));
        Assert.Equal([("UC1", "Tom, \"the\" Tinker", "http://y/1"), ("UC3", "Three", "http://y/3")], rows);
        // A row with no header line still imports. Against a store already holding Ch, it reports
        // one added and one active channel.
        var result = new SubscriptionImporter(_store).Import(TestData.Stream("UC1,u,One\n"));
        Assert.Equal((1, 1), (result.Added, result.TotalActive));
    }

    /// <summary>A Data API answering from a few rules; everything else is an error.</summary>
    private (YouTubeApiService Api, FakeHandler Handler) Api(Func<string, (HttpStatusCode, string)> answer)
    {
        var handler = new FakeHandler(r =>
        {
            var (status, body) = answer(r.RequestUri!.PathAndQuery);
            return FakeHandler.Text(body, status);
        });
        // The key supplier always returns "KEY", which the rescan test finds in the request query.
        return (new YouTubeApiService(_store, new HttpClient(handler), () => "KEY", _log), handler);
    }

    [Fact]
    public void Api_parsers_read_ids_shapes_and_uploads()
    {
        Assert.Equal(["a", "b"], YouTubeApiService.ParseChannelIds("""{"items":[{"id":"a"},{"id":"b"}]}"""));
        // A response without "items" gives an empty list rather than an error.
        Assert.Empty(YouTubeApiService.ParseChannelIds("{}"));
        var details = YouTubeApiService.ParseVideoDetails("""
            {"items":[
              {"id":"s","contentDetails":{"duration":"PT59S"},"statistics":{"viewCount":"10"},"player":{"embedWidth":"360","embedHeight":"640"}},
              {"id":"l","contentDetails":{"duration":"PT1H"},"player":{"embedWidth":"640","embedHeight":"360"}},
              {"id":"x","contentDetails":{"duration":"garbage"}}]}
            """);
        // A 59-second portrait video counts as a short. A one-hour landscape video and an
        // unreadable duration do not.
        Assert.Equal([true, false, false], details.Select(d => d.IsShort));
        // The string viewCount parses to a long, and a video without statistics has null views.
        Assert.Equal((59, 10L, (long?)null), (details[0].DurationSeconds, details[0].Views!.Value, details[1].Views));
        var uploads = YouTubeApiService.ParseUploads("""
            {"items":[
              {"contentDetails":{"videoId":"v1","videoPublishedAt":"2024-01-01T00:00:00Z"},"snippet":{"title":"T","publishedAt":"2025-01-01T00:00:00Z"}},
              {"contentDetails":{"videoId":"v2"},"snippet":{"title":"U","publishedAt":"2024-02-02T00:00:00Z"}},
              {"contentDetails":{"videoId":"v3"},"snippet":{"title":"V","publishedAt":"nope"}}]}
            """, Ch);
        // videoPublishedAt wins over snippet.publishedAt for v1. v2 falls back to the snippet
        // date, and v3, with no readable date, is dropped.
        Assert.Equal([2024, 2024], uploads.Select(u => u.PublishedAt.Year));
    }

    [Fact]
    public async Task Audit_flags_dead_and_dormant_channels_and_revives_returning_ones()
    {
        const string Gone = "UCgggggggggggggggggggggg", Back = "UCbbbbbbbbbbbbbbbbbbbbbb";
        _store.AddChannel(Gone, "Gone", null);
        _store.AddChannel(Back, "Back", null);
        _store.SetChannelsDead([Back], true);
        // Gone is missing from the API answer below, Back is marked dead but returned, and Ch's
        // only video is two years old.
        _store.UpsertVideos([new VideoUpsert("old", Ch, "old", DateTimeOffset.UtcNow.AddYears(-2), "", null)], DateTimeOffset.UtcNow);
        var (api, _) = Api(_ => (HttpStatusCode.OK, $$"""{"items":[{"id":"{{Ch}}"},{"id":"{{Back}}"}]}"""));

        // Each of the three counts is one, one for each state change checked two lines down.
        Assert.Equal((1, 1, 1), await api.AuditChannelsAsync());
        var byId = _store.GetChannels().ToDictionary(c => c.ChannelId);
        Assert.Equal((true, false, true), (byId[Gone].Dead, byId[Back].Dead, byId[Ch].Dormant));
    }

    [Fact]
    public async Task Rescan_wakes_dormant_channels_with_fresh_uploads()
    {
        _store.SetChannelsDormant([Ch], true);
        // The dormant channel's uploads include a video from yesterday, which is fresh enough to
        // wake it.
        var (api, handler) = Api(_ => (HttpStatusCode.OK,
            $$$"""{"items":[{"contentDetails":{"videoId":"new","videoPublishedAt":"{{{DateTimeOffset.UtcNow.AddDays(-1):O}}}"},"snippet":{"title":"Back!"}}]}"""));

        Assert.Equal((1, 1), await api.RescanDormantAsync());
        Assert.False(_store.GetChannels().Single().Dormant);
        // The uploads playlist id comes from the channel id with the "UC" prefix replaced by "UU".
        Assert.Contains("playlistId=UUaaaaaaaaaaaaaaaaaaaaaa", handler.Requests[0].RequestUri!.ToString());
        Assert.Contains("key=KEY", handler.Requests[0].RequestUri!.ToString());
    }

    [Fact]
    public async Task Api_sweep_stops_on_quota_and_other_errors_skip_one_channel()
    {
        var channels = Enumerable.Range(0, 4).Select(i => new Channel($"UC{i}xxxxxxxxxxxxxxxxxxxxx", $"c{i}", null, true)).ToList();
        foreach (var c in channels) _store.AddChannel(c.ChannelId, c.Title, null);
        // UU0 returns an upload and UU1 a 500. Every other playlist answers 403 with a
        // quotaExceeded reason.
        var (api, handler) = Api(q =>
            q.Contains("UU0") ? (HttpStatusCode.OK, """{"items":[{"contentDetails":{"videoId":"a","videoPublishedAt":"2030-01-01T00:00:00Z"},"snippet":{"title":"A"}}]}""")
            : q.Contains("UU1") ? (HttpStatusCode.InternalServerError, "oops")
            : (HttpStatusCode.Forbidden, """{"error":{"errors":[{"reason":"quotaExceeded"}]}}"""));

        Assert.Equal((1, 1), await api.PollChannelsViaApiAsync(channels));
        // Only three requests go out: the 500 skips channel 1 alone, but the quota answer for
        // channel 2 stops the sweep before channel 3.
        Assert.Equal(3, handler.Requests.Count);
        Assert.Contains(_log.Snapshot(), e => e.Detail.Contains("quota exhausted"));
        // Fetching uploads directly surfaces the quota answer as QuotaExceededException.
        await Assert.ThrowsAsync<QuotaExceededException>(() => api.GetUploadsAsync(channels[2].ChannelId));
    }

    [Fact]
    public async Task Enrichment_classifies_pending_videos_and_retires_missing_ones()
    {
        _store.UpsertVideos([
            new VideoUpsert("s", Ch, "s", DateTimeOffset.UtcNow, "", null),
            new VideoUpsert("gone", Ch, "g", DateTimeOffset.UtcNow, "", null)], DateTimeOffset.UtcNow);
        // Details come back only for "s", so "gone" is absent from the API answer.
        var (api, _) = Api(_ => (HttpStatusCode.OK,
            """{"items":[{"id":"s","contentDetails":{"duration":"PT30S"},"statistics":{"viewCount":"99"},"player":{"embedWidth":"9","embedHeight":"16"}}]}"""));

        Assert.Equal(1, await api.EnrichPendingAsync());
        var videos = _store.Query(new VideoQuery { ChannelIds = [Ch] }).ToDictionary(v => v.VideoId);
        // "s" is classed as a 30-second portrait short with 99 views. The missing "gone" is set to
        // not-short, so it leaves the pending set.
        Assert.Equal((true, 99L, false), (videos["s"].IsShort!.Value, videos["s"].Views!.Value, videos["gone"].IsShort!.Value));
        // When the key supplier returns null, enrichment reports zero videos.
        Assert.Equal(0, await new YouTubeApiService(_store, new HttpClient(), () => null).EnrichPendingAsync());
    }

    [Fact]
    public async Task Shorts_probe_reads_200_as_short_3xx_as_regular_and_leaves_others()
    {
        _store.UpsertVideos(new[] { "a", "b", "c" }.Select(id => new VideoUpsert(id, Ch, id, DateTimeOffset.UtcNow, "", null)), DateTimeOffset.UtcNow);
        // The probe answers by path: "a" gets 200, "b" gets 303 and anything else gets 500.
        var handler = new FakeHandler(r => new HttpResponseMessage(r.RequestUri!.AbsolutePath switch
        {
            "/shorts/a" => HttpStatusCode.OK,
            "/shorts/b" => HttpStatusCode.SeeOther,
            _ => HttpStatusCode.InternalServerError,
        }));

        // Only "a" and "b" are classified. The 500 leaves "c" unclassified, with IsShort still
        // null.
        Assert.Equal(2, await new ShortsClassifier(_store, new HttpClient(handler)).ClassifyPendingAsync());
        Assert.All(handler.Requests, r => Assert.Equal(HttpMethod.Head, r.Method));
        var shorts = _store.Query(new VideoQuery { ChannelIds = [Ch] }).ToDictionary(v => v.VideoId, v => v.IsShort);
        Assert.Equal((true, false, (bool?)null), (shorts["a"]!.Value, shorts["b"]!.Value, shorts["c"]));
    }
}
