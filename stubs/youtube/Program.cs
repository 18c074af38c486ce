// Stand-in for YouTube (not the real service): an HTTPS proxy on 127.0.0.1. CONNECT requests for
// YouTube's hosts are answered here over TLS, with certificates from a CA this program makes and
// writes into its folder (ca.pem); answers come from Responder and data.json. Other hosts are
// tunnelled through unchanged. Start the app with HTTPS_PROXY=http://127.0.0.1:PORT,
// NO_PROXY=127.0.0.1,localhost and SSL_CERT_FILE=<this folder>/ca.pem (see the README).
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using YouTubeStandIn;

var port = args.SkipWhile(a => a != "--port").Skip(1).Select(int.Parse).FirstOrDefault(8899);
var folder = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", ".."));
var dataPath = args.SkipWhile(a => a != "--data").Skip(1).FirstOrDefault() ?? Path.Combine(folder, "data.json");
var ca = Certificates.LoadOrCreateCa(folder);
var leaves = new Dictionary<string, X509Certificate2>();

var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"YouTube stand-in on http://127.0.0.1:{port} — data {dataPath}, CA {Path.Combine(folder, "ca.pem")}");
while (true)
{
    var client = await listener.AcceptTcpClientAsync();
    _ = Task.Run(async () =>
    {
        using (client)
        {
            try { await Serve(client.GetStream()); }
            catch (Exception ex) when (ex is IOException or System.Security.Authentication.AuthenticationException or SocketException or ObjectDisposedException) { }
        }
    });
}

async Task Serve(NetworkStream stream)
{
    var head = await Http.ReadHead(stream);
    if (head is null) return;
    var parts = head[0].Split(' ');
    if (parts[0] != "CONNECT")
    {
        await Http.Write(stream, Reply.Text(501, "text/plain", "only CONNECT is served"), "GET");
        return;
    }
    var host = parts[1].Split(':')[0];
    await stream.WriteAsync("HTTP/1.1 200 Connection Established\r\n\r\n"u8.ToArray());
    if (!Responder.Hosts.Contains(host))
    {
        using var upstream = new TcpClient();
        await upstream.ConnectAsync(host, int.Parse(parts[1].Split(':')[1]));
        var up = upstream.GetStream();
        await Task.WhenAny(stream.CopyToAsync(up), up.CopyToAsync(stream));
        return;
    }

    X509Certificate2 leaf;
    lock (leaves) leaf = leaves.TryGetValue(host, out var known) ? known : leaves[host] = Certificates.Leaf(ca, host);
    using var tls = new SslStream(stream);
    // Only HTTP/1.1 is spoken: no ALPN protocol is offered, so a client that would use HTTP/2 with
    // YouTube falls back, and replies are never compressed whatever Accept-Encoding asks.
    await tls.AuthenticateAsServerAsync(leaf);
    while (await Http.ReadHead(tls) is { } request)
    {
        var line = request[0].Split(' ');
        var headers = request.Skip(1).Select(h => h.Split(':', 2)).Where(h => h.Length == 2)
            .ToDictionary(h => h[0].Trim(), h => h[1].Trim(), StringComparer.OrdinalIgnoreCase);
        var url = new Uri($"https://{host}{line[1]}");
        var reply = Responder.Answer(StandInData.Load(dataPath), line[0], url, h => headers.GetValueOrDefault(h));
        Console.WriteLine($"{line[0]} {url} -> {reply.Status}");
        await Http.Write(tls, reply, line[0]);
    }
}

static class Http
{
    /// <summary>Request line and header lines up to the blank line; null at end of stream.</summary>
    public static async Task<List<string>?> ReadHead(Stream s)
    {
        var bytes = new List<byte>();
        var one = new byte[1];
        while (!(bytes.Count >= 4 && bytes[^4] == '\r' && bytes[^3] == '\n' && bytes[^2] == '\r' && bytes[^1] == '\n'))
        {
            if (await s.ReadAsync(one) == 0) return null;
            bytes.Add(one[0]);
        }
        return Encoding.ASCII.GetString(bytes.ToArray()).Split("\r\n", StringSplitOptions.RemoveEmptyEntries).ToList();
    }

    public static async Task Write(Stream s, Reply reply, string method)
    {
        var head = new StringBuilder($"HTTP/1.1 {reply.Status} {(HttpStatusCode)reply.Status}\r\n")
            .Append($"Content-Type: {reply.ContentType}\r\nContent-Length: {reply.Body.Length}\r\n");
        foreach (var (k, v) in reply.Headers) head.Append($"{k}: {v}\r\n");
        await s.WriteAsync(Encoding.ASCII.GetBytes(head.Append("\r\n").ToString()));
        if (method != "HEAD") await s.WriteAsync(reply.Body);
        await s.FlushAsync();
    }
}

static class Certificates
{
    public static X509Certificate2 LoadOrCreateCa(string folder)
    {
        var pem = Path.Combine(folder, "ca.pem");
        var key = Path.Combine(folder, "ca.key");
        if (File.Exists(pem) && File.Exists(key))
            return X509Certificate2.CreateFromPemFile(pem, key);
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest("CN=DoomScroller YouTube stand-in CA", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        var cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
        File.WriteAllText(pem, cert.ExportCertificatePem());
        File.WriteAllText(key, rsa.ExportPkcs8PrivateKeyPem());
        return cert;
    }

    public static X509Certificate2 Leaf(X509Certificate2 ca, string host)
    {
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest($"CN={host}", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName(host);
        request.CertificateExtensions.Add(san.Build());
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        using var signed = request.Create(ca, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1), RandomNumberGenerator.GetBytes(12));
        return X509CertificateLoader.LoadPkcs12(signed.CopyWithPrivateKey(rsa).Export(X509ContentType.Pkcs12), null);
    }
}
