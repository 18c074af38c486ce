/*
 * Immutable record that carries three integer counts, one each for videos, posts and thumbnails.
 */
namespace DoomScroller.App.Services;

/// <summary>
/// Being a record, two outcomes are equal when all three counts match.
/// </summary>
public sealed record PruneOutcome(int Videos, int Posts, int Thumbnails);
