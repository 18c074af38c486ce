// Stand-in for YouTube (not the real service): answers the requests DoomScroller makes of YouTube's
// feed, page, oEmbed, Shorts, thumbnail and Data API v3 addresses, each computed from the request
// and the tester's data.json. Used by Program.cs (the HTTPS proxy) and by tests as a message handler.
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace YouTubeStandIn;

public sealed record Reply(int Status, string ContentType, byte[] Body, IReadOnlyDictionary<string, string> Headers)
{
    public static Reply Text(int status, string contentType, string body, params (string, string)[] headers) =>
        new(status, contentType, Encoding.UTF8.GetBytes(body), headers.ToDictionary(h => h.Item1, h => h.Item2));
}

public sealed class StandInVideo
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public DateTimeOffset Published { get; set; }
    public string Description { get; set; } = "";
    public long Views { get; set; }
    public int Seconds { get; set; }
    /// <summary>"vertical" (a Short's frame) or "landscape".</summary>
    public string Shape { get; set; } = "landscape";
    public bool Vertical => Shape.Equals("vertical", StringComparison.OrdinalIgnoreCase);
}

public sealed class StandInChannel
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string Handle { get; set; } = "";
    public List<StandInVideo> Videos { get; set; } = [];
}

public sealed class StandInData
{
    /// <summary>When true every Data API call answers 403 quotaExceeded.</summary>
    public bool QuotaExceeded { get; set; }
    public List<StandInChannel> Channels { get; set; } = [];

    public static StandInData Load(string path) =>
        JsonSerializer.Deserialize<StandInData>(File.ReadAllText(path), new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new();

    public StandInChannel? Channel(string id) => Channels.FirstOrDefault(c => c.Id == id);

    public (StandInChannel Channel, StandInVideo Video)? Video(string id) =>
        Channels.SelectMany(c => c.Videos.Select(v => (c, v))).FirstOrDefault(x => x.v.Id == id) is { c: not null } hit ? hit : null;
}

public static class Responder
{
    public static readonly string[] Hosts = ["www.youtube.com", "youtube.com", "m.youtube.com", "youtu.be", "i.ytimg.com", "www.googleapis.com"];

    private static readonly XNamespace Atom = "http://www.w3.org/2005/Atom";
    private static readonly XNamespace Yt = "http://www.youtube.com/xml/schemas/2015";
    private static readonly XNamespace Media = "http://search.yahoo.com/mrss/";

    public static Reply Answer(StandInData data, string method, Uri url, Func<string, string?> header)
    {
        var query = Query(url);
        var path = url.AbsolutePath;
        if (url.Host == "www.googleapis.com" && path.StartsWith("/youtube/v3/"))
            return Api(data, path["/youtube/v3/".Length..], query);
        // Every known video id gets the same blank PNG whatever file name follows it, where
        // YouTube serves a JPEG frame of that video.
        if (url.Host == "i.ytimg.com")
            return path.Split('/') is [_, "vi", var id, ..] && data.Video(id) is not null ? new Reply(200, "image/png", BlankPng, new Dictionary<string, string>()) : NotFound();
        if (url.Host == "youtu.be")
            return Reply.Text(301, "text/plain", "", ("Location", "https://www.youtube.com/watch?v=" + path.Trim('/')));

        if (path == "/feeds/videos.xml")
            return Feed(data, query.GetValueOrDefault("channel_id", ""), header("If-None-Match"));
        if (path == "/oembed")
            return OEmbed(data, query.GetValueOrDefault("url", ""));
        if (path.StartsWith("/shorts/"))
            return data.Video(path["/shorts/".Length..]) is not { } shorts ? NotFound()
                : shorts.Video.Vertical ? Reply.Text(200, "text/html", method == "HEAD" ? "" : Page(shorts.Video.Title, null))
                : Reply.Text(303, "text/html", "", ("Location", "https://www.youtube.com/watch?v=" + shorts.Video.Id));
        // The page's canonical link names the channel, whereas YouTube's own watch pages give the
        // video's watch URL as canonical.
        if (path == "/watch")
            return data.Video(query.GetValueOrDefault("v", "")) is { } watch ? Reply.Text(200, "text/html", Page(watch.Video.Title, watch.Channel.Id)) : NotFound();
        var channel = path.StartsWith("/@") ? data.Channels.FirstOrDefault(c => SameHandle(c.Handle, Uri.UnescapeDataString(path[1..])))
            : path.StartsWith("/channel/") ? data.Channel(path["/channel/".Length..].Trim('/')) : null;
        return channel is null ? NotFound() : Reply.Text(200, "text/html", Page(channel.Title, channel.Id));
    }

