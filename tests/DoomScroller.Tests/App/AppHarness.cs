using Avalonia;
using Avalonia.Headless;
using DoomScroller.App.Services;
using DoomScroller.App.ViewModels;
using DoomScroller.Core.Storage;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(DoomScroller.Tests.App.AppHarness))]

namespace DoomScroller.Tests.App;

/// <summary>
/// Runs the real App class headless, with the XDG folders pointed at a temp root so the app's
/// files never touch the user's; each test takes its own profile there.
/// </summary>
public static class AppHarness
{
    public static readonly string Root = Directory.CreateTempSubdirectory("doomapp-").FullName;

    public static AppBuilder BuildAvaloniaApp()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
        Environment.SetEnvironmentVariable("XDG_CACHE_HOME", Path.Combine(Root, "cache"));
        Environment.SetEnvironmentVariable("DOOMSCROLLER_PROFILE", null);
        return AppBuilder.Configure<DoomScroller.App.App>().UseSkia().WithInterFont()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
    }

    /// <summary>A fresh profile prepared and joined as the app starts it (no launch poll).</summary>
    public static MainWindowViewModel Start(out ContentStore store, string? profile = null)
    {
        AppPaths.UseProfile(profile ?? "t" + Guid.NewGuid().ToString("N")[..8]);
        var settings = DoomScroller.App.App.Prepare();
        return DoomScroller.App.App.Compose(settings, StartupOptions.Parse(["--no-poll"]), out store);
    }
}
