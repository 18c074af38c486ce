using System.Net;
using System.Text.Json;
using DoomScroller.Core.Models;
using DoomScroller.Core.Services;
using DoomScroller.Core.Storage;

namespace DoomScroller.Platforms.YouTube;

/// <summary>
/// Client for the YouTube Data API v3. Uploads playlists are derivable from the
/// channel ID (replace the second character of "UC" with "U"), so a sweep costs
/// one quota unit per channel. The scraped Atom feed covers live polling; this
/// is the recovery path when scraping is down and the enrichment path that
/// tells Shorts apart from full-length videos.
/// </summary>
public sealed class YouTubeApiService
{
    /// <summary>
    /// Every request appends "&amp;key=" to the path, so each path passed to GetAsync must already
    /// carry a query string.
    /// </summary>
    private const string BaseUrl = "https://www.googleapis.com/youtube/v3";
    private readonly ContentStore _store;
    private readonly HttpClient _http;
    /// <summary>
    /// Read on every call rather than once, so a key set or cleared at runtime takes effect on the
    /// next request.
    /// </summary>
    private readonly Func<string?> _apiKey;
    private readonly PollLog? _log;

    public YouTubeApiService(ContentStore store, HttpClient http, Func<string?> apiKey, PollLog? log = null)
    {
        _store = store;
        _http = http;
        _apiKey = apiKey;
        _log = log;
    }

    public bool IsConfigured => !string.IsNullOrWhiteSpace(_apiKey());

    /// <summary>
    /// Classifies unclassified videos from the last 30 days via videos.list
    /// (one quota unit per 50); view counts refresh too.
    /// </summary>
    public async Task<int> EnrichPendingAsync(int limit = 2000, CancellationToken ct = default)
    {
        // With no key, nothing is fetched and nothing is marked; the pending queue stays as it
        // was.
        if (!IsConfigured) return 0;

        // videos.list returns both a view count and the player shape that
        // tells a Short from a full-length video.
        var pending = _store.GetUnclassifiedVideoIds(DateTimeOffset.UtcNow.AddDays(-30), limit);
        int enriched = 0, shorts = 0;
        // videos.list takes at most 50 ids per call, so 120 pending ids cost three calls (50, 50,
        // 20).
        foreach (var batch in pending.Chunk(50))
        {
            var details = await GetVideoDetailsAsync(batch, ct);
            foreach (var d in details)
            {
                _store.SetVideoEnrichment(d.VideoId, d.Views, d.IsShort);
                enriched++;
                if (d.IsShort) shorts++;
            }
            // Ids the API returned nothing for are gone (deleted, private);
            // mark them as not Shorts so they leave this queue.
            foreach (var id in batch.Except(details.Select(d => d.VideoId)))
                _store.SetIsShort(id, false);
        }
        if (enriched > 0)
            _log?.Add("API", "enrichment", PollEventKind.Info,
                $"classified {enriched} videos — {shorts} Shorts, view counts refreshed");

        return enriched;
    }

    /// <summary>Serial uploads sweep across subscribed channels. Stops on its own when the daily quota runs out.</summary>
    public async Task<(int channels, int videos)> PollChannelsViaApiAsync(
        IReadOnlyList<Channel> channels, CancellationToken ct = default)
    {
        int swept = 0, added = 0;
        foreach (var channel in channels)
        {
            // Cancellation is checked only between channels; a request already in flight is still
            // governed by the token passed into it.
            ct.ThrowIfCancellationRequested();
            try
            {
                var videos = await GetUploadsAsync(channel.ChannelId, ct);
                var n = _store.UpsertVideos(videos, DateTimeOffset.UtcNow);
                added += n;
                // Success is recorded even when no new videos came back, because the fetch itself
                // worked.
                _store.SavePollSuccess(channel.ChannelId, null, null, DateTimeOffset.UtcNow);
                _log?.Add("API", channel.Title, n > 0 ? PollEventKind.Recovered : PollEventKind.Skipped,
                    n > 0 ? $"recovered via API — {n} new" : "recovered via API, nothing new");
                swept++;
            }
            catch (QuotaExceededException)
            {
                _log?.Add("API", "sweep", PollEventKind.Error,
                    $"daily quota exhausted — sweep stopped after {swept} channels, resumes at midnight PT");
                // A quota error ends the whole sweep, since every later call would fail the same
                // way; other errors only skip the one channel.
                break;
            }
            catch (Exception ex)
            {
                _log?.Add("API", channel.Title, PollEventKind.Error, ex.Message);
            }
        }
        // Channels that failed with a non-quota error are not counted in swept.
        return (swept, added);
    }

