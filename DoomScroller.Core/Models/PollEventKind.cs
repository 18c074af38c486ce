/*
 * Enumerates twelve kinds of poll event, from new and unchanged to cycle.
 */
namespace DoomScroller.Core.Models;

public enum PollEventKind
{
    New,
    Unchanged,
    Error,
    RateLimited,
    Info,
    Recovered,
    Skipped,
    Fetch,
    Fallback,
    Merged,
    Unreachable,
    Cycle
}
