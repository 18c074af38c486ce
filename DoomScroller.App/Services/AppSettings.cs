using System;
using System.Collections.Generic;
using System.Text.Json;

namespace DoomScroller.App.Services;

/// <summary>
/// Property initializers are the defaults. A parameterless System.Text.Json deserialize leaves
/// absent properties at these values.
/// </summary>
public sealed class AppSettings
{
    public string Theme { get; set; } = "doom";
    public double ZoomPercent { get; set; } = 100;

    /// <summary>Last section the user opened — restored on launch. Unknown keys fall back to videos.</summary>
    public string LastSection { get; set; } = "videos";
    public bool UnwatchedOnly { get; set; }
    public bool HideShorts { get; set; }
    public bool ClassifyShorts { get; set; }
    /// <summary>
    /// Applies to every section without an entry in RetentionOverrides.
    /// </summary>
    public int RetentionDays { get; set; } = 90;

    /// <summary>
    /// Per-section retention overrides in days, keyed by section key. A section absent
    /// here falls back to <see cref="RetentionDays"/>.
    /// </summary>
    public Dictionary<string, int> RetentionOverrides { get; set; } = new();
    public string? YouTubeApiKey { get; set; }
    public DateTimeOffset? LastChannelAudit { get; set; }
    public DateTimeOffset? LastDormantRescan { get; set; }
    public DateTimeOffset? LastPrune { get; set; }
    public bool WelcomeDismissed { get; set; }
}
