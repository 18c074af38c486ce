/*
 * Immutable records describing a stored video, the fields given when inserting or updating one,
 * and filter and paging options for listing videos.
 */
namespace DoomScroller.Core.Models;

public sealed record Video(
    string VideoId,
    string ChannelId,
    string Title,
    DateTimeOffset PublishedAt,
    string Description,
    long? Views,
    bool? IsShort,
    bool Watched,
    DateTimeOffset FirstSeenAt,
    string ChannelTitle,
    bool Starred = false,
    DateTimeOffset? StarredAt = null);

public sealed record VideoUpsert(
    string VideoId,
    string ChannelId,
    string Title,
    DateTimeOffset PublishedAt,
    string Description,
    long? Views);

public sealed record VideoQuery()
{
    public IReadOnlyCollection<string> ChannelIds { get; init; } = [];
    public bool UnwatchedOnly { get; init; }
    public bool ExcludeShorts { get; init; }
    public string? TextFilter { get; init; }
    /// <summary>
    /// Page defaults to zero and PageSize to fifty, with no range checks here.
    /// </summary>
    public int Page { get; init; } = 0;
    public int PageSize { get; init; } = 50;
}
