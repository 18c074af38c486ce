namespace DoomScroller.Core.Ingest;

/// <summary>How polling one feed ended.</summary>
public enum PollOutcome
{
    Updated,
    NotModified,
    Error,
    /// <summary>Rate-limited (HTTP 429); the feed is retried after the host's window.</summary>
    Deferred
}
