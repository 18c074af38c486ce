namespace DoomScroller.Core.Models;

/// <summary>A user-defined selection that defines what to flip through.</summary>
/// <param name="Key">Stable key.</param>
/// <param name="Title">Display name.</param>
/// <param name="Icon">Optional single icon/emoji, empty when unset.</param>
/// <param name="GroupKeys">Source groups that belong to this vibe.</param>
/// <param name="ChannelIds">Explicit source include list.</param>
/// <param name="SourceKeys">Explicit source-key list.</param>
public sealed record Vibe(
    string Key,
    string Title,
    string Icon,
    IReadOnlyList<string> GroupKeys,
    IReadOnlyList<string> ChannelIds,
    IReadOnlyList<string> SourceKeys);
