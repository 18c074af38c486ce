using System.Globalization;
using System.Net;
using System.Text;

namespace DoomScroller.Tests;

/// <summary>A temp folder removed at dispose.</summary>
public sealed class TempDir : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("doomtest-").FullName;
    public string File(string name) => System.IO.Path.Combine(Path, name);
    public void Dispose() { try { Directory.Delete(Path, true); } catch { } }
}

/// <summary>HTTP handler that answers each request with the given function and records the requests.</summary>
public sealed class FakeHandler(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
{
    public List<HttpRequestMessage> Requests { get; } = [];

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        lock (Requests) Requests.Add(request);
        return Task.FromResult(answer(request));
    }

    public static HttpResponseMessage Text(string body, HttpStatusCode status = HttpStatusCode.OK) =>
        new(status) { Content = new StringContent(body, Encoding.UTF8) };
}

public static class TestData
{
    public static string Read(string name) => System.IO.File.ReadAllText(System.IO.Path.Combine(AppContext.BaseDirectory, "Data", name));
    public static Stream Stream(string text) => new MemoryStream(Encoding.UTF8.GetBytes(text));

    /// <summary>Runs the call under the named culture (th-TH: Buddhist calendar), then restores the current one.</summary>
    public static T InCulture<T>(string name, Func<T> call)
    {
        var current = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo(name);
        try { return call(); } finally { CultureInfo.CurrentCulture = current; }
    }

    /// <summary>Polls a condition for up to five seconds (file watchers are asynchronous).</summary>
    public static bool Eventually(Func<bool> condition)
    {
        for (var i = 0; i < 100; i++) { if (condition()) return true; Thread.Sleep(50); }
        return condition();
    }
}
