/*
 * Immutable value record holding a source's title, feed URL and homepage.
 */
namespace DoomScroller.App.Services;

public sealed record ResolvedSource(
    string Title,
    string FeedUrl,
    string Homepage);
