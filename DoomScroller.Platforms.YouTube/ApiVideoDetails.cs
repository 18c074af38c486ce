/*
 * Holds one video's duration, optional view count and orientation, and classifies it as a short
 * from those values.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DoomScroller.Platforms.YouTube;

/// <summary>Per-video enrichment pulled from the Data API.</summary>
public sealed record ApiVideoDetails(
    string VideoId,
    int DurationSeconds,
    long? Views,
    bool IsVertical)
{
    /// <summary>
    /// A short must be vertical and last 1 to 183 seconds, so 183 qualifies, while 184 or 0 does
    /// not.
    /// </summary>
    public bool IsShort => DurationSeconds > 0 && DurationSeconds <= 183 && IsVertical;
}
