namespace DoomScroller.Core.Models;

/// <summary>A followed YouTube channel with its feed poll state and audit flags.</summary>
public sealed record Channel(
    string ChannelId,
    string Title,
    string? Url,
    bool Active,
    string? Etag = null,
    string? LastModified = null,
    DateTimeOffset? LastPolledAt = null,
    int ErrorCount = 0,
    DateTimeOffset? BackoffUntil = null,
    string? LastError = null,
    bool Dead = false,
    bool Dormant = false);

/// <summary>A group of channels in the videos section of the curation file.</summary>
public sealed record FeedGroup(string Key, string Title, IReadOnlyList<string> ChannelIds);

/// <summary>One entry of the poll log.</summary>
public sealed record PollEvent(DateTimeOffset At, string Platform, string Source, string Detail, PollEventKind Kind);
