namespace DoomScroller.Core.Services;

/// <summary>
/// Watches one file for saves (editors write in place or rename a temp file over it) and calls
/// back once per burst of events, on a pool thread.
/// </summary>
internal sealed class WatchedFile
{
    private readonly FileSystemWatcher? _watcher;
    private readonly Timer _debounce;

    public WatchedFile(string path, Action onChanged)
    {
        _debounce = new Timer(_ => onChanged(), null, Timeout.Infinite, Timeout.Infinite);
        var dir = Path.GetDirectoryName(Path.GetFullPath(path))!;
        if (!Directory.Exists(dir)) return;
        _watcher = new FileSystemWatcher(dir, Path.GetFileName(path))
        {
            NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.CreationTime,
        };
        _watcher.Changed += (_, _) => Poke();
        _watcher.Created += (_, _) => Poke();
        _watcher.Renamed += (_, _) => Poke();
        _watcher.EnableRaisingEvents = true;
    }

    private void Poke() => _debounce.Change(250, Timeout.Infinite);

    /// <summary>The file's text, or null when it does not exist; retries while an editor still holds it.</summary>
    public static string? Read(string path)
    {
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                return File.Exists(path) ? File.ReadAllText(path) : null;
            }
            catch (IOException) when (attempt < 5)
            {
                Thread.Sleep(100);
            }
        }
    }
}