    /// <summary>
    /// Decide which subscribed channels no longer exist anywhere, via one
    /// channels.list call (1 quota unit) per 50. Channels flag in both
    /// directions, so a termination YouTube later reverses clears itself.
    /// </summary>
    public async Task<(int newlyDead, int revived, int newlyDormant)> AuditChannelsAsync(
        CancellationToken ct = default)
    {
        var channels = _store.GetChannels(activeOnly: true);
        var existing = new HashSet<string>(StringComparer.Ordinal);
        // An empty subscription list makes no calls and leaves existing empty, so no channel is
        // newly flagged.
        foreach (var batch in channels.Select(c => c.ChannelId).Chunk(50))
        {
            var json = await GetAsync($"channels?part=id&maxResults=50&id={string.Join(",", batch)}", ct);
            existing.UnionWith(ParseChannelIds(json));
        }

        // An id missing from every channels.list response is taken as gone; a batch that throws
        // aborts the audit before any flag changes.
        var newlyDead = channels.Where(c => !c.Dead && !existing.Contains(c.ChannelId)).ToList();
        var revived = channels.Where(c => c.Dead && existing.Contains(c.ChannelId)).ToList();
        _store.SetChannelsDead(newlyDead.Select(c => c.ChannelId).ToList(), true);
        _store.SetChannelsDead(revived.Select(c => c.ChannelId).ToList(), false);
        foreach (var c in newlyDead)
            _log?.Add("API", c.Title, PollEventKind.Info, "channel no longer exists — excluded from polling");

        // Idle channels retire alongside the dead: no upload within
        // DormancyAge marks a channel dormant.
        var naturallyDormant = _store.MarkDormantChannels(DateTimeOffset.UtcNow - DormancyAge);
        foreach (var c in naturallyDormant)
            _log?.Add("API", c.Title, PollEventKind.Info,
                "no upload in a year — dormant, excluded from polling (rescan revives)");

        // Computed from the snapshot taken before flags changed: dead before, plus newly dead,
        // minus revived.
        var totalDead = channels.Count(c => c.Dead) + newlyDead.Count - revived.Count;
        _log?.Add("API", "audit", PollEventKind.Info,
            $"channel audit: {channels.Count} checked, {newlyDead.Count} newly dead, {revived.Count} revived, {naturallyDormant.Count} newly dormant, {totalDead} dead total");
        return (newlyDead.Count, revived.Count, naturallyDormant.Count);
    }

