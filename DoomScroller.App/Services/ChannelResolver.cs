using System;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using DoomScroller.Platforms.YouTube;

namespace DoomScroller.App.Services;

/// <summary>
/// Resolves a "channel URL" — whatever the user might paste — into a stable
/// <c>(ChannelId, ChannelTitle)</c> pair we can persist in config. Accepted shapes:
///   1. anything containing a <c>UC&lt;22 chars&gt;</c> channel id, e.g.
///      <c>https://www.youtube.com/channel/UC&lt;22 chars&gt;</c>
///   2. <c>https://www.youtube.com/@handle</c> or a bare <c>@handle</c> — resolved
///      via the Data API when configured, else from the handle page's HTML
///   3. <c>https://www.youtube.com/watch?v=&lt;11&gt;</c>,
///      <c>https://youtu.be/&lt;11&gt;</c> and <c>youtube.com/shorts/&lt;11&gt;</c>
///      — oEmbed gives the channel URL, which is then resolved as above.
/// <para>
/// The resolver only performs the HTTP and parsing; the caller decides what to
/// do with the result.
/// </para>
/// </summary>
public sealed partial class ChannelResolver
{
    private readonly HttpClient _http;
    private readonly YouTubeApiService _api;

    public ChannelResolver(HttpClient http, YouTubeApiService api)
    {
        _http = http;
        _api = api;
    }

    /// <summary>
    /// Turn one of the accepted shapes into <c>(ChannelId, ChannelTitle)</c>.
    /// Anything outside this set is rejected with an <see cref="InvalidOperationException"/>
    /// whose Message is the user-facing explanation.
    /// </summary>
    public async Task<(string ChannelId, string ChannelTitle)> ResolveAsync(
        string input,
        CancellationToken ct = default)
    {
        // Surrounding whitespace from a paste is dropped before any pattern is tried.
        input = input.Trim();
        if (input.Length == 0)
        {
            throw new InvalidOperationException(
                "Paste a channel URL, @handle or video URL.");
        }

        // Direct channel id (only the matched id is kept, never the raw input).
        var directId = TryExtractChannelId(input);
        if (directId is not null)
        {
            // The id check runs first because a channel id anywhere in the text, even inside a
            // video URL, is taken as the answer.
            return (directId, await FeedTitleAsync(directId, ct));
        }

        // Video URL fallback — oEmbed returns the channel the video belongs
        // to as `author_url`.
        var videoId = TryExtractVideoId(input);
        if (videoId is not null)
        {
            var oembedAuthorUrl = await OEmbedAuthorUrlAsync(videoId, ct);
            // The author URL replaces the input and is then handled like a pasted handle URL.
            input = oembedAuthorUrl
                ?? throw new InvalidOperationException(
                    "YouTube's oEmbed endpoint didn't reveal the channel.");
        }

        var handle = ExtractHandle(input)
            ?? throw new InvalidOperationException(
                "Couldn't read a channel from that — paste a channel URL, @handle or video URL.");

        // Handle: prefer the Data API when configured, else fall back to
        // fetching the handle page and parsing the rendered canonical link.

        if (_api.IsConfigured)
        {
            // A null result from the API is not final; the HTML fallback below still runs.
            var resolved = await _api.ResolveHandleAsync(handle, ct);
            if (resolved is not null)
            {
                return resolved.Value;
            }
        }

        // HTML fallback. The `https://www.youtube.com/@handle` page carries a
        // canonical `<link rel="canonical"
        // href="https://www.youtube.com/channel/UC...">`, so a single GET is
        // enough to lift the channel id out without an API key.
        var pageHtml = await GetHandlePageAsync(handle, ct);
        var htmlChannelId = ExtractCanonicalChannelId(pageHtml)
            ?? throw new InvalidOperationException(
                $"Couldn't resolve {handle} to a channel id (page gave no canonical link).");

        return (htmlChannelId, await FeedTitleAsync(htmlChannelId, ct));
    }

    /// <summary>
    /// Unanchored, so the first UC-plus-22 run anywhere in the text matches, including one embedded
    /// in a longer string.
    /// </summary>
    [GeneratedRegex(@"UC[0-9A-Za-z_-]{22}")]
    private static partial Regex ChannelIdPattern();

    /// <summary>
    /// The watch form allows v= after other query parameters, e.g. watch?list=x&amp;v=&lt;id&gt;.
    /// </summary>
    [GeneratedRegex(@"(?:youtube\.com/watch\?(?:.*&)?v=|youtu\.be/|youtube\.com/shorts/)([0-9A-Za-z_-]{11})")]
    private static partial Regex VideoIdPattern();

