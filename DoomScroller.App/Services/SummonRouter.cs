namespace DoomScroller.App.Services;

/// <summary>Decides whether a pasted URL reads as a YouTube channel or as a feed source.</summary>
public static class SummonRouter
{
    public enum Kind { Channel, Source }

    public static Kind Classify(string input)
    {
        var text = input.Trim();
        if (text.StartsWith('@') || ChannelResolver.TryExtractChannelId(text) is not null
            || ChannelResolver.TryExtractVideoId(text) is not null)
            return Kind.Channel;
        var host = Uri.TryCreate(text.Contains("://") ? text : "https://" + text, UriKind.Absolute, out var uri) ? uri.Host : "";
        return host == "youtu.be" || host == "youtube.com" || host.EndsWith(".youtube.com") ? Kind.Channel : Kind.Source;
    }
}
