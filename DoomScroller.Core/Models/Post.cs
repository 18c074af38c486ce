/*
 * Immutable feed item as displayed, combining its stored content with its source's title and read
 * state.
 */
namespace DoomScroller.Core.Models;

/// <summary>
/// Starred defaults to false with no StarredAt.
/// </summary>
public sealed record Post(
    string ItemId,
    string SourceId,
    string? Title,
    string? Link,
    string? CommentsUrl,
    DateTimeOffset PublishedAt,
    string? Summary,
    string? ImageUrl,
    string? Author,
    bool Read,
    DateTimeOffset FirstSeenAt,
    string SourceTitle,
    bool Starred = false,
    DateTimeOffset? StarredAt = null);
