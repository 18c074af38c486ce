/*
 * Turns a YouTube channel Atom feed into video records plus the feed's channel title, reading
 * elements from the Atom, YouTube and Media RSS namespaces. Parse returns only the entries, while
 * ParseFeed also returns the title.
 */
using System.Xml.Linq;
using DoomScroller.Core.Models;

namespace DoomScroller.Platforms.YouTube;

/// <summary>
/// Parses YouTube channel Atom feeds: https://www.youtube.com/feeds/videos.xml?channel_id=...
/// </summary>
public static class AtomFeedParser
{
    /// <summary>
    /// Every element lookup needs these namespace-qualified names, because a bare local name would
    /// match nothing in the feed.
    /// </summary>
    private static readonly XNamespace Atom = "http://www.w3.org/2005/Atom";
    private static readonly XNamespace Yt = "http://www.youtube.com/xml/schemas/2015";
    private static readonly XNamespace Media = "http://search.yahoo.com/mrss/";
    /// <summary>
    /// A longer description is cut to its first 500 characters, so an 800-character text keeps 500.
    /// </summary>
    internal const int MaxDescriptionLength = 500;

    public static IReadOnlyList<VideoUpsert> Parse(Stream xml) => ParseFeed(xml).Entries;

    public static ParsedFeed ParseFeed(Stream xml)
    {
        var doc = XDocument.Load(xml);
        var channelTitle = doc.Root?.Element(Atom + "title")?.Value;
        var entries = new List<VideoUpsert>();
        foreach (var entry in doc.Root?.Elements(Atom + "entry") ?? Enumerable.Empty<XElement>())
        {
            var videoId = entry.Element(Yt + "videoId")?.Value;
            var channelId = entry.Element(Yt + "channelId")?.Value;
            var title = entry.Element(Atom + "title")?.Value;
            var published = entry.Element(Atom + "published")?.Value;
            // An entry missing any of these four values, or whose published date fails to parse,
            // is dropped rather than stored half filled.
            if (videoId == null || channelId == null || title == null || published == null)
                continue;
            if (!DateTimeOffset.TryParse(published, out var publishedAt))
                continue;

            var media = entry.Element(Media + "group");
            var description = media?.Element(Media + "description")?.Value;
            if (description?.Length > MaxDescriptionLength)
                description = description[..MaxDescriptionLength];

            // Views stay null when the statistics element or its views attribute is absent or
            // isn't a whole number.
            long? views = null;
            var stats = media?.Element(Media + "community")?.Element(Media + "statistics")?.Attribute("views")?.Value;
            if (stats != null && long.TryParse(stats, out var parsedViews))
                views = parsedViews;

            entries.Add(new VideoUpsert(videoId, channelId, title, publishedAt, description, views));
        }

        return new ParsedFeed(channelTitle, entries);
    }
}
