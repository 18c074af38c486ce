/*
 * Starts the desktop app. Framework setup prepares files and settings, shows a splash, then starts
 * StartAsync without awaiting it. StartAsync builds the store, clients, pollers and view models
 * through Compose and hooks single-instance focus and quit requests. It then swaps the splash for
 * the main window once initialization ends or IsPolling first changes. The store is kept in _store
 * so the Exit handler can dispose it before shutting down the log and releasing the
 * single-instance hold. Any startup exception is logged as fatal and ends the app with exit code
 * 1.
 */
using System.ComponentModel;
using System.Net;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using DoomScroller.App.Services;
using DoomScroller.App.ViewModels;
using DoomScroller.App.Views;
using DoomScroller.Core.Services;
using DoomScroller.Core.Storage;
using DoomScroller.Platforms.Rss;
using DoomScroller.Platforms.YouTube;

namespace DoomScroller.App;

/// <summary>
/// The composition root: prepares the profile's folders and files, creates the store, the pollers
/// and the view models, shows the splash while the main view model starts, then the main window.
/// </summary>
public partial class App : Application
{
    private const string UserAgent = "DoomScroller/1.0 (desktop feed reader)";

    /// <summary>
    /// Null until Compose assigns it. If Compose throws first, it stays null, which is why the Exit
    /// handler disposes it with a null-conditional call.
    /// </summary>
    private ContentStore? _store;

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var settings = Prepare();
            var splash = new SplashWindow();
            desktop.MainWindow = splash;
            splash.Show();
            // Registered before StartAsync runs, so the cleanup also happens when startup fails
            // and calls Shutdown(1).
            desktop.Exit += (_, _) =>
            {
                _store?.Dispose();
                DoomLog.Info("exit");
                DoomLog.Shutdown();
                SingleInstance.Release();
            };
            // Discarding the task is acceptable here because StartAsync catches every exception
            // itself and shuts the app down.
            _ = StartAsync(desktop, splash, settings, StartupOptions.Parse(desktop.Args ?? []));
        }
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>First-run and every-run file work, in order, then the settings and the log.</summary>
    public static AppSettingsService Prepare()
    {
        AppPaths.EnsureCreated();
        // Seeding never overwrites, and the migration folds the old files into the seeded one.
        AppPaths.SeedFromWorkingDirectory();
        // Runs after seeding, so the check sees any files that seeding just supplied.
        if (CurationMigration.IsNeeded(AppPaths.GroupsFile, AppPaths.SourcesLocalFile))
            CurationMigration.Run(AppPaths.SourcesFile, AppPaths.GroupsFile, AppPaths.SourcesLocalFile);
        AgentGuide.Write();
        var settings = new AppSettingsService();
        // Load must come before Apply, or Apply would act on default values.
        settings.Load();
        settings.Apply();
        // The callback reads the key each time it is called, so a key changed later in settings is
        // still what the log receives; with no key it supplies an empty list.
        DoomLog.Init(() => settings.Current.YouTubeApiKey is { } key ? [key] : []);
        DoomLog.Info($"start {string.Join(' ', Environment.GetCommandLineArgs().Skip(1))}");
        DesktopIntegration.EnsureRegistered();
        return settings;
    }

    /// <summary>Creates the real classes and joins them the way the running app uses them.</summary>
    /// <param name="network">Where HTTP requests go; null for the real network.</param>
    public static MainWindowViewModel Compose(AppSettingsService settings, StartupOptions options, out ContentStore store,
        HttpMessageHandler? network = null)
    {
        // One store instance is handed to every service and page below, so they all share the same
        // database connection owner.
        store = new ContentStore(AppPaths.DbFile);
        var curation = new CurationProvider(AppPaths.SourcesFile);
        var vibes = new VibeProvider(AppPaths.VibesFile);
        var log = new PollLog();
        // Decompression for every method lets feeds and images served gzip- or brotli-encoded
        // arrive already decoded.
        var http = Client(network ?? new SocketsHttpHandler { AutomaticDecompression = DecompressionMethods.All });
        // Shorts probing reads the redirect itself, so this client never follows one.
        var noRedirect = Client(network ?? new SocketsHttpHandler { AllowAutoRedirect = false });
        var api = new YouTubeApiService(store, http, () => settings.Current.YouTubeApiKey, log);
        var importer = new SubscriptionImporter(store);
        var shorts = new ShortsClassifier(store, noRedirect);
        var retention = new DataRetentionService(store, curation, settings);
        var thumbs = new ThumbnailCache(http);
        return new MainWindowViewModel(store, curation, vibes, new FeedPoller(store, http, log), new RssPoller(store, http, log),
            importer, settings, shorts, api, new SourceResolver(http), new ChannelResolver(http, api), options, log,
            retention, thumbs,
            new FeedPageViewModel(store, curation, thumbs, settings),
            new PostsPageViewModel(store, thumbs),
            new OverviewPageViewModel(store, curation, thumbs),
            new PollLogPageViewModel(log),
            new RelicsPageViewModel(store, thumbs),
            new VibesPageViewModel(store, thumbs),
            new SearchPageViewModel(store, curation, vibes, thumbs),
            new SettingsPageViewModel(settings, importer, shorts, api, store, curation, retention));
    }

    private static HttpClient Client(HttpMessageHandler handler)
    {
        // The handler is not disposed with the client, because both clients may share one
        // passed-in handler.
        var client = new HttpClient(handler, disposeHandler: false) { Timeout = TimeSpan.FromSeconds(30) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd(UserAgent);
        return client;
    }

    private async Task StartAsync(IClassicDesktopStyleApplicationLifetime desktop, Window splash, AppSettingsService settings, StartupOptions options)
    {
        try
        {
            var vm = Compose(settings, options, out _store);
            var window = new MainWindow { DataContext = vm };
            // Post queues the work onto the UI thread, where window state and activation must be
            // changed; a minimized window is restored before being shown.
            SingleInstance.ListenForFocusRequests(() => Dispatcher.UIThread.Post(() =>
            {
                if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
                window.Show();
                window.Activate();
            }));
            SingleInstance.ListenForQuitRequests(() => Dispatcher.UIThread.Post(() => desktop.Shutdown()));

            // The splash stays until the nav is ready: startup finished, or the launch poll began.
            var ready = new TaskCompletionSource();
            PropertyChangedEventHandler onPolling = (_, e) =>
            {
                if (e.PropertyName == nameof(MainWindowViewModel.IsPolling)) ready.TrySetResult();
            };
            vm.PropertyChanged += onPolling;
            var init = vm.InitializeAsync();
            // Whichever finishes first releases the splash. If init faults, WhenAny does not
            // throw; the window still appears and the await below rethrows into the catch.
            await Task.WhenAny(init, ready.Task);
            // Unhooked so the handler only matters during startup and later polls don't keep
            // raising into it.
            vm.PropertyChanged -= onPolling;

            // The main window is assigned before the splash closes so the lifetime already points
            // at the new window when the splash goes away.
            desktop.MainWindow = window;
            window.Show();
            splash.Close();
            await init;
        }
        catch (Exception ex)
        {
            DoomLog.Fatal("startup failed", ex);
            desktop.Shutdown(1);
        }
    }
}
