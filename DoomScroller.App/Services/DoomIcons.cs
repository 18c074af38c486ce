using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Avalonia.Media;

namespace DoomScroller.App.Services;

/// <summary>
/// Monochrome glyph vocabulary. Pack names map to parsed Avalonia PathGeometry strings;
/// emoji still present in user data resolve through a fixed alias table (never stored).
/// </summary>
public static class DoomIcons
{
    private static readonly ConcurrentDictionary<string, Geometry> Cache = new();

    private static Geometry P(string data) => Cache.GetOrAdd(data, Geometry.Parse);

    // --- fixed chrome icons -------------------------------------------------
    public static Geometry Overview { get; } = P("");
    public static Geometry Videos { get; } = P("");
    public static Geometry Vibes { get; } = P("");
    public static Geometry Relics { get; } = P("");
    public static Geometry Search { get; } = P("");
    public static Geometry Omen { get; } = P("");
    public static Geometry Settings { get; } = P("");
    public static Geometry PollLog { get; } = P("");
    public static Geometry AllVideos { get; } = P("");
    public static Geometry Ungrouped { get; } = P("");
    public static Geometry Plus { get; } = P("");
    public static Geometry Tombstone { get; } = P("");

    // --- named glyphs offered by content-sources / omen cat icon pickers ---
    private static readonly Dictionary<string, Geometry> Named = new(StringComparer.OrdinalIgnoreCase)
    {
        ["chat"] = P(""),
        ["news"] = P(""),
        ["book"] = P(""),
        ["hash"] = P(""),
        ["mic"] = P(""),
        ["bolt"] = P(""),
        ["tree"] = P(""),
        ["nut"] = P(""),
        ["terminal"] = P(""),
        ["sparkle"] = P(""),
        ["warning"] = P(""),
        ["flame"] = P(""),
        ["dumbbell"] = P(""),
        ["dot"] = P(""),
    };

    // --- legacy emoji alias table ------------------------------------------
    private static readonly Dictionary<string, string> EmojiAlias = new()
    {
        ["💬"] = "chat",
        ["📰"] = "news",
        ["📖"] = "book",
        ["🐘"] = "hash",
        ["🎙"] = "mic",
        ["🌃"] = "bolt",
        ["🌲"] = "tree",
        ["🔧"] = "nut",
        ["💾"] = "terminal",
        ["🛰"] = "sparkle",
        ["☢"] = "warning",
        ["🔥"] = "flame",
        ["💪"] = "dumbbell",
    };

    /// <summary>Resolve a picker name or legacy emoji to a glyph; unknown → neutral dot.</summary>
    public static Geometry Get(string? nameOrEmoji)
    {
        if (string.IsNullOrWhiteSpace(nameOrEmoji)) return Named["dot"];
        var key = nameOrEmoji.Trim();
        if (EmojiAlias.TryGetValue(key, out var aliased)) key = aliased;
        return Named.TryGetValue(key, out var g) ? g : Named["dot"];
    }
}
