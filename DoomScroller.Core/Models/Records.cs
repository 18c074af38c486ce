/*
 * Records passed to and from post storage: content to upsert, a paged filter query, and import
 * counts.
 */
namespace DoomScroller.Core.Models;

/// <summary>
/// Carries content fields only, with no read, starred, first-seen or source-title state, unlike
/// Post.
/// </summary>
public sealed record PostUpsert(
    string ItemId,
    string SourceId,
    string? Title,
    string? Link,
    string? CommentsUrl,
    DateTimeOffset PublishedAt,
    string? Summary,
    string? ImageUrl,
    string? Author);

public sealed record PostQuery
{
    public IReadOnlyCollection<string>? SourceIds { get; init; }

    public bool UnreadOnly { get; init; }

    public string? TextFilter { get; init; }

    public int Page { get; init; } = 0;

    public int PageSize { get; init; } = 50;
}

public sealed record ImportResult(int Added, int Updated, int Deactivated, int TotalActive);
