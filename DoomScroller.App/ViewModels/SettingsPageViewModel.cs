/*
 * Backs a settings screen split into topics, where selecting a topic turns on exactly one
 * IsXActive flag and reloads the graveyard or retention rows that topic shows. Toolkit-generated
 * properties route edits through the partial On…Changed handlers, which write into
 * AppSettingsService.Current and save. Retention sliders share the _syncingRetention guard, so
 * changes the view model makes itself do not loop back through the slider callbacks. Each
 * long-running command sets IsBusy, reports into a status string, clears IsBusy in finally and
 * raises DataChanged only on success. Burning needs two invocations of the same command.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Controls.ApplicationLifetimes;
using DoomScroller.App.Services;
using DoomScroller.Core.Services;
using DoomScroller.Core.Storage;
using DoomScroller.Platforms.YouTube;

namespace DoomScroller.App.ViewModels;

/// <summary>
/// The settings panel: one topic per panel.
/// </summary>
public sealed partial class SettingsPageViewModel : ViewModelBase
{
    private readonly AppSettingsService _settings;
    private readonly SubscriptionImporter _importer;
    private readonly ShortsClassifier _shorts;
    private readonly YouTubeApiService _api;
    private readonly ContentStore _store;
    private readonly CurationProvider _curation;
    private readonly DataRetentionService _retention;

    /// <summary>
    /// Raised after decay, audit, rescan, import or classification succeeds, so listeners can
    /// reload stored content; a failed command does not raise it.
    /// </summary>
    public event Action? DataChanged;

    public string VibesPath => AppPaths.VibesFile;
    public string SourcesPath => AppPaths.SourcesFile;
    public string DbPath => AppPaths.DbFile;
    public string LogsPath => DoomLog.LogsDir;
    /// <summary>
    /// The constructor posts a change notice for this property through the UI dispatcher whenever
    /// the curation provider raises Changed, whichever thread raises it.
    /// </summary>
    public string CurationError => _curation.LastError;

    /// <summary>
    /// Keys here must match the literals SelectTopic compares against; the first entry is marked
    /// active in the constructor to agree with the initial IsAppearanceActive value of true.
    /// </summary>
    public ObservableCollection<SettingsTopicViewModel> Topics { get; } =
    [
        new("appearance", "Appearance"),
        new("api", "YouTube API"),
        new("data", "Subscriptions & sources"),
        new("decay", "Doom decay"),
        new("shorts", "Shorts"),
        new("graveyard", "Channel graveyard"),
    ];

    public ObservableCollection<GraveyardEntryViewModel> Graveyard { get; } = [];
    public ObservableCollection<RetentionSliderViewModel> RetentionSliders { get; } = [];

    /// <summary>The forest slider drives the default and every linked feed; a feed's own slider can unlink itself.</summary>
    private bool _syncingRetention;

    // Active topic.
    [ObservableProperty] private bool _isAppearanceActive = true;
    /// <summary>
    /// After any non-null SelectTopic call exactly one of these six flags is true.
    /// </summary>
    [ObservableProperty] private bool _isApiActive;
    [ObservableProperty] private bool _isDataActive;
    [ObservableProperty] private bool _isDecayActive;
    [ObservableProperty] private bool _isShortsActive;
    [ObservableProperty] private bool _isGraveyardActive;

    // Appearance.
    public IReadOnlyList<ThemeChoice> Themes { get; } =
        AppSettingsService.Palettes.Select(p => new ThemeChoice(p.Key, p.Name)).ToList();

    /// <summary>
    /// Stays null only until the constructor assigns it from Themes.
    /// </summary>
    [ObservableProperty] private ThemeChoice _selectedTheme = null!;
    [ObservableProperty] private double _zoomPercent;
    /// <summary>
    /// True when the chosen zoom differs from the startup zoom by more than 0.1 percent; for
    /// example, startup 100 with slider 110 gives true, and 100.05 gives false.
    /// </summary>
    [ObservableProperty] private bool _zoomNeedsRestart;
    [ObservableProperty] private bool _classifyShorts;

    // YouTube API.
    [ObservableProperty] private string? _youTubeApiKey;
    /// <summary>
    /// Shared by the key test, the audit and the rescan, and cleared whenever the key text is
    /// edited.
    /// </summary>
    [ObservableProperty] private string _apiKeyStatus = "";

    // Data.
    [ObservableProperty] private string _importStatus = "";
    [ObservableProperty] private bool _isBusy;

    // Shorts.
    [ObservableProperty] private string _classifyStatus = "";

    // Doom decay.
    [ObservableProperty] private string _decayStatus = "";
    [ObservableProperty] private string _dbSizeText = "";

    // Burn.
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BurnLabel))]
    private bool _burnArmed;
    [ObservableProperty] private string _burnStatus = "";
    /// <summary>
    /// NotifyPropertyChangedFor on _burnArmed refreshes this label each time the arm state flips.
    /// </summary>
    public string BurnLabel => BurnArmed ? "Really burn everything" : "Burn it all…";
    public string BurnCaption =>
        AppPaths.ProfileName is null
            ? "Leaving the doom: the button below erases every trace — feeds, watched history, relics, settings, "
              + "logs, all profiles — and quits. The app itself is yours to remove afterwards — the unpacked file or "
              + "folder, or the package if you installed the .deb — and nothing remains."
            : $"Leaving this doom: the button below erases every trace of the '{AppPaths.ProfileName}' profile — its "
              + "feeds, watched history, relics, settings and logs — and quits. The default doom and any other "
              + "profiles survive.";

    // AI setup.
    [ObservableProperty] private string _aiPromptStatus = "";

    /// <summary>
    /// Backing fields are assigned directly rather than through the generated properties, so the
    /// On…Changed handlers do not run and nothing is saved while the object is being constructed.
    /// </summary>
    public SettingsPageViewModel(
        AppSettingsService settings,
        SubscriptionImporter importer,
        ShortsClassifier shorts,
        YouTubeApiService api,
        ContentStore store,
        CurationProvider curation,
        DataRetentionService retention)
    {
        _settings = settings;
        _importer = importer;
        _shorts = shorts;
        _api = api;
        _store = store;
        _curation = curation;
        _retention = retention;

        _zoomPercent = settings.Current.ZoomPercent;
        _classifyShorts = settings.Current.ClassifyShorts;
        _youTubeApiKey = settings.Current.YouTubeApiKey;
        // Falls back to the first palette when the saved theme key matches none of them.
        _selectedTheme = Themes.FirstOrDefault(t => t.Key == settings.Current.Theme) ?? Themes[0];

        Topics[0].IsActive = true;
        // Posting to Dispatcher.UIThread keeps the CurationError notification on the UI thread.
        curation.Changed += () => Dispatcher.UIThread.Post(() => OnPropertyChanged(nameof(CurationError)));
    }

    /// <summary>
    /// Raised after every non-null topic selection, including reselecting the active topic.
    /// </summary>
    public event Action? TopicSelected;

    [RelayCommand]
    private void SelectTopic(SettingsTopicViewModel? topic)
    {
        if (topic is null)
        {
            return;
        }
        foreach (var t in Topics)
        {
            // Identity comparison marks only the passed instance active and clears every other
            // topic.
            t.IsActive = ReferenceEquals(t, topic);
        }
        IsAppearanceActive = topic.Key == "appearance";
        IsApiActive = topic.Key == "api";
        IsDataActive = topic.Key == "data";
        IsDecayActive = topic.Key == "decay";
        IsShortsActive = topic.Key == "shorts";
        IsGraveyardActive = topic.Key == "graveyard";
        // The graveyard and slider rows are rebuilt each time their topic opens, so they reflect
        // the current store and settings.
        if (IsGraveyardActive)
        {
            LoadGraveyard();
        }
        if (IsDecayActive)
        {
            LoadRetentionSliders();
        }
        TopicSelected?.Invoke();
    }

    /// <summary>
    /// The guard stays set while rows are built, so any callback fired by the initial StepIndex or
    /// Linked values returns early instead of saving.
    /// </summary>
    private void LoadRetentionSliders()
    {
        _syncingRetention = true;
        RetentionSliders.Clear();
        var rows = new List<(string Key, string Title)> { (DataRetentionService.VideosKey, "Videos") };
        // Sections that reuse the videos key are skipped, so the Videos row appears once and
        // always first.
        rows.AddRange(_curation.Sections.Where(s => s.Key != DataRetentionService.VideosKey).Select(s => (s.Key, s.Title)));
        foreach (var (key, title) in rows)
        {
            // A slider starts linked when the settings hold no override for its key.
            RetentionSliders.Add(new RetentionSliderViewModel(key, title, OnRetentionDaysChanged, OnRetentionLinkChanged)
            {
                StepIndex = RetentionSliderViewModel.IndexOf(_retention.EffectiveDays(key)),
                // a feed follows the forest until its own slider is touched
                Linked = !_settings.Current.RetentionOverrides.ContainsKey(key),
            });
        }
        _syncingRetention = false;
        RefreshDbSize();
    }

    /// <summary>
    /// A linked slider writes the global RetentionDays and copies its step to the other linked
    /// sliders under the guard, so their callbacks neither save again nor recurse. An unlinked
    /// slider writes only its own override. Example: with A and B linked and C unlinked, moving A
    /// to step 3 sets B to step 3, leaves C alone and saves once.
    /// </summary>
    private void OnRetentionDaysChanged(RetentionSliderViewModel slider)
    {
        if (_syncingRetention)
        {
            return;
        }
        if (slider.Linked)
        {
            // the forest slider carries every linked feed with it
            _settings.Current.RetentionDays = slider.Days;
            _syncingRetention = true;
            foreach (var s in RetentionSliders)
            {
                if (s.Linked && !ReferenceEquals(s, slider))
                {
                    s.StepIndex = slider.StepIndex;
                }
            }
            _syncingRetention = false;
        }
        else
        {
            _settings.Current.RetentionOverrides[slider.Key] = slider.Days;
        }
        _settings.Save();
    }

    /// <summary>
    /// Unlinking stores the slider's current days as an override. Relinking removes the override
    /// and moves the slider to the global span under the guard, so that move is not saved as a new
    /// global value.
    /// </summary>
    private void OnRetentionLinkChanged(RetentionSliderViewModel slider)
    {
        if (_syncingRetention)
        {
            return;
        }
        if (slider.Linked)
        {
            // relinking drops the feed's override and snaps it back to the forest's span
            _settings.Current.RetentionOverrides.Remove(slider.Key);
            _syncingRetention = true;
            slider.StepIndex = RetentionSliderViewModel.IndexOf(_settings.Current.RetentionDays);
            _syncingRetention = false;
        }
        else
        {
            _settings.Current.RetentionOverrides[slider.Key] = slider.Days;
        }
        _settings.Save();
    }

    [RelayCommand]
    private async Task DecayNowAsync()
    {
        IsBusy = true;
        DecayStatus = "decaying…";
        try
        {
            // Pruning runs on the thread pool; LastPrune is stamped afterwards and only when
            // pruning did not throw.
            var outcome = await Task.Run(() => _retention.PruneNow(DateTimeOffset.UtcNow));
            _settings.Current.LastPrune = DateTimeOffset.UtcNow;
            _settings.Save();
            RefreshDbSize();
            DoomLog.Info($"doom decay (manual): {outcome.Videos} videos, {outcome.Posts} posts, {outcome.Thumbnails} thumbnails removed");
            DecayStatus = $"decayed {outcome.Videos} videos · {outcome.Posts} posts · {outcome.Thumbnails} thumbnails";
            DataChanged?.Invoke();
        }
        catch (Exception ex)
        {
            DecayStatus = "decay failed: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void RefreshDbSize()
    {
        try
        {
            // Adds the database file and its "-wal" companion, skipping any that are missing; 3
            // MiB plus 1 MiB shows "4.0 MB" because the divisor is 1024 × 1024.
            var bytes = new[] { AppPaths.DbFile, AppPaths.DbFile + "-wal" }
                .Where(File.Exists).Sum(f => new FileInfo(f).Length);
            DbSizeText = $"database: {bytes / 1024.0 / 1024.0:0.0} MB";
        }
        catch
        {
            // Any I/O error blanks the size text instead of surfacing.
            DbSizeText = "";
        }
    }

    private void LoadGraveyard()
    {
        // Only dead or dormant channels are listed, each with its latest known upload date or
        // null.
        var lastUploads = _store.LatestVideoDatesByChannel();
        var rows = _store.GetChannels(activeOnly: false)
            .Where(c => c.Dead || c.Dormant)
            .Select(c => new GraveyardEntryViewModel(
                c.Title, c.Dead, lastUploads.TryGetValue(c.ChannelId, out var d) ? d : null))
            // dormant above dead; within each tier, the longest silent first
            .OrderBy(e => e.IsDead ? 1 : 0)
            .ThenBy(e => e.LastUpload ?? DateTimeOffset.MinValue)
            .ToList();
        Graveyard.Clear();
        foreach (var row in rows) Graveyard.Add(row);
    }

    /// <summary>Shutdown plus a fresh process from the same executable: the one reliable way to apply a scale change.</summary>
    [RelayCommand]
    private void RestartApp()
    {
        // Release the single-instance claim BEFORE spawning, or the fresh process refuses to start.
        SingleInstance.Release();
        // When the process path is null, nothing is started and the app only shuts down.
        var exe = Environment.ProcessPath;
        if (exe is not null)
        {
            var psi = new ProcessStartInfo(exe) { WorkingDirectory = Environment.CurrentDirectory };
            // Skip(1) drops the executable entry so only the user arguments are passed on.
            foreach (var arg in Environment.GetCommandLineArgs().Skip(1))
            {
                psi.ArgumentList.Add(arg);
            }
            // App.Main stamped the managed scale into our environment; the fresh process must choose fresh.
            if (!AppSettingsService.UserOwnsScaleEnvironment)
            {
                psi.Environment.Remove("AVALONIA_GLOBAL_SCALE_FACTOR");
            }
            // The new process starts before Shutdown, and the single-instance claim is already
            // released by then.
            Process.Start(psi);
        }
        (Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Shutdown();
    }

    // ---- YouTube API ------------------------------------------------------

    [RelayCommand]
    private async Task AuditChannelsAsync()
    {
        // Without a key the command reports and returns before IsBusy is touched.
        if (!_api.IsConfigured)
        {
            ApiKeyStatus = "audit needs an API key";
            return;
        }
        IsBusy = true;
        ApiKeyStatus = "auditing channels…";
        try
        {
            // The tuple gives counts of newly dead, revived and newly dormant channels, shown
            // together in one status line.
            var (dead, revived, dormant) = await _api.AuditChannelsAsync();
            ApiKeyStatus = $"audit done: {dead} newly dead, {revived} revived, {dormant} newly dormant — all skipped when polling";
            DataChanged?.Invoke();
        }
        catch (Exception ex)
        {
            ApiKeyStatus = "audit failed: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task RescanDormantAsync()
    {
        if (!_api.IsConfigured)
        {
            ApiKeyStatus = "rescan needs an API key";
            return;
        }
        IsBusy = true;
        ApiKeyStatus = "rescanning dormant channels…";
        try
        {
            // Reports how many dormant channels were probed and how many came back.
            var (probed, woke) = await _api.RescanDormantAsync();
            ApiKeyStatus = $"rescan done: {probed} dormant checked, {woke} woke up";
            DataChanged?.Invoke();
        }
        catch (Exception ex)
        {
            ApiKeyStatus = "rescan failed: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>A one-video probe against the saved key.</summary>
    [RelayCommand]
    private async Task TestApiKeyAsync()
    {
        if (!_api.IsConfigured)
        {
            ApiKeyStatus = "no key set";
            return;
        }
        IsBusy = true;
        try
        {
            // Asks for details of one fixed video ID; exactly one result counts as success, and
            // any other count means the key was accepted but the response was unexpected.
            var probe = await _api.GetVideoDetailsAsync(["dQw4w9WgXcQ"]);
            ApiKeyStatus = probe.Count == 1 ? "key works ✓" : "key accepted but response looks odd";
        }
        catch (Exception ex)
        {
            ApiKeyStatus = "key failed: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    // ---- Data -------------------------------------------------------------

    [RelayCommand]
    private async Task ReimportAsync()
    {
        // A missing CSV leaves IsBusy untouched and only sets the status.
        var csv = AppPaths.FindSubscriptionsCsv();
        if (csv is null)
        {
            ImportStatus = "no subscriptions.csv found (looked in working dir and " + AppPaths.ConfigDir + ")";
            return;
        }
        IsBusy = true;
        try
        {
            // The file is opened and imported on the thread pool, and the stream is disposed
            // inside the lambda once Import returns.
            var result = await Task.Run(() =>
            {
                using var stream = File.OpenRead(csv);
                return _importer.Import(stream);
            });
            ImportStatus = $"{result.Added} added, {result.Updated} updated, {result.Deactivated} deactivated ({result.TotalActive} active)";
            DataChanged?.Invoke();
        }
        catch (Exception ex)
        {
            ImportStatus = "import failed: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    // ---- Shorts -----------------------------------------------------------

    [RelayCommand]
    private async Task ClassifyNowAsync()
    {
        IsBusy = true;
        ClassifyStatus = "probing shorts endpoint (1 req/s)…";
        try
        {
            // The returned count is the number of videos classified, shown in the status.
            var probed = await _shorts.ClassifyPendingAsync();
            ClassifyStatus = $"classified {probed} videos";
            DataChanged?.Invoke();
        }
        catch (Exception ex)
        {
            ClassifyStatus = "classification failed: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Opens the configuration directory through the same Browser helper.
    /// </summary>
    [RelayCommand]
    private void OpenConfigFolder() => Browser.Open(AppPaths.ConfigDir);

    // ---- Burn it all ------------------------------------------------------

    [RelayCommand]
    private void CancelBurn() => BurnArmed = false;

    /// <summary>
    /// Order matters: the log and store are shut down and the instance claim released before
    /// PurgeAll deletes the files they use, then the app exits.
    /// </summary>
    [RelayCommand]
    private void Burn()
    {
        // Two clicks: first arms, second executes.
        if (!BurnArmed)
        {
            BurnArmed = true;
            return;
        }
        try
        {
            DoomLog.Info("burn it all — erasing every trace by user request");
            DoomLog.Shutdown();
            _store.Dispose();
            SingleInstance.Release();
            // Only the default doom has desktop integration to unregister.
            if (AppPaths.ProfileName is null)
            {
                DesktopIntegration.Unregister();
            }
            AppPaths.PurgeAll();
            (Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Shutdown();
        }
        catch (Exception ex)
        {
            // Any failure disarms the button, so another try needs two clicks again.
            BurnStatus = "burn incomplete: " + ex.Message + " — delete the folders by hand (paths above)";
            BurnArmed = false;
        }
    }

    [RelayCommand]
    private async Task CopyAiPromptAsync()
    {
        // Without a desktop lifetime, main window or clipboard the command does nothing and leaves
        // the status unchanged.
        var clipboard = (Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)
            ?.MainWindow?.Clipboard;
        if (clipboard is not null)
        {
            await clipboard.SetTextAsync(AgentGuide.SetupPrompt());
            AiPromptStatus = "prompt copied — paste it to your AI";
        }
    }

    partial void OnSelectedThemeChanged(ThemeChoice value)
    {
        // A null selection is ignored and the saved theme is kept.
        if (value is not null)
        {
            _settings.SetTheme(value.Key);
        }
    }

    partial void OnZoomPercentChanged(double value)
    {
        // The zoom is saved right away, but it takes effect only after a restart, as
        // ZoomNeedsRestart signals.
        _settings.SetZoom(value);
        ZoomNeedsRestart = Math.Abs(value - AppSettingsService.StartupZoomPercent) > 0.1;
    }

    partial void OnClassifyShortsChanged(bool value)
    {
        _settings.Current.ClassifyShorts = value;
        _settings.Save();
    }

    partial void OnYouTubeApiKeyChanged(string? value)
    {
        // Whitespace-only input is stored as null; anything else is trimmed, so " abc " is saved
        // as "abc". The status is cleared because an earlier test result no longer applies.
        _settings.Current.YouTubeApiKey = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        _settings.Save();
        ApiKeyStatus = "";
    }
}
