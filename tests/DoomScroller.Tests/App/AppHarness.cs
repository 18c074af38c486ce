using Avalonia;
using Avalonia.Headless;
using DoomScroller.App.Services;
using DoomScroller.App.ViewModels;
using DoomScroller.Core.Storage;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(DoomScroller.Tests.App.AppHarness))]
// AppPaths holds one active profile per process, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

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
    public static MainWindowViewModel Start(out ContentStore store, string? profile = null, HttpMessageHandler? network = null,
        Action<AppSettingsService>? configure = null)
    {
        AppPaths.UseProfile(profile ?? "t" + Guid.NewGuid().ToString("N")[..8]);
        var settings = DoomScroller.App.App.Prepare();
        configure?.Invoke(settings);
        return DoomScroller.App.App.Compose(settings, StartupOptions.Parse(["--no-poll"]), out store, network);
    }

    /// <summary>Runs the UI queue until the condition holds (file watchers and pool work are asynchronous).</summary>
    public static async Task<bool> Until(Func<bool> condition)
    {
        for (var i = 0; i < 100; i++)
        {
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            if (condition()) return true;
            await Task.Delay(50);
        }
        return condition();
    }
}

/// <summary>Stored content for the reading pages, put in through the store as the pollers do.</summary>
public static class Seed
{
    public const string Fireship = "UCsBjURrPoezykLs9EqgamOA", Veritasium = "UCHnyfMqiRRG1u-2MsSQLbXA", Linus = "UCXuqSBlHAE6Xw-yeJA0Tunw";

    public static void Content(ContentStore store)
    {
        var now = DateTimeOffset.UtcNow;
        store.UpsertVideos([
            new("f1", Fireship, "Rust in 100 seconds", now.AddHours(-1), "a fast language", 1000),
            new("f2", Fireship, "Bun vs Node", now.AddHours(-5), "runtimes", null),
            new("v1", Veritasium, "The bizarre physics of fire", now.AddHours(-3), "combustion", null),
            new("l1", Linus, "Building a rust-proof PC", now.AddHours(-2), "hardware", null)], now);
        store.SetIsShort("f2", true);
        store.UpsertPosts([
            new("hn-frontpage:1", "hn-frontpage", "Show HN: a Rust database", "https://x/1", "https://x/1#c", now.AddMinutes(-30), "built in rust", null, "ann"),
            new("hn-frontpage:2", "hn-frontpage", "Ask HN: gardening?", "https://x/2", null, now.AddHours(-4), "plants", null, null),
            new("bbc-world:1", "bbc-world", "World news today", "https://x/3", null, now.AddHours(-6), "news", null, null)], now);
    }
}
