namespace DoomScroller.Platforms.YouTube;

/// <summary>
/// YouTube URL conventions in one place, so every caller agrees on where a
/// channel's feed, watch page, or thumbnail lives.
/// </summary>
public static class YouTubeUrls
{
    /// <summary>
    /// Channel and video ids are appended unescaped, so callers must pass ids as they come from
    /// YouTube.
    /// </summary>
    public static string Feed(string channelId) => "https://www.youtube.com/feeds/videos.xml?channel_id=" + channelId;
    public static string Watch(string videoId) => "https://www.youtube.com/watch?v=" + videoId;
    public static string Channel(string channelId) => "https://www.youtube.com/channel/" + channelId;
    public static string Shorts(string videoId) => "https://www.youtube.com/shorts/" + videoId;
    /// <summary>
    /// quality names the thumbnail file on i.ytimg.com, defaulting to mqdefault.
    /// </summary>
    public static string Thumbnail(string videoId, string quality = "mqdefault") => $"https://i.ytimg.com/vi/{videoId}/{quality}.jpg";
}
