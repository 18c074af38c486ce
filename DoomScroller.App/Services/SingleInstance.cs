namespace DoomScroller.App.Services;

// Single-instance guard + cross-process focus/quit signalling. The guard is an exclusive lock on (data)/.instance.lock:
// the first process to open it ReadWrite/None keeps it for the whole run, and the OS drops it when the process dies.
//
// Focus and quit requests use signal files in the same data folder, picked up by FileSystemWatchers the running
// instance owns; the running instance deletes each signal file and calls back on the watcher's thread, so the caller
// marshals onto its own UI thread before acting on it.
public static class SingleInstance
{
    private const string LockName = ".instance.lock";
    private const string FocusName = ".focus-request";
    private const string QuitName = ".quit-request";

    private static FileStream? _lock;
    private static FileSystemWatcher? _focusWatcher;
    private static FileSystemWatcher? _quitWatcher;

    // Takes the lock if this is the first process to ask for it; false means another process already holds it.
    public static bool TryAcquire()
    {
        try
        {
            Directory.CreateDirectory(AppPaths.DataDir);
            var path = Path.Combine(AppPaths.DataDir, LockName);
            // FileShare.None is the guard: a second open fails with IOException while the handle
            // lives, and the OS drops it when the process dies.
            _lock = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            return true;
        }
        catch (IOException)
        {
            // Only IOException means "held elsewhere"; other failures, such as access denied,
            // propagate to the caller.
            return false;
        }
    }

    public static void Release()
    {
        _focusWatcher?.Dispose();
        _focusWatcher = null;
        _quitWatcher?.Dispose();
        _quitWatcher = null;
        var lockRef = _lock;
        if (lockRef is null)
        {
            return;
        }
        _lock = null;
        var lockPath = lockRef.Name;
        // Deleting while still open would fail on platforms that lock open files, so the handle is
        // closed first.
        lockRef.Dispose();   // close the handle first, then remove the now-free file so the next TryAcquire starts clean
        try
        {
            File.Delete(lockPath);
        }
        catch
        {
            // Best-effort cleanup only — a leftover lock file is harmless: the next process's open just takes it over.
        }
    }

    // Drops a signal file the already-running instance's watcher is listening for. No-op if the data dir can't even be
    // written.
    public static void SignalRunningInstance()
    {
        var path = Path.Combine(AppPaths.DataDir, FocusName);
        try
        {
            File.WriteAllText(path, "");
        }
        catch
        {
            // best-effort — see above
        }
    }

    // True once the running instance's lock has been observed free again (the app is fully gone) — false on timeout or
    // when the signal file can't be written.
    public static bool SignalQuitAndWait(TimeSpan timeout)
    {
        // Fast path — the lock may already be free (the app was closed some other way), so check before signalling.
        if (TryAcquire())
        {
            // Release also disposes any watchers this process set up, so this is only called where
            // none are listening.
            Release();
            return true;
        }

        var path = Path.Combine(AppPaths.DataDir, QuitName);
        try
        {
            // Writing the file again raises Changed even if an earlier request file was never
            // deleted, so the signal is still seen.
            File.WriteAllText(path, "");
        }
        catch
        {
            return false;
        }

        // Poll the lock: it is freed once the running instance has exited.
        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            // Waits before each check, so a timeout shorter than 200 ms still makes one attempt
            // and the total can overrun by one sleep.
            Thread.Sleep(200);
            if (TryAcquire())
            {
                Release();
                return true;
            }
        }

        return false;
    }

    public static void ListenForQuitRequests(Action onQuitRequested)
    {
        try
        {
            var dir = AppPaths.DataDir;
            _quitWatcher = new FileSystemWatcher(dir, QuitName)
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.CreationTime,
                EnableRaisingEvents = true,
            };
            // Both events are handled because a fresh file raises Created and a rewrite of a
            // leftover one raises only Changed; one write may raise both, so the callback can run
            // more than once.
            _quitWatcher.Created += OnQuitFileChanged;
            _quitWatcher.Changed += OnQuitFileChanged;

            void OnQuitFileChanged(object? sender, FileSystemEventArgs e)
            {
                try
                {
                    File.Delete(Path.Combine(dir, QuitName));
                }
                catch
                {
                    // Best-effort: the request is acted on regardless.
                }
                // Runs on the watcher's thread; the callback must marshal to the UI thread itself.
                onQuitRequested();
            }
        }
        catch
        {
            // A broken watcher must never keep the app itself from finishing its own launch.
        }
    }

    public static void ListenForFocusRequests(Action onFocusRequested)
    {
        try
        {
            var dir = AppPaths.DataDir;
            _focusWatcher = new FileSystemWatcher(dir, FocusName)
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.CreationTime,
                EnableRaisingEvents = true,
            };
            _focusWatcher.Created += OnFocusFileChanged;
            _focusWatcher.Changed += OnFocusFileChanged;

            void OnFocusFileChanged(object? sender, FileSystemEventArgs e)
            {
                try
                {
                    File.Delete(Path.Combine(dir, FocusName));
                }
                catch
                {
                    // Best-effort, same as the quit watcher above.
                }
                // May fire twice for one request (Created plus Changed), so the focus action
                // should be harmless to repeat.
                onFocusRequested();
            }
        }
        catch
        {
            // The focus half of the IPC channel must never be the reason the running instance itself failed to start.
        }
    }
}