    [GeneratedRegex(@"<link\s+rel=""canonical""\s+href=""https://www\.youtube\.com/channel/(UC[0-9A-Za-z_-]{22})")]
    private static partial Regex CanonicalPattern();

    /// <summary>
    /// Fallback form found in the feed link of the page HTML.
    /// </summary>
    [GeneratedRegex(@"channel_id=(UC[0-9A-Za-z_-]{22})")]
    private static partial Regex FeedLinkPattern();

    /// <summary>UC + 22 alnum/underscore/dash — the channel-id shape YouTube prints.</summary>
    public static string? TryExtractChannelId(string input)
        => ChannelIdPattern().Match(input) is { Success: true } m ? m.Value : null;

    /// <summary>11-char base64ish video id from any of the three watch URL shapes.</summary>
    public static string? TryExtractVideoId(string input)
        => VideoIdPattern().Match(input) is { Success: true } m ? m.Groups[1].Value : null;

    /// <summary>
    /// Pull the part after the first '@' out of a YouTube @handle URL. Stops at
    /// the first URL/query/fragment delimiter so a handle inside a longer
    /// URL still parses out cleanly.
    /// </summary>
    public static string? ExtractHandle(string input)
    {
        var at = input.IndexOf('@');
        if (at < 0)
        {
            return null;
        }

        // Whitespace is trimmed only after the cut, so "@name " keeps no trailing space, but "@ "
        // alone yields null.
        var handle = new string(input[(at + 1)..]
            .TakeWhile(c => c is not ('/' or '?' or '#'))
            .ToArray())
            .Trim();
        // The returned handle always starts with '@', which GetHandlePageAsync relies on to build
        // the page URL.
        return handle.Length == 0 ? null : "@" + handle;
    }

    /// <summary>
    /// Extract the UC… channel id from YouTube's own rendered HTML. Tries
    /// the canonical <c>&lt;link rel="canonical"&gt;</c>, falls back to the
    /// "RSS feed" link. Returns null when neither shape appears.
    /// </summary>
    public static string? ExtractCanonicalChannelId(string html)
    {
        var canonical = CanonicalPattern().Match(html);
        if (canonical is { Success: true } m)
        {
            return m.Groups[1].Value;
        }

        var feedLink = FeedLinkPattern().Match(html);
        return feedLink is { Success: true } f ? f.Groups[1].Value : null;
    }

    /// <summary>
    /// oEmbed lookup for the video; returns the author's channel URL, or null
    /// when the response carries none.
    /// </summary>
    private async Task<string?> OEmbedAuthorUrlAsync(string videoId, CancellationToken ct)
    {
        var watch = "https://www.youtube.com/watch?v=" + videoId;
        // The watch URL is appended without escaping; the video id's character set has no reserved
        // characters besides '-' and '_'.
        var oembedUrl = "https://www.youtube.com/oembed?url=" + watch + "&format=json";
        var json = await _http.GetStringAsync(oembedUrl, ct);
        using var doc = JsonDocument.Parse(json);
        // A present but null author_url also yields null, which the caller turns into an error.
        return doc.RootElement.TryGetProperty("author_url", out var authorUrl)
            ? authorUrl.GetString() : null;
    }

    private async Task<string> GetHandlePageAsync(string handle, CancellationToken ct)
    {
        // Anonymous fetch with a browser-shaped UA and the SOCS=CAI cookie,
        // which pre-accepts YouTube's cookie consent banner.
        var url = "https://www.youtube.com/" + handle;
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        req.Headers.TryAddWithoutValidation("User-Agent", BrowserUa);
        req.Headers.TryAddWithoutValidation("Cookie", "SOCS=CAI");
        using var resp = await _http.SendAsync(req, ct);
        // A non-success status throws HttpRequestException, which reaches the caller unwrapped.
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadAsStringAsync(ct);
    }

    /// <summary>Channel's title from the public Atom feed.</summary>
    private async Task<string> FeedTitleAsync(string channelId, CancellationToken ct)
    {
        var xml = await _http.GetStringAsync(YouTubeUrls.Feed(channelId), ct);
        // Feed elements live in the Atom namespace; looking up "title" without it would find
        // nothing.
        XNamespace ns = "http://www.w3.org/2005/Atom";
        var doc = XDocument.Parse(xml);
        return doc.Root?.Element(ns + "title")?.Value
               ?? throw new InvalidOperationException("Channel feed had no title — is the id right?");
    }

    /// <summary>
    /// Browser-shaped UA so YouTube serves a normal HTML page rather than its
    /// consent wall.
    /// </summary>
    private const string BrowserUa =
        "Mozilla/5.0 (X11; Linux x86_64; rv:127.0) Gecko/20100101 Firefox/127.0";
}
