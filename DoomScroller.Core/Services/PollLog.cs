using DoomScroller.Core.Models;

namespace DoomScroller.Core.Services;

/// <summary>
/// In-memory log of poll events, shared by the pollers and the poll log page. Safe to use from any
/// thread; <see cref="Added"/> fires on the thread that added the event.
/// </summary>
public sealed class PollLog
{
    private const int MaxEvents = 5000;
    private readonly object _gate = new();
    private readonly List<PollEvent> _events = [];

    public event Action<PollEvent>? Added;
    public event Action? Cleared;

    public void Add(string platform, string source, PollEventKind kind, string detail)
    {
        var e = new PollEvent(DateTimeOffset.UtcNow, platform, source, detail, kind);
        lock (_gate)
        {
            _events.Add(e);
            if (_events.Count > MaxEvents) _events.RemoveAt(0);
        }
        Added?.Invoke(e);
    }

    /// <summary>Every kept event, oldest first.</summary>
    public IReadOnlyList<PollEvent> Snapshot()
    {
        lock (_gate) return _events.ToList();
    }

    public void Clear()
    {
        lock (_gate) _events.Clear();
        Cleared?.Invoke();
    }
}
