/*
 * Shows a PollLog's events in a newest-first list, with running counts per event kind and an
 * optional problems-only filter. Added events go into a concurrent queue, and a dispatcher timer
 * drains it every 250 ms. Cleared posts a full rebuild to the UI thread.
 */
using System.Collections.ObjectModel;
using System.Collections.Concurrent;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DoomScroller.Core.Models;
using DoomScroller.Core.Services;

namespace DoomScroller.App.ViewModels;

public sealed partial class PollLogPageViewModel : ViewModelBase
{
    private readonly PollLog _log;
    private readonly ConcurrentQueue<PollEvent> _incoming = new();
    private readonly DispatcherTimer _flush = new() { Interval = TimeSpan.FromMilliseconds(250) };
    public ObservableCollection<PollLogEntryViewModel> Entries { get; } = new();
    [ObservableProperty] private bool _problemsOnly;
    [ObservableProperty] private int _newCount;
    [ObservableProperty] private int _unchangedCount;
    [ObservableProperty] private int _errorCount;
    [ObservableProperty] private int _rateLimitedCount;

    public PollLogPageViewModel(PollLog log)
    {
        _log=log;
        // Any thread may enqueue, and Flush reads the queue later on the timer's thread.
        _log.Added += e => _incoming.Enqueue(e);
        _log.Cleared += () => Dispatcher.UIThread.Post(Rebuild);
        _flush.Tick += (_,_) => Flush();
        _flush.Start();
        Rebuild();
    }
    private void Flush()
    {
        while(_incoming.TryDequeue(out var e))
        {
            // Counts update before filtering, so hidden events still count; Unreachable has no
            // counter.
            Count(e,1);
            if(!Passes(e.Kind)) continue;
            Entries.Insert(0, new PollLogEntryViewModel(e));
            // Keeps at most 5000 rows and drops the oldest row at the bottom.
            if (Entries.Count > 5000) Entries.RemoveAt(Entries.Count - 1);
        }
    }
    private void Rebuild()
    {
        // Pending events are dropped so the reload starts from the snapshot alone.
        while(_incoming.TryDequeue(out _)) { }
        Entries.Clear();
        NewCount=UnchangedCount=ErrorCount=RateLimitedCount=0;
        foreach(var e in _log.Snapshot())
        {
            Count(e,1);
            // Inserting at index 0 reverses the snapshot, so its last event ends up on top.
            if(Passes(e.Kind))Entries.Insert(0,new PollLogEntryViewModel(e));
        }
    }
    private bool Passes(PollEventKind kind)=>!ProblemsOnly||kind is PollEventKind.Error or PollEventKind.RateLimited or PollEventKind.Unreachable;
    private void Count(PollEvent e,int delta){switch(e.Kind){case PollEventKind.New:NewCount+=delta;break;case PollEventKind.Unchanged:UnchangedCount+=delta;break;case PollEventKind.Error:ErrorCount+=delta;break;case PollEventKind.RateLimited:RateLimitedCount+=delta;break;}}
    /// <summary>
    /// Changing the filter rebuilds the list and recounts from the snapshot.
    /// </summary>
    partial void OnProblemsOnlyChanged(bool value) => Rebuild();
    [RelayCommand] private void ClearLog() => _log.Clear();
}
