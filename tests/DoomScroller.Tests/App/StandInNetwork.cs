/*
 * Serves as the HTTP handler the app uses in tests. Every request is logged first, then answered
 * from Fail, from Responder for its hosts, or from Feeds, in that order; any other request throws.
 * Data is built in the constructor with publish times relative to construction. Data is
 * reserialized on every Responder call, so tests may edit Data, Feeds and Fail between requests.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using YouTubeStandIn;

namespace DoomScroller.Tests.App;

/// <summary>
/// The network as the app sees it in tests: YouTube's hosts answered by the stand-in's Responder
/// from a data file written here (dates relative to now), feed URLs from a table, anything else
/// unreachable. <see cref="Fail"/> makes chosen URLs answer with a status instead.
/// </summary>
public sealed class StandInNetwork : HttpMessageHandler
{
    /// <summary>
    /// Channel ids shared with tests that assert on these channels.
    /// </summary>
    public const string Fireship = "UCsBjURrPoezykLs9EqgamOA", Linus = "UCXuqSBlHAE6Xw-yeJA0Tunw", Tester = "UCdoomdoomdoomdoomdoom01";
    /// <summary>
    /// Each instance gets its own file name under AppHarness.Root, so two networks never write to
    /// the same data file.
    /// </summary>
    private readonly string _dataPath = Path.Combine(AppHarness.Root, $"standin-{Guid.NewGuid():N}.json");

    /// <summary>
    /// Keyed by the full URL string, compared without regard to case.
    /// </summary>
    public Dictionary<string, string> Feeds { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Entries are never sent as they are: Clone copies the status and headers with an empty body
    /// for each hit, so one entry can answer repeatedly.
    /// </summary>
    public Dictionary<string, HttpResponseMessage> Fail { get; } = new(StringComparer.OrdinalIgnoreCase);
    public List<string> Requests { get; } = [];
    public StandInData Data { get; } = new();

    public StandInNetwork()
    {
        var now = DateTimeOffset.UtcNow;
        // Builds a video published daysAgo days before now, defaulting to a landscape 300-second
        // video with 100 views. For example, 0.2 lands about five hours back and 700 about two
        // years back.
        StandInVideo V(string id, string title, double daysAgo, string shape = "landscape", int seconds = 300) =>
            new() { Id = id, Title = title, Published = now.AddDays(-daysAgo), Description = title + " described", Views = 100, Seconds = seconds, Shape = shape };
        Data.Channels.Add(new StandInChannel { Id = Fireship, Title = "Fireship", Handle = "@Fireship",
            Videos = [V("fire0000001", "Rust in 100 Seconds", 0.5), V("fire0000002", "Bun in 60s", 1, "vertical", 58)] });
        Data.Channels.Add(new StandInChannel { Id = Linus, Title = "Linus Tech Tips", Handle = "@LinusTechTips", Videos = [V("linu0000001", "Rust-proof PC", 2)] });
        Data.Channels.Add(new StandInChannel { Id = Tester, Title = "Doom Tester", Handle = "@doomtester",
            Videos = [V("doom0000001", "Summoned", 0.2), V("doom0000002", "Ancient", 700)] });
        // An RSS document, an HTML page whose alternate link points to /atom.xml, and that Atom
        // feed, so feed discovery from a homepage can be followed to the end.
        Feeds["http://127.0.0.1:9/feed.xml"] = """<rss><channel><title>Local Gazette</title><link>http://127.0.0.1:9/</link><item><title>Local one</title><link>http://127.0.0.1:9/1</link></item></channel></rss>""";
        Feeds["http://127.0.0.1:9/"] = """<html><head><link rel="alternate" type="application/atom+xml" href="/atom.xml"></head></html>""";
        Feeds["http://127.0.0.1:9/atom.xml"] = """<feed xmlns="http://www.w3.org/2005/Atom"><title>Local Atom</title><entry><title>A</title><id>a</id><link href="http://127.0.0.1:9/a"/></entry></feed>""";
    }

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var url = request.RequestUri!;
        // Logged before any branch, so failed and unreachable requests are recorded too; the lock
        // covers concurrent sends sharing the list.
        lock (Requests) Requests.Add($"{request.Method} {url}");
        if (Fail.TryGetValue(url.ToString(), out var failure)) return Task.FromResult(Clone(failure));
        if (Responder.Hosts.Contains(url.Host))
        {
            // Written to disk and reloaded on every request, so edits a test makes to Data after
            // construction appear in the next reply.
            File.WriteAllText(_dataPath, JsonSerializer.Serialize(Data));
            var reply = Responder.Answer(StandInData.Load(_dataPath), request.Method.Method, url,
                h => request.Headers.TryGetValues(h, out var v) ? string.Join(",", v) : null);
            var response = new HttpResponseMessage((HttpStatusCode)reply.Status) { Content = new ByteArrayContent(reply.Body), RequestMessage = request };
            foreach (var (k, v) in reply.Headers)
                if (!response.Headers.TryAddWithoutValidation(k, v)) response.Content.Headers.TryAddWithoutValidation(k, v);
            return Task.FromResult(response);
        }
        if (Feeds.TryGetValue(url.ToString(), out var body))
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(body, Encoding.UTF8), RequestMessage = request });
        // Any other URL fails as a name-resolution error, so unknown hosts behave as unreachable
        // instead of returning a status.
        throw new HttpRequestException($"Name or service not known ({url.Host}:{url.Port})");
    }

    private static HttpResponseMessage Clone(HttpResponseMessage r)
    {
        var copy = new HttpResponseMessage(r.StatusCode) { Content = new StringContent("") };
        foreach (var h in r.Headers) copy.Headers.TryAddWithoutValidation(h.Key, h.Value);
        return copy;
    }
}
