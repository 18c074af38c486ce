using System.Security.Cryptography;
using System.Text;
using Avalonia.Media.Imaging;
using DoomScroller.Platforms.YouTube;

namespace DoomScroller.App.Services;

/// <summary>
/// Disk cache of thumbnails and post images: one <c>*.img</c> file per URL in the thumbs folder
/// (DataRetentionService decays them), downloaded once through the shared client.
/// </summary>
public sealed class ThumbnailCache
{
    private readonly HttpClient _http;
    private readonly SemaphoreSlim _downloads = new(6);

    public ThumbnailCache(HttpClient http) => _http = http;

    public Task<Bitmap?> GetVideoThumbAsync(string videoId) => GetImageAsync(YouTubeUrls.Thumbnail(videoId));

    /// <summary>The image decoded from the cache (downloaded first when missing); null when it can't be had.</summary>
    public async Task<Bitmap?> GetImageAsync(string url)
    {
        try
        {
            var path = await EnsureFileAsync(url);
            return await Task.Run(() =>
            {
                using var file = File.OpenRead(path);
                return Bitmap.DecodeToWidth(file, 480);
            });
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Downloads what is not cached yet; failures are skipped.</summary>
    public async Task PrefetchAsync(IEnumerable<string> urls)
    {
        foreach (var url in urls)
        {
            try { await EnsureFileAsync(url); }
            catch { /* best effort */ }
        }
    }

    private async Task<string> EnsureFileAsync(string url)
    {
        var path = Path.Combine(AppPaths.ThumbsDir, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(url)))[..32] + ".img");
        if (File.Exists(path)) return path;
        await _downloads.WaitAsync();
        try
        {
            if (File.Exists(path)) return path;
            var bytes = await _http.GetByteArrayAsync(url);
            Directory.CreateDirectory(AppPaths.ThumbsDir);
            var tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            await File.WriteAllBytesAsync(tmp, bytes);
            File.Move(tmp, path, overwrite: true);
            return path;
        }
        finally
        {
            _downloads.Release();
        }
    }
}
