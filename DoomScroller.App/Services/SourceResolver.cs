/*
 * ResolveAsync turns the pasted text into an http or https URI, fetches it once, and first tries
 * to read the body as a feed. Only when that fails does it scan the HTML with the three generated
 * regexes for an alternate link of a feed type, and then fetch that link. GetAsync returns the URI
 * reached after redirects. That URI is the base for a relative href and is also the address stored
 * in the result. ReadFeed returns null instead of throwing on text it can't parse, so the caller
 * picks which message to show.
 */
using System.Net;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace DoomScroller.App.Services;

/// <summary>
/// Turns a pasted feed or site URL into a <see cref="ResolvedSource"/>: a feed is read directly; an
/// HTML page is searched for the <c>&lt;link rel="alternate"&gt;</c> that names its feed. Failures
/// throw <see cref="InvalidOperationException"/> with a user-facing message.
/// </summary>
public sealed partial class SourceResolver
{
    private readonly HttpClient _http;

    public SourceResolver(HttpClient http) => _http = http;

    public async Task<ResolvedSource> ResolveAsync(string input, CancellationToken ct = default)
    {
        input = input.Trim();
        if (input.Length == 0) throw new InvalidOperationException("Paste a feed or site URL.");
        if (!Uri.TryCreate(input.Contains("://") ? input : "https://" + input, UriKind.Absolute, out var uri)
            || uri.Scheme is not ("http" or "https"))
            throw new InvalidOperationException("That doesn't look like a web address.");

        var (page, body) = await GetAsync(uri, ct);
        if (ReadFeed(body, page) is { } direct) return direct;

        // The first alternate link whose type is RSS, Atom or RDF and which has a quoted href
        // wins; tags lacking either are skipped rather than reported.
        var href = AlternateLinks().Matches(body).Select(m => m.Value)
            .Where(tag => FeedType().IsMatch(tag))
            .Select(tag => Href().Match(tag)).FirstOrDefault(m => m.Success)?.Groups[1].Value
            ?? throw new InvalidOperationException("No feed found there — paste the feed's own URL.");
        var (feedUri, feedBody) = await GetAsync(new Uri(page, WebUtility.HtmlDecode(href)), ct);
        return ReadFeed(feedBody, feedUri, page)
               ?? throw new InvalidOperationException("The page names a feed, but it couldn't be read.");
    }

    private async Task<(Uri Final, string Body)> GetAsync(Uri uri, CancellationToken ct)
    {
        using var response = await _http.GetAsync(uri, ct);
        response.EnsureSuccessStatusCode();
        // After redirects the handler followed, RequestMessage.RequestUri holds the address the
        // body actually came from, so relative links resolve against that address.
        return (response.RequestMessage?.RequestUri ?? uri, await response.Content.ReadAsStringAsync(ct));
    }

    /// <summary>Title and homepage from an RSS, Atom or RDF document; null when the text is no feed.</summary>
    private static ResolvedSource? ReadFeed(string body, Uri feedUri, Uri? page = null)
    {
        XElement root;
        try { root = XDocument.Parse(body).Root!; }
        catch { return null; }
        var channel = root.Name.LocalName switch
        {
            "rss" => root.Element("channel"),
            "RDF" => root.Elements().FirstOrDefault(e => e.Name.LocalName == "channel"),
            "feed" => root,
            _ => null,
        };
        if (channel is null) return null;
        var title = channel.Elements().FirstOrDefault(e => e.Name.LocalName == "title")?.Value.Trim();
        // An Atom link with an href counts only when rel is absent or alternate, so rel="self" is
        // skipped; an RSS link has no href and its text is used.
        var link = channel.Elements().Where(e => e.Name.LocalName == "link")
            .Select(e => (string?)e.Attribute("href") is { } h ? ((string?)e.Attribute("rel") is null or "alternate" ? h : null) : e.Value.Trim())
            .FirstOrDefault(l => !string.IsNullOrEmpty(l));
        // The homepage prefers the page the feed was found on, then the feed's own link, then the
        // feed's scheme and host.
        var home = page?.ToString() ?? link ?? feedUri.GetLeftPart(UriPartial.Authority);
        return new ResolvedSource(string.IsNullOrWhiteSpace(title) ? feedUri.Host : title, feedUri.ToString(), home);
    }

    [GeneratedRegex(@"<link\b[^>]*\brel\s*=\s*[""']?alternate[^>]*>", RegexOptions.IgnoreCase)]
    private static partial Regex AlternateLinks();

    [GeneratedRegex(@"\btype\s*=\s*[""']application/(rss|atom|rdf)\+xml", RegexOptions.IgnoreCase)]
    private static partial Regex FeedType();

    [GeneratedRegex(@"\bhref\s*=\s*[""']([^""']+)", RegexOptions.IgnoreCase)]
    private static partial Regex Href();
}
