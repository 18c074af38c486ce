/*
 * PollAllAsync asks the store which sources are due, runs PollSourceAsync for each with at most
 * maxConcurrency at a time, and tallies the outcomes. PollSourceAsync turns each HTTP result into
 * one store write and one log line. Success saves the posts first and the validators second. Apart
 * from caller cancellation, no exception escapes it, so one broken feed never stops the batch.
 */
using System.Net;
using DoomScroller.Core.Ingest;
using DoomScroller.Core.Models;
using DoomScroller.Core.Services;
using DoomScroller.Core.Storage;

namespace DoomScroller.Platforms.Rss;

/// <summary>
/// Polls feed sources (RSS 2.0, Atom, RDF) with conditional requests, stores new posts and records
/// each outcome in the store (validators, error backoff, 429 windows) and the optional log.
/// </summary>
public sealed class RssPoller
{
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan DefaultRetryAfter = TimeSpan.FromHours(1);
    private const int MaxFeedBytes = 10 * 1024 * 1024;

    private readonly ContentStore store;
    private readonly HttpClient http;
    private readonly PollLog? log;
    private readonly int maxConcurrency;

    public RssPoller(ContentStore store, HttpClient http, PollLog? log = null, int maxConcurrency = 4)
    {
        this.store = store;
        this.http = http;
        this.log = log;
        this.maxConcurrency = maxConcurrency;
    }

    /// <summary>Polls every active source whose backoff has elapsed, with bounded concurrency.</summary>
    public async Task<PollSummary> PollAllAsync(CancellationToken ct = default)
    {
        var due = store.GetSourcesDueForPoll(DateTimeOffset.UtcNow);
        // The gate belongs to one call, so two overlapping PollAllAsync calls can each run
        // maxConcurrency requests.
        var gate = new SemaphoreSlim(maxConcurrency);
        // The parallel lambdas share these counters, hence the Interlocked updates.
        int polled = 0, notModified = 0, newItems = 0, errors = 0, deferred = 0;

        await Task.WhenAll(due.Select(async source =>
        {
            // If ct is cancelled while waiting, WaitAsync throws before the try, so no slot that
            // was never taken gets released.
            await gate.WaitAsync(ct);
            try
            {
                var (result, inserted) = await PollSourceAsync(source, ct);
                switch (result)
                {
                    case PollOutcome.Updated:
                        Interlocked.Increment(ref polled);
                        Interlocked.Add(ref newItems, inserted);
                        break;
                    case PollOutcome.NotModified:
                        Interlocked.Increment(ref notModified);
                        break;
                    case PollOutcome.Error:
                        Interlocked.Increment(ref errors);
                        break;
                    case PollOutcome.Deferred:
                        Interlocked.Increment(ref deferred);
                        break;
                }
            }
            finally
            {
                gate.Release();
            }
        }));

        // Polled, notModified, errors and deferred together equal the number of due sources;
        // newItems counts posts, not sources.
        return new PollSummary(polled, notModified, newItems, errors, deferred);
    }

    /// <summary>Polls one source at once, ignoring its backoff; returns how many posts were new.</summary>
    public async Task<int> PollSourceNowAsync(Source source, CancellationToken ct = default) =>
        (await PollSourceAsync(source, ct)).NewItems;

    private async Task<(PollOutcome Outcome, int NewItems)> PollSourceAsync(Source source, CancellationToken ct)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, source.FeedUrl);
            // Validators saved by the last success make the request conditional, so an unchanged
            // feed can answer 304 with no body.
            if (source.Etag != null) request.Headers.TryAddWithoutValidation("If-None-Match", source.Etag);
            if (source.LastModified != null) request.Headers.TryAddWithoutValidation("If-Modified-Since", source.LastModified);

            using var perRequest = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The 20-second limit covers the send and the opening of the body stream. When it
            // fires, the OperationCanceledException does not come from ct, so the general catch
            // records it as an error.
            perRequest.CancelAfter(RequestTimeout);
            // ResponseHeadersRead returns once the headers arrive, so the body is streamed through
            // the size cap rather than buffered whole.
            using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, perRequest.Token);
            var now = DateTimeOffset.UtcNow;
            if (response.StatusCode == HttpStatusCode.NotModified)
            {
                store.SaveSourcePollNotModified(source.SourceId, now);
                log?.Add("RSS", source.Title, PollEventKind.Unchanged, "304 not modified");
                return (PollOutcome.NotModified, 0);
            }
            if (response.StatusCode == HttpStatusCode.TooManyRequests)
            {
                // The host's Retry-After (seconds or a date) is the window; without one, an hour.
                var retry = response.Headers.RetryAfter;
                // An absolute Retry-After date wins; otherwise its seconds are added to now. For
                // example, Retry-After: 120 at 10:00 UTC gives 10:02, and with no header the
                // window ends at 11:00.
                var until = retry?.Date ?? now + (retry?.Delta ?? DefaultRetryAfter);
                store.SaveSourceRateLimited(source.SourceId, until, now);
                log?.Add("RSS", source.Title, PollEventKind.RateLimited, $"HTTP 429 — retry after {until.ToLocalTime():HH:mm}");
                return (PollOutcome.Deferred, 0);
            }
            if (!response.IsSuccessStatusCode)
            {
                store.SaveSourcePollError(source.SourceId, $"HTTP {(int)response.StatusCode}", now);
                log?.Add("RSS", source.Title, PollEventKind.Error, $"HTTP {(int)response.StatusCode}");
                return (PollOutcome.Error, 0);
            }

            // A feed larger than 10 MiB throws InvalidDataException while parsing, and the catch
            // below records it as a poll error.
            await using var capped = new SizeCappedStream(await response.Content.ReadAsStreamAsync(perRequest.Token), MaxFeedBytes);
            var posts = RssFeedParser.Parse(capped, source.SourceId, now);
            // Posts are stored before the validators, so a failed store refetches next time.
            var inserted = store.UpsertPosts(posts, now);
            // Last-Modified is kept in RFC 1123 form ("R"), the form If-Modified-Since sends back
            // on the next poll.
            store.SaveSourcePollSuccess(source.SourceId,
                response.Headers.ETag?.ToString(),
                response.Content.Headers.LastModified?.ToString("R"),
                now);
            log?.Add("RSS", source.Title, inserted > 0 ? PollEventKind.New : PollEventKind.Unchanged,
                inserted > 0 ? $"{inserted} new post{(inserted == 1 ? "" : "s")} (of {posts.Count} in feed)" : "feed read, nothing new");
            return (PollOutcome.Updated, inserted);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Caller cancellation is rethrown without a store write, so the source keeps its
            // previous poll state.
            throw;
        }
        catch (Exception ex)
        {
            // Network, parse and store failures all end here and are saved as errors carrying the
            // exception message.
            store.SaveSourcePollError(source.SourceId, ex.Message, DateTimeOffset.UtcNow);
            log?.Add("RSS", source.Title, PollEventKind.Error, ex.Message);
            return (PollOutcome.Error, 0);
        }
    }
}
