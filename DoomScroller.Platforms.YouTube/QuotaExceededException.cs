/*
 * Signals that the YouTube API's daily quota has run out.
 */
namespace DoomScroller.Platforms.YouTube;

public sealed class QuotaExceededException : Exception
{
    public QuotaExceededException() : base("YouTube API daily quota exhausted") { }
}