    /// <summary>
    /// Check every dormant channel's uploads playlist once: anything newer than
    /// the dormancy cutoff means the channel came back. Costs 1 quota unit per
    /// dormant channel.
    /// </summary>
    public async Task<(int @checked, int woken)> RescanDormantAsync(CancellationToken ct = default)
    {
        var channels = _store.GetChannels(activeOnly: true);
        // Dead channels are skipped here; only the audit can revive them.
        var dormant = channels.Where(c => c.Dormant && !c.Dead).ToList();
        var cutoff = DateTimeOffset.UtcNow - DormancyAge;
        int checkedN = 0, woken = 0;
        foreach (var channel in dormant)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                var videos = await GetUploadsAsync(channel.ChannelId, ct);
                // Uploads are stored even when none is recent enough to wake the channel.
                _store.UpsertVideos(videos, DateTimeOffset.UtcNow);
                checkedN++;
                // Only an upload within the last DormancyAge wakes the channel; older ones found
                // in the playlist leave it dormant.
                if (videos.Any(u => u.PublishedAt >= cutoff))
                {
                    _store.SetChannelsDormant([channel.ChannelId], false);
                    woken++;
                    _log?.Add("API", channel.Title, PollEventKind.Recovered,
                        "woke up — fresh upload found, polling resumes");
                }
            }
            catch (QuotaExceededException)
            {
                _log?.Add("API", "rescan", PollEventKind.Error,
                    $"daily quota exhausted — rescan stopped after {checkedN} channels");
                break;
            }
            catch (Exception ex)
            {
                _log?.Add("API", channel.Title, PollEventKind.Error, ex.Message);
            }
        }

        _log?.Add("API", "rescan", PollEventKind.Info,
            $"dormant rescan: {checkedN} checked, {woken} woke up, {dormant.Count - woken} still sleeping");
        return (checkedN, woken);
    }

    /// <summary>Resolve @handle to (channelId, title) via channels.list — 1 quota unit. Returns null if no such handle.</summary>
    public async Task<(string channelId, string title)?> ResolveHandleAsync(string handle, CancellationToken ct = default)
    {
        // The handle is escaped because it goes straight into the query string.
        var json = await GetAsync($"channels?part=id,snippet&forHandle={Uri.EscapeDataString(handle)}", ct);
        using var doc = JsonDocument.Parse(json);
        // No items, or no items array at all, means the handle does not resolve.
        if (!doc.RootElement.TryGetProperty("items", out var items) || items.GetArrayLength() == 0)
            return null;
        var item = items[0];
        return (item.GetProperty("id").GetString()!, item.GetProperty("snippet").GetProperty("title").GetString() ?? "");
    }

    /// <summary>videos.list for up to 50 ids — contentDetails + statistics + player, all in one quota unit.</summary>
    public async Task<IReadOnlyList<ApiVideoDetails>> GetVideoDetailsAsync(
        IEnumerable<string> videoIds, CancellationToken ct = default)
    {
        var ids = string.Join(",", videoIds);
        // maxHeight makes the player report embed dimensions, which ParseVideoDetails reads to
        // decide isShort.
        var json = await GetAsync($"videos?part=contentDetails,statistics,player&maxHeight=720&id={ids}", ct);
        return ParseVideoDetails(json);
    }

    /// <summary>Extracts the channel ids from a channels.list response.</summary>
    public static IReadOnlyList<string> ParseChannelIds(string json)
    {
        using var doc = JsonDocument.Parse(json);
        // channels.list omits items when none of the requested ids exist, which reads as an empty
        // list here.
        if (!doc.RootElement.TryGetProperty("items", out var items)) return [];
        return items.EnumerateArray()
            .Select(i => i.GetProperty("id").GetString())
            .Where(id => id is not null)
            .Select(id => id!)
            .ToList();
    }

    public static IReadOnlyList<ApiVideoDetails> ParseVideoDetails(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var list = new List<ApiVideoDetails>();
        // Unlike ParseChannelIds, a response without items throws here rather than yielding an
        // empty list.
        foreach (var item in doc.RootElement.GetProperty("items").EnumerateArray())
        {
            var id = item.GetProperty("id").GetString()!;
            int duration = 0;
            if (item.TryGetProperty("contentDetails", out var cd)
                && cd.TryGetProperty("duration", out var d)
                && d.GetString() is { } iso)
            {
                // An unparseable ISO 8601 duration leaves duration at 0 instead of failing the
                // whole batch; e.g. "PT1M5S" gives 65.
                try { duration = (int)System.Xml.XmlConvert.ToTimeSpan(iso).TotalSeconds; } catch (FormatException) { }
            }
            long? views = null;
            if (item.TryGetProperty("statistics", out var stats)
                && stats.TryGetProperty("viewCount", out var v)
                && long.TryParse(v.GetString(), out var vn))
                views = vn;
            // The shape signal: a full-length video's embed frame is wider
            // than tall; a Short's is taller than wide.
            bool isShort = false;
            if (item.TryGetProperty("player", out var p)
                && p.TryGetProperty("embedWidth", out var pw) && p.TryGetProperty("embedHeight", out var ph)
                && long.TryParse(pw.GetString(), out var w) && long.TryParse(ph.GetString(), out var h))
                isShort = h > w;
            list.Add(new ApiVideoDetails(id, duration, views, isShort));
        }
        return list;
    }

    /// <summary>
    /// Dormancy cutoff — a channel with no upload inside this window is
    /// excluded from polling.
    /// </summary>
    public static readonly TimeSpan DormancyAge = TimeSpan.FromDays(365);

    public async Task<IReadOnlyList<VideoUpsert>> GetUploadsAsync(string channelId, CancellationToken ct = default)
    {
        // Uploads playlist convention: UC... -> UU...
        var playlistId = "UU" + channelId[2..];
        // Only the 15 newest uploads are fetched, so a channel that uploaded more than that since
        // its last poll loses the older ones.
        var json = await GetAsync($"playlistItems?part=snippet,contentDetails&maxResults=15&playlistId={playlistId}", ct);
        return ParseUploads(json, channelId);
    }

    public static IReadOnlyList<VideoUpsert> ParseUploads(string json, string channelId)
    {
        using var doc = JsonDocument.Parse(json);
        var list = new List<VideoUpsert>();
        foreach (var item in doc.RootElement.GetProperty("items").EnumerateArray())
        {
            var cd = item.GetProperty("contentDetails");
            var videoId = cd.GetProperty("videoId").GetString();
            var snippet = item.GetProperty("snippet");
            var title = snippet.GetProperty("title").GetString();
            // Items without a video id or title are dropped rather than failing the page.
            if (videoId is null || title is null) continue;

            // videoPublishedAt is the real upload time; snippet.publishedAt is when the video was added to the playlist.
            var publishedRaw = cd.TryGetProperty("videoPublishedAt", out var vp)
                ? vp.GetString()
                : snippet.GetProperty("publishedAt").GetString();
            // Entries with a missing or unparseable date are dropped, since a publish time is
            // needed to store them.
            if (!DateTimeOffset.TryParse(publishedRaw, out var publishedAt)) continue;

            string? description = snippet.TryGetProperty("description", out var desc) ? desc.GetString() : null;
            // Descriptions are capped at 500 characters before storage.
            if (description?.Length > AtomFeedParser.MaxDescriptionLength) description = description[..AtomFeedParser.MaxDescriptionLength];

            list.Add(new VideoUpsert(videoId, channelId, title, publishedAt, description, null));
        }
        return list;
    }

    private async Task<string> GetAsync(string pathAndQuery, CancellationToken ct)
    {
        // The key is checked again per request because it can be cleared after IsConfigured
        // passed.
        var key = _apiKey() ?? throw new InvalidOperationException("No YouTube API key configured.");
        using var response = await _http.GetAsync($"{BaseUrl}/{pathAndQuery}&key={Uri.EscapeDataString(key)}", ct);
        var body = await response.Content.ReadAsStringAsync(ct);

        // Quota exhaustion is told apart from other 403s by the error body, so callers can stop a
        // loop instead of retrying every channel.
        if (response.StatusCode == HttpStatusCode.Forbidden && body.Contains("quotaExceeded"))
            throw new QuotaExceededException();
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"YouTube API HTTP {(int)response.StatusCode}: {Truncate(body)}");

        return body;
    }

    /// <summary>
    /// Keeps error messages short for the poll log; 200 characters of a long error body is enough
    /// to identify it.
    /// </summary>
    internal static string Truncate(string s) => s.Length <= 200 ? s : s[..200];
}
