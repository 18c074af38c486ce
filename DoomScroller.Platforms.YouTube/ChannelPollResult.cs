using DoomScroller.Core.Ingest;

namespace DoomScroller.Platforms.YouTube;

/// <summary>Outcome of polling a single channel feed.</summary>
public sealed record ChannelPollResult(PollOutcome Outcome, int NewVideos);
