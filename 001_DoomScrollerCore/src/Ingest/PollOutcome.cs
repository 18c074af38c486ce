namespace DoomScroller.Core.Ingest;

/// <summary>How polling one feed ended.</summary>
public enum PollOutcome
{
    Updated,
    NotModified,
    Error
}
