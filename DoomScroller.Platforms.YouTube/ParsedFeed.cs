using DoomScroller.Core.Models;

namespace DoomScroller.Platforms.YouTube;

/// <summary>
/// Parsed Atom feed: channel author plus per-entry video stubs.
/// </summary>
public sealed record ParsedFeed(string? ChannelTitle, IReadOnlyList<VideoUpsert> Entries);
