namespace DoomScroller.Core.Models;

/// <summary>A polled feed: where it lives and its last-known fetch/backoff state.</summary>
/// <param name="SourceId">Stable key.</param>
/// <param name="Section">Which section pool it belongs to (<c>news</c>, <c>ai-ml</c>, …).</param>
/// <param name="Title">Display title.</param>
/// <param name="FeedUrl">RSS / Atom / JSON Feed URL.</param>
/// <param name="Homepage">Site URL.</param>
/// <param name="Active">False = not polled.</param>
/// <param name="Etag">Last <c>ETag</c> response header, sent back as <c>If-None-Match</c>.</param>
/// <param name="LastModified">Last <c>Last-Modified</c> response header, sent back as <c>If-Modified-Since</c>.</param>
/// <param name="LastPolledAt">UTC time of the last completed poll, null if never.</param>
/// <param name="ErrorCount">Consecutive failures.</param>
/// <param name="BackoffUntil">UTC time before which the scheduler won't retry, null if none.</param>
/// <param name="LastError">Short text of the last failure, null if last poll was OK.</param>
public sealed record Source(
    string SourceId,
    string Section,
    string Title,
    string FeedUrl,
    string Homepage,
    bool Active,
    string? Etag = null,
    string? LastModified = null,
    DateTimeOffset? LastPolledAt = null,
    int ErrorCount = 0,
    DateTimeOffset? BackoffUntil = null,
    string? LastError = null);
