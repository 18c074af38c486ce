using System.Net;
using DoomScroller.Core.Storage;

namespace DoomScroller.Platforms.YouTube;

/// <summary>
/// Classifies whether a video is a Short by HEAD-requesting /shorts/{id} on a
/// no-redirect client and reading the real status code:
///   200 => Short, 3xx => regular video, anything else => leave unclassified.
/// Never follows redirects — an auto-redirecting client would misread every
/// regular video as a Short. Work is bounded per run.
/// </summary>
public sealed class ShortsClassifier
{
    private static readonly TimeSpan RateLimit = TimeSpan.FromSeconds(1);

    private readonly ContentStore store;
    private readonly HttpClient http;

    public ShortsClassifier(ContentStore store, HttpClient noRedirectHttp)
    {
        this.store = store;
        this.http = noRedirectHttp;
    }

    /// <summary>Classifies up to <paramref name="limit"/> unclassified videos published in the last
    /// <paramref name="maxAgeDays"/> days, ~1 req/s, sequential.</summary>
    public async Task<int> ClassifyPendingAsync(int maxAgeDays = 7, int limit = 100, CancellationToken ct = default)
    {
        // Only videos newer than maxAgeDays and at most limit of them are fetched, bounding each
        // run.
        var ids = store.GetUnclassifiedVideoIds(DateTimeOffset.UtcNow.AddDays(-maxAgeDays), limit);
        var classified = 0;
        foreach (var id in ids)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Head, YouTubeUrls.Shorts(id));
                // Must use a client that does not follow redirects, otherwise the 3xx check never
                // sees a redirect status.
                using var response = await http.SendAsync(request, ct);
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    store.SetIsShort(id, true);
                    classified++;
                }
                else if ((int)response.StatusCode is >= 300 and < 400)
                {
                    store.SetIsShort(id, false);
                    classified++;
                }
                // Any other status: leave unclassified.
            }
            catch (Exception) when (!ct.IsCancellationRequested) { /* per-video isolation */ }
            // Runs after every video, including failures, keeping the pace near one request per
            // second; 100 videos take at least 100 seconds.
            await Task.Delay(RateLimit, ct);
        }
        return classified;
    }
}
