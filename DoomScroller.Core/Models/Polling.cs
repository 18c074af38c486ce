namespace DoomScroller.Core.Models;

/// <summary>Outcome counters for one poll run.</summary>
public sealed record PollSummary(int Polled, int NotModified, int NewItems, int Errors, int Deferred = 0);

/// <summary>Live progress of an in-flight poll run.</summary>
public sealed record PollProgress(int Done, int Total, string? ChannelTitle);
