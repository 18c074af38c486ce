/*
 * Turns a feed stream into PostUpsert rows, one per item or entry that has a usable link. Parse
 * loads the XML and picks an RSS 2.0, Atom or RDF walker from the root element's local name. Each
 * walker reads its own dialect's fields and then calls the same helpers: TryDate for timestamps,
 * Summarize for plain text, MediaImage and FirstImgSrc for an image, TitleOrDerived for a title
 * and ItemId for the key. The class is static and stateless; only the namespaces and regexes are
 * shared.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using DoomScroller.Core.Models;

namespace DoomScroller.Platforms.Rss;

/// <summary>
/// Parses the common feed dialects — RSS 2.0, Atom, and RDF/RSS 1.0 — into <see cref="PostUpsert"/> rows:
/// title, link, summary, first image, PubDate, author (dc:creator when present), and comment-thread URL
/// (RSS <c>comments</c>). Namespace-aware, so prefixed fields (Atom, media:, DC) resolve by namespace rather than
/// the feed's prefix spelling. Timestamps fall back to the fetch time.
/// </summary>
public static partial class RssFeedParser
{
    /// <summary>
    /// Caps Summarize output. For example, 700 characters of text become their first 500, with no
    /// ellipsis added.
    /// </summary>
    private const int MaxSummaryLength = 500;

    private static readonly XNamespace Atom = "http://www.w3.org/2005/Atom";
    private static readonly XNamespace Media = "http://search.yahoo.com/mrss/";
    private static readonly XNamespace Dc = "http://purl.org/dc/elements/1.1/";
    private static readonly XNamespace Rss1 = "http://purl.org/rss/1.0/";

    /// <summary>Parses feed XML into posts; an unrecognised root yields an empty list.</summary>
    public static IReadOnlyList<PostUpsert> Parse(Stream xml, string sourceId, DateTimeOffset now)
    {
        XDocument document;
        try
        {
            document = XDocument.Load(xml);
        }
        catch (XmlException ex)
        {
            // Malformed XML is rethrown as FormatException with the XmlException kept as the inner
            // exception, so callers catch a single type.
            throw new FormatException($"feed is not valid XML ({ex.Message})", ex);
        }

        var root = document.Root;
        if (root is null)
        {
            return Array.Empty<PostUpsert>();
        }

        // Only the local name is matched, so an rdf:RDF root is chosen whatever its prefix or
        // namespace. Any other root gives an empty list.
        return root.Name.LocalName switch
        {
            "rss" => ParseRss(root, sourceId, now),
            "feed" => ParseAtom(root, sourceId, now),
            "RDF" => ParseRdf(root, sourceId, now),
            _ => new List<PostUpsert>(),
        };
    }

    private static List<PostUpsert> ParseRdf(XElement root, string sourceId, DateTimeOffset now)
    {
        var items = new List<PostUpsert>();
        // RDF items sit directly under the root, not inside channel, and are matched only in the
        // RSS 1.0 namespace.
        foreach (var item in root.Elements(Rss1 + "item"))
        {
            var link = item.Element(Rss1 + "link")?.Value.Trim();
            if (string.IsNullOrEmpty(link))
            {
                continue;
            }

            var title = item.Element(Rss1 + "title")?.Value.Trim();
            var descriptionHtml = item.Element(Rss1 + "description")?.Value;
            var summary = Summarize(descriptionHtml);
            var imageUrl = MediaImage(item) ?? FirstImgSrc(descriptionHtml);
            var date = item.Element(Dc + "date")?.Value;
            var creator = item.Element(Dc + "creator")?.Value.Trim();
            // RDF items have no guid here, so the link is the identity and the comments URL is
            // always null.
            items.Add(new PostUpsert(ItemId(sourceId, link), sourceId, TitleOrDerived(title, summary), link, null,
                TryDate(date) ?? now, summary, imageUrl, creator));
        }

        return items;
    }

    private static List<PostUpsert> ParseRss(XElement root, string sourceId, DateTimeOffset now)
    {
        var items = new List<PostUpsert>();
        var channel = root.Element("channel");
        // A feed with no channel element yields no items instead of throwing.
        foreach (var item in channel?.Elements("item") ?? Array.Empty<XElement>())
        {
            var link = item.Element("link")?.Value.Trim();
            if (string.IsNullOrEmpty(link))
            {
                // fall back to <enclosure url> or a guid that looks like a URL
                link = item.Elements("enclosure").FirstOrDefault()?.Attribute("url")?.Value.Trim();
            }

            if (string.IsNullOrEmpty(link))
            {
                var guidValue = item.Element("guid")?.Value.Trim();
                // The case-insensitive "http" prefix test also accepts https guids; other guids
                // never become the link.
                if (guidValue is not null && guidValue.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                {
                    link = guidValue;
                }
            }

            if (string.IsNullOrEmpty(link))
            {
                continue;
            }

            var title = item.Element("title")?.Value.Trim();
            var guid = item.Element("guid")?.Value.Trim();
            var published = TryDate(item.Element("pubDate")?.Value) ?? now;
            var descriptionHtml = item.Element("description")?.Value;
            // Only enclosures whose type starts with image/ count here. The link fallback above
            // takes the first enclosure of any type.
            var enclosureImage = item.Elements("enclosure")
                .FirstOrDefault(e => e.Attribute("type")?.Value.StartsWith("image/") == true)?.Attribute("url")?.Value;
            // Images are tried in this order: image enclosure, then media namespace element, then
            // the first img tag in the description.
            var imageUrl = enclosureImage ?? MediaImage(item) ?? FirstImgSrc(descriptionHtml);
            var summary = Summarize(descriptionHtml);
            var commentsUrl = item.Element("comments")?.Value.Trim();
            // dc:creator is read only when there is no author element at all.
            var author = item.Element("author")?.Value.Trim() ?? item.Element(Dc + "creator")?.Value.Trim();
            // The id uses the guid when present and not empty, so a post keeps its identity if its
            // link changes; without one the link serves as the id.
            items.Add(new PostUpsert(ItemId(sourceId, string.IsNullOrEmpty(guid) ? link : guid), sourceId, TitleOrDerived(title, summary),
                link, commentsUrl, published, summary, imageUrl, author));
        }

        return items;
    }

    private static List<PostUpsert> ParseAtom(XElement root, string sourceId, DateTimeOffset now)
    {
        var items = new List<PostUpsert>();
        foreach (var entry in root.Elements(Atom + "entry"))
        {
            var linkElements = entry.Elements(Atom + "link").ToList();
            // Prefers a link with no rel or rel="alternate". Otherwise the first link of any rel
            // is used, so an entry with only rel="self" links to that.
            var link = (linkElements.FirstOrDefault(l => l.Attribute("rel")?.Value is null or "alternate")
                        ?? linkElements.FirstOrDefault())?.Attribute("href")?.Value.Trim();
            if (string.IsNullOrEmpty(link))
            {
                continue;
            }

            var title = entry.Element(Atom + "title")?.Value.Trim();
            var guid = entry.Element(Atom + "id")?.Value.Trim();
            // The date comes from published, then updated, then the fetch time.
            var published = TryDate(entry.Element(Atom + "published")?.Value)
                            ?? TryDate(entry.Element(Atom + "updated")?.Value) ?? now;
            // Content is used only when the entry has no summary element.
            var contentHtml = entry.Element(Atom + "summary")?.Value ?? entry.Element(Atom + "content")?.Value;
            var summary = Summarize(contentHtml);
            var imageUrl = MediaImage(entry) ?? FirstImgSrc(contentHtml);
            var author = entry.Element(Atom + "author")?.Element(Atom + "name")?.Value.Trim();
            items.Add(new PostUpsert(ItemId(sourceId, string.IsNullOrEmpty(guid) ? link : guid), sourceId, TitleOrDerived(title, summary),
                link, null, published, summary, imageUrl, author));
        }

        return items;
    }

    private static string ItemId(string sourceId, string guid) => $"{sourceId}:{guid}";

    private static string TitleOrDerived(string? title, string? summary)
    {
        if (!string.IsNullOrWhiteSpace(title))
        {
            return title;
        }

        if (string.IsNullOrWhiteSpace(summary))
        {
            return "(untitled)";
        }

        // A feed entry with no title gets one derived from its content.
        if (summary.Length <= 90)
        {
            return summary;
        }

        // LastIndexOf searches backward from index 90. For a 120-character summary whose last
        // space in range is at 75, the title is the first 75 characters plus an ellipsis. If that
        // space is at 40 or earlier, or there is none (-1), the cut is made at 90 characters.
        var breakAt = summary.LastIndexOf(' ', 90);
        return summary[..(breakAt > 40 ? breakAt : 90)] + "…";
    }

    /// <summary>
    /// Null or unparseable input gives null, so the caller's fallback applies.
    /// </summary>
    private static DateTimeOffset? TryDate(string? value) =>
        DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, out var parsed) ? parsed : null;

    /// <summary>
    /// Descendants also finds elements nested inside groups. Image-typed media:content comes before
    /// any media:thumbnail. If the first match has no url attribute, the result is null even when a
    /// later match has one.
    /// </summary>
    private static string? MediaImage(XElement element) => element
        .Descendants(Media + "content")
        .Where(c => c.Attribute("medium")?.Value == "image" || c.Attribute("type")?.Value.StartsWith("image/") == true)
        .Concat(element.Descendants(Media + "thumbnail"))
        .FirstOrDefault()?.Attribute("url")?.Value;

    private static string? FirstImgSrc(string? html) =>
        html is null ? null : ImgSrcRegex().Match(html).Groups[1].Value is { Length: > 0 } src ? src : null;

    private static string? Summarize(string? html)
    {
        if (string.IsNullOrWhiteSpace(html))
        {
            return null;
        }

        // Tags become spaces so words on either side of a tag don't merge. Decoding comes after
        // stripping, so encoded markup stays as literal text.
        var text = TagRegex().Replace(html, " ");
        text = System.Net.WebUtility.HtmlDecode(text);
        text = WhitespaceRegex().Replace(text, " ").Trim();
        // Markup with no text, such as a lone img tag, gives null rather than an empty summary.
        if (text.Length == 0)
        {
            return null;
        }

        return text.Length <= MaxSummaryLength ? text : text[..MaxSummaryLength];
    }

    /// <summary>
    /// Captures the first src value in single or double quotes; unquoted src values are not
    /// matched.
    /// </summary>
    [GeneratedRegex("<img[^>]+src\\s*=\\s*[\"']([^\"']+)[\"']", RegexOptions.IgnoreCase)]
    private static partial Regex ImgSrcRegex();

    /// <summary>
    /// Matches any angle-bracketed run as a tag; it takes no account of quotes or comments.
    /// </summary>
    [GeneratedRegex("<[^>]+>")]
    private static partial Regex TagRegex();

    /// <summary>
    /// Runs of any whitespace, newlines included, collapse to one space.
    /// </summary>
    [GeneratedRegex(@"\s+")]
    private static partial Regex WhitespaceRegex();
}
