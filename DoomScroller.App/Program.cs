using Avalonia;
using Avalonia.Fonts.Inter;
using Avalonia.Logging;
using DoomScroller.App.Services;
using Serilog;
using System.Linq;
using System.Text;

namespace DoomScroller.App;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // Per-user profile isolation: --profile <name> or DOOMSCROLLER_PROFILE.
        // Must be resolved before anything touches AppPaths. Lets a second,
        // fully isolated copy of the app run.
        AppPaths.UseProfile(StartupOptions.ResolveProfile(args));

        // One-shot command handled before taking the single-instance mutex so
        // it works regardless of whether the app is running.
        if (args.Any(a => a.Equals("--quit", StringComparison.OrdinalIgnoreCase)))
        {
            // Quit is signalled to the copy holding this profile, and the wait is capped at 15
            // seconds so a stuck instance cannot hang the caller.
            SingleInstance.SignalQuitAndWait(TimeSpan.FromSeconds(15));
            return;
        }

        // Single-instance: if another copy owns this profile, re-focus it and
        // exit so desktop launchers (and a keybind bound to --quit) stay sane.
        if (!SingleInstance.TryAcquire())
        {
            SingleInstance.SignalRunningInstance();
            // An empty suffix means the default profile, so the message names a profile only when
            // one was chosen.
            var forProfile = AppPaths.ProfileName is { } p ? $" for profile '{p}'" : "";
            // Try to set console encoding to UTF-8 when possible so the message renders correctly.
            try
            {
                // Setting the encoding can throw where no console is attached.
                Console.OutputEncoding = Encoding.UTF8;
            }
            catch
            {
                // Ignore encoding errors and output anyway
            }

            Console.Error.WriteLine($"DoomScroller is already running{forProfile} — bringing it to front. Run a separate copy with --profile <name>.");
            return;
        }

        // Set zoom env vars before Avalonia initializes (X11 backend reads these at init).
        AppSettingsService.ApplyZoomEnvironment();

        try
        {
            BuildAvaloniaApp()
                .StartWithClassicDesktopLifetime(args);
        }
        catch (Exception ex)
        {
            DoomLog.Fatal("app crashed", ex);
            DoomLog.Shutdown();
            // Rethrowing after logging keeps the crash visible to the runtime and exit code.
            // Shutdown runs first so the fatal entry is flushed before the process dies.
            throw;
        }
    }

    /// <summary>
    /// Kept public and static so designer tooling can build the app without running Main.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .With(new X11PlatformOptions { OverlayPopups = true })
            .LogToTrace(LogEventLevel.Warning);
}
