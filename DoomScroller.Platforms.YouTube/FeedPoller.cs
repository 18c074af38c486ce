/*
 * Polls the Atom feeds of channels the store reports as due, sending the saved ETag and
 * Last-Modified values as conditional headers and writing each outcome back to the store and the
 * optional log. PollAllAsync starts one task per due channel, lets at most maxConcurrency of them
 * run PollChannelAsync at once, and tallies the outcomes into a summary. PollChannelAsync turns
 * every failure except caller cancellation into a recorded error.
 */
using System.Net;
using DoomScroller.Core.Ingest;
using DoomScroller.Core.Models;
using DoomScroller.Core.Services;
using DoomScroller.Core.Storage;

namespace DoomScroller.Platforms.YouTube;

public sealed class FeedPoller
{
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(15);

    private readonly ContentStore store;
    private readonly HttpClient http;
    private readonly PollLog? log;
    private readonly int maxConcurrency;

    public FeedPoller(ContentStore store, HttpClient http, PollLog? log = null, int maxConcurrency = 4)
    {
        this.store = store;
        this.http = http;
        this.log = log;
        this.maxConcurrency = maxConcurrency;
    }

    /// <summary>
    /// Polls all due channels with bounded concurrency and per-request jitter.
    /// </summary>
    public async Task<PollSummary> PollAllAsync(IProgress<PollProgress>? progress = null, CancellationToken ct = default)
    {
        var due = store.GetChannelsDueForPoll(DateTimeOffset.UtcNow);
        // All tasks are created up front, and the semaphore lets only maxConcurrency of them (4 by
        // default) past WaitAsync at a time.
        var gate = new SemaphoreSlim(maxConcurrency);
        var done = 0;
        var polled = 0; var notModified = 0; var newVideos = 0; var errors = 0;

        var tasks = due.Select(async channel =>
        {
            await gate.WaitAsync(ct);
            try
            {
                // A random 0–249 ms pause before each request spreads out requests when slots free
                // up together.
                await Task.Delay(Random.Shared.Next(0, 250), ct);
                var result = await PollChannelAsync(channel, ct);
                switch (result.Outcome)
                {
                    case PollOutcome.Updated:
                        Interlocked.Increment(ref polled);
                        Interlocked.Add(ref newVideos, result.NewVideos);
                        break;
                    case PollOutcome.NotModified:
                        Interlocked.Increment(ref notModified);
                        break;
                    case PollOutcome.Error:
                        Interlocked.Increment(ref errors);
                        break;
                }
            }
            finally
            {
                gate.Release();
                // Progress is reported in finally, so failed channels also advance done, which
                // climbs to due.Count in completion order.
                progress?.Report(new PollProgress(Interlocked.Increment(ref done), due.Count, channel.Title));
            }
        });
        await Task.WhenAll(tasks);

        return new PollSummary(polled, notModified, newVideos, errors, 0);
    }

    public async Task<ChannelPollResult> PollChannelAsync(Channel channel, CancellationToken ct = default)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, YouTubeUrls.Feed(channel.ChannelId));
            // These validators come from the last successful poll and let the server answer 304
            // when the feed is unchanged.
            if (channel.Etag != null) request.Headers.TryAddWithoutValidation("If-None-Match", channel.Etag);
            if (channel.LastModified != null) request.Headers.TryAddWithoutValidation("If-Modified-Since", channel.LastModified);

            using var perRequest = CancellationTokenSource.CreateLinkedTokenSource(ct);
            perRequest.CancelAfter(RequestTimeout);
            // ResponseHeadersRead returns once the headers arrive, so the parser streams the body
            // rather than waiting for it to be buffered.
            using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, perRequest.Token);
            if (response.StatusCode == HttpStatusCode.NotModified)
            {
                store.SavePollNotModified(channel.ChannelId, DateTimeOffset.UtcNow);
                log?.Add("YT", channel.Title, PollEventKind.Unchanged, "304 not modified");
                return new ChannelPollResult(PollOutcome.NotModified, 0);
            }
            if (!response.IsSuccessStatusCode)
            {
                store.SavePollError(channel.ChannelId, $"HTTP {(int)response.StatusCode}", DateTimeOffset.UtcNow);
                log?.Add("YT", channel.Title, PollEventKind.Error, $"HTTP {(int)response.StatusCode}");
                return new ChannelPollResult(PollOutcome.Error, 0);
            }

            // The body is wrapped with a limit of 5 * 1024 * 1024 = 5,242,880 bytes before
            // parsing.
            await using var capped = new SizeCappedStream(await response.Content.ReadAsStreamAsync(perRequest.Token), 5 * 1024 * 1024);
            var feed = AtomFeedParser.ParseFeed(capped);
            var entries = feed.Entries;
            // Self-heal channel titles: the feed's <title> supplies the real one.
            if (!string.IsNullOrWhiteSpace(feed.ChannelTitle) && feed.ChannelTitle != channel.Title)
                store.UpdateChannelTitle(channel.ChannelId, feed.ChannelTitle);
            // Videos are upserted before SavePollSuccess, so if parsing or the upsert throws, the
            // new validators are never saved.
            var inserted = store.UpsertVideos(entries, DateTimeOffset.UtcNow);
            store.SavePollSuccess(channel.ChannelId,
                response.Headers.ETag?.ToString(),
                response.Content.Headers.LastModified?.ToString("R"),
                DateTimeOffset.UtcNow);
            // A successful read with no new videos is logged as Unchanged but still counted as
            // Updated.
            log?.Add("YT", channel.Title, inserted > 0 ? PollEventKind.New : PollEventKind.Unchanged,
                inserted > 0 ? $"{inserted} new video{(inserted == 1 ? "" : "s")} (of {entries.Count} in feed)" : "feed read, nothing new");
            return new ChannelPollResult(PollOutcome.Updated, inserted);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only the caller's cancellation propagates; a RequestTimeout expiry leaves ct
            // uncancelled and falls through to the general handler.
            throw;
        }
        catch (Exception ex)
        {
            // Any other exception, such as an XML parse error, becomes a stored and logged error,
            // so one bad channel doesn't stop PollAllAsync.
            store.SavePollError(channel.ChannelId, ex.Message, DateTimeOffset.UtcNow);
            log?.Add("YT", channel.Title, PollEventKind.Error, ex.Message);
            return new ChannelPollResult(PollOutcome.Error, 0);
        }
    }
}