    private static Reply Feed(StandInData data, string channelId, string? ifNoneMatch)
    {
        if (data.Channel(channelId) is not { } channel) return NotFound();
        var feed = new XElement(Atom + "feed",
            new XAttribute(XNamespace.Xmlns + "yt", Yt), new XAttribute(XNamespace.Xmlns + "media", Media),
            new XElement(Atom + "title", channel.Title),
            Newest(channel).Take(15).Select(v => new XElement(Atom + "entry",
                new XElement(Yt + "videoId", v.Id), new XElement(Yt + "channelId", channel.Id),
                new XElement(Atom + "title", v.Title), new XElement(Atom + "published", v.Published.ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture)),
                new XElement(Media + "group", new XElement(Media + "description", v.Description),
                    new XElement(Media + "community", new XElement(Media + "statistics", new XAttribute("views", v.Views)))))));
        var body = new XDocument(feed).ToString();
        var etag = "\"" + Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(body)))[..16] + "\"";
        return ifNoneMatch == etag
            ? Reply.Text(304, "application/atom+xml", "", ("ETag", etag))
            : Reply.Text(200, "application/atom+xml; charset=UTF-8", body, ("ETag", etag));
    }

    private static Reply OEmbed(StandInData data, string watchUrl)
    {
        // Only watch?v= URLs are understood here; YouTube's oEmbed also accepts youtu.be links.
        var id = Uri.TryCreate(watchUrl, UriKind.Absolute, out var u) ? Query(u).GetValueOrDefault("v", "") : "";
        if (data.Video(id) is not { } hit) return NotFound();
        // Only title and author fields are returned, without the type, html, size and thumbnail
        // fields YouTube includes.
        var json = new JsonObject { ["title"] = hit.Video.Title, ["author_name"] = hit.Channel.Title, ["author_url"] = "https://www.youtube.com/" + hit.Channel.Handle };
        return Reply.Text(200, "application/json", json.ToJsonString());
    }

    private static Reply Api(StandInData data, string resource, Dictionary<string, string> q)
    {
        // Any non-empty key is accepted, whereas YouTube answers with this 400 for keys it does
        // not recognise.
        if (string.IsNullOrEmpty(q.GetValueOrDefault("key")))
            return Reply.Text(400, "application/json", """{"error":{"code":400,"message":"API key not valid. Please pass a valid API key.","errors":[{"reason":"badRequest"}]}}""");
        if (data.QuotaExceeded)
            return Reply.Text(403, "application/json", """{"error":{"code":403,"message":"The request cannot be completed because you have exceeded your quota.","errors":[{"reason":"quotaExceeded"}]}}""");
        var ids = q.GetValueOrDefault("id", "").Split(',', StringSplitOptions.RemoveEmptyEntries);
        var items = new JsonArray();
        // The part and pageToken parameters are ignored: each resource always returns the same
        // fields and never a nextPageToken.
        switch (resource)
        {
            case "channels":
                var handle = q.GetValueOrDefault("forHandle");
                foreach (var c in data.Channels.Where(c => handle is null ? ids.Contains(c.Id) : SameHandle(c.Handle, handle)))
                    items.Add(new JsonObject { ["id"] = c.Id, ["snippet"] = new JsonObject { ["title"] = c.Title, ["customUrl"] = c.Handle } });
                break;
            case "playlistItems":
                var playlist = q.GetValueOrDefault("playlistId", "");
                // Any playlist id maps to the channel "UC" plus its third character onward, so the
                // first two characters are never checked.
                if (playlist.Length < 3 || data.Channel("UC" + playlist[2..]) is not { } owner)
                    return Reply.Text(404, "application/json", """{"error":{"code":404,"errors":[{"reason":"playlistNotFound"}]}}""");
                // The default of 5 matches the real API, but its upper limit of 50 is not
                // enforced.
                foreach (var v in Newest(owner).Take(int.TryParse(q.GetValueOrDefault("maxResults"), out var max) ? max : 5))
                    items.Add(new JsonObject
                    {
                        ["snippet"] = new JsonObject { ["title"] = v.Title, ["description"] = v.Description, ["publishedAt"] = v.Published.ToString("O") },
                        ["contentDetails"] = new JsonObject { ["videoId"] = v.Id, ["videoPublishedAt"] = v.Published.ToString("O") },
                    });
                break;
            case "videos":
                foreach (var id in ids)
                {
                    if (data.Video(id) is not { } hit) continue;
                    var v = hit.Video;
                    // Minutes never roll into hours: 3723 seconds gives PT62M3S, where YouTube
                    // writes PT1H2M3S.
                    items.Add(new JsonObject
                    {
                        ["id"] = v.Id,
                        ["contentDetails"] = new JsonObject { ["duration"] = $"PT{v.Seconds / 60}M{v.Seconds % 60}S" },
                        ["statistics"] = new JsonObject { ["viewCount"] = v.Views.ToString() },
                        ["player"] = new JsonObject { ["embedWidth"] = v.Vertical ? "405" : "1280", ["embedHeight"] = v.Vertical ? "720" : "720" },
                    });
                }
                break;
            default:
                return NotFound();
        }
        return Reply.Text(200, "application/json", new JsonObject { ["kind"] = "youtube#" + resource + "ListResponse", ["items"] = items }.ToJsonString());
    }

    private static IEnumerable<StandInVideo> Newest(StandInChannel c) => c.Videos.OrderByDescending(v => v.Published);

    private static bool SameHandle(string a, string b) => string.Equals(a.TrimStart('@'), b.TrimStart('@'), StringComparison.OrdinalIgnoreCase);

    private static string Page(string title, string? channelId) =>
        "<!DOCTYPE html><html><head><title>" + System.Net.WebUtility.HtmlEncode(title) + " - YouTube</title>"
        + (channelId is null ? "" : $"<link rel=\"canonical\" href=\"https://www.youtube.com/channel/{channelId}\">")
        + "</head><body></body></html>";

    private static Reply NotFound() => Reply.Text(404, "text/plain", "not found");

    private static Dictionary<string, string> Query(Uri url) =>
        url.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.Split('=', 2))
            .GroupBy(p => Uri.UnescapeDataString(p[0]))
            .ToDictionary(g => g.Key, g => Uri.UnescapeDataString(g.First().ElementAtOrDefault(1) ?? ""));

    /// <summary>A blank 320×180 PNG for every thumbnail.</summary>
    private static readonly byte[] BlankPng = MakePng(320, 180);

    private static byte[] MakePng(int width, int height)
    {
        var raw = new byte[(width * 3 + 1) * height];
        for (var i = 0; i < raw.Length; i++) raw[i] = i % (width * 3 + 1) == 0 ? (byte)0 : (byte)0x26;
        using var png = new MemoryStream();
        png.Write([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]);
        Chunk(png, "IHDR", [.. BigEndian(width), .. BigEndian(height), 8, 2, 0, 0, 0]);
        using (var z = new MemoryStream())
        {
            using (var zlib = new ZLibStream(z, CompressionLevel.Optimal, leaveOpen: true)) zlib.Write(raw);
            Chunk(png, "IDAT", z.ToArray());
        }
        Chunk(png, "IEND", []);
        return png.ToArray();
    }

    private static void Chunk(Stream s, string type, byte[] data)
    {
        var typed = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
        s.Write(BigEndian(data.Length));
        s.Write(typed);
        s.Write(BigEndian((int)Crc32(typed)));
    }

    private static uint Crc32(byte[] bytes)
    {
        var crc = 0xFFFFFFFFu;
        foreach (var b in bytes)
        {
            crc ^= b;
            for (var k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
        }
        return ~crc;
    }

    private static byte[] BigEndian(int v) => [(byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v];
}
