using System.Collections.ObjectModel;
using System.Reflection;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DoomScroller.App.Services;
using DoomScroller.Core.Models;
using DoomScroller.Core.Services;
using DoomScroller.Core.Storage;
using DoomScroller.Platforms.Rss;
using DoomScroller.Platforms.YouTube;

namespace DoomScroller.App.ViewModels;

// The window's root view model: owns the pollers, the category navigation and
// every page view model, and routes "show this section" between them.
public sealed partial class MainWindowViewModel : ViewModelBase
{
    private readonly ContentStore _store;
    private readonly CurationProvider _curation;
    private readonly VibeProvider _vibes;
    private readonly FeedPoller _videoPoller;
    private readonly RssPoller _rssPoller;
    private readonly SubscriptionImporter _importer;
    private readonly AppSettingsService _settings;
    private readonly ShortsClassifier _shorts;
    private readonly YouTubeApiService _api;
    private readonly SourceResolver _sourceResolver;
    private readonly ChannelResolver _channelResolver;
    private readonly StartupOptions _options;
    private readonly PollLog _pollLog;
    private readonly DataRetentionService _retention;
    private readonly ThumbnailCache _thumbs;

    // Cached page view models: switching sections keeps scroll position, menus
    // and list state instead of rebuilding a page from scratch.
    private readonly FeedPageViewModel _feedPage;
    private readonly PostsPageViewModel _postsPage;
    private readonly OverviewPageViewModel _overviewPage;
    private readonly PollLogPageViewModel _pollLogPage;
    private readonly RelicsPageViewModel _relicsPage;
    private readonly VibesPageViewModel _vibesPage;
    private readonly SearchPageViewModel _searchPage;
    private readonly SettingsPageViewModel _settingsPage;

    private readonly DispatcherTimer _autoPoll = new() { Interval = TimeSpan.FromMinutes(10) };
    private DateTimeOffset _lastVideoPoll = DateTimeOffset.MinValue;

    [ObservableProperty] private object _currentPage;

    [NotifyPropertyChangedFor(nameof(SecondaryVisible))] [ObservableProperty] private bool _isOverviewSection;
    [ObservableProperty] private bool _isVideosSection;
    [ObservableProperty] private bool _isVibesSection;
    [NotifyPropertyChangedFor(nameof(SecondaryVisible))] [ObservableProperty] private bool _isSettingsSection;
    [NotifyPropertyChangedFor(nameof(SecondaryVisible))] [ObservableProperty] private bool _isPollLogSection;
    [NotifyPropertyChangedFor(nameof(SecondaryVisible))] [ObservableProperty] private bool _isRelicsSection;
    [NotifyPropertyChangedFor(nameof(SecondaryVisible))] [ObservableProperty] private bool _isSearchSection;
    [ObservableProperty] private SectionNavItemViewModel _currentSection;
    [ObservableProperty] private bool _isAllActive;
    [ObservableProperty] private bool _isUngroupedActive;

    // Nav badges: unwatched counts for the Videos buckets, unread for posts.
    [NotifyPropertyChangedFor(nameof(HasAllUnwatched))]
    [NotifyPropertyChangedFor(nameof(AllUnwatchedText))]
    [ObservableProperty] private int _allUnwatched;
    [NotifyPropertyChangedFor(nameof(HasUngroupedUnwatched))]
    [NotifyPropertyChangedFor(nameof(UngroupedUnwatchedText))]
    [ObservableProperty] private int _ungroupedUnwatched;
    public bool SecondaryVisible => !IsOverviewSection && !IsPollLogSection && !IsRelicsSection && !IsSearchSection;
    public SettingsPageViewModel SettingsPage => _settingsPage;
    public bool HasAllUnwatched => AllUnwatched > 0;
    public bool HasUngroupedUnwatched => UngroupedUnwatched > 0;
    public string AllUnwatchedText => CapCount(AllUnwatched);
    public string UngroupedUnwatchedText => CapCount(UngroupedUnwatched);

    [NotifyPropertyChangedFor(nameof(RefreshLabel))][ObservableProperty] private bool _isPolling;
    [ObservableProperty] private string _pollStatus = "never polled";

    // Skull quips are shown one at a time from a shuffled deck: every quip
    // gets its turn before any repeats, and a fresh window starts on a new
    // one. (Re)shuffles whenever the deck empties.
    private int[] _quipDeck = [];
    private int _quipIndex;
    [ObservableProperty] private string _skullQuip = "";
    [ObservableProperty] private string _skullCitation = "";

    public void NextQuip()
    {
        // The deck starts empty, so the first call shuffles. SkullQuips.All must hold at least one
        // quip, or the index below is out of range.
        if (_quipIndex >= _quipDeck.Length)
        {
            // Sorting indexes by a random key gives a permutation, e.g. with 4 quips a deck like
            // [2,0,3,1].
            _quipDeck = Enumerable.Range(0, SkullQuips.All.Length).OrderBy(_ => Random.Shared.Next()).ToArray();
            _quipIndex = 0;
        }
        var quip = SkullQuips.All[_quipDeck[_quipIndex++]];
        SkullQuip = quip.Text;
        SkullCitation = $"— {quip.Citation}";
    }
    public string RefreshLabel => IsPolling ? "Polling…" : "Summon doom";

    /// <summary>Release version for the window title and sidebar footer — from the assembly's
    /// informational version with the MSBuild <c>+build</c> (git sha) suffix stripped.</summary>
    public string Version
    {
        get
        {
            // Everything after '+' is dropped, e.g. "1.4.2+3f9c1e0" becomes "v1.4.2". Without the
            // attribute, the three-part assembly version is used, then "0.1.0".
            string info = typeof(MainWindowViewModel).Assembly
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0]
                ?? typeof(MainWindowViewModel).Assembly.GetName().Version?.ToString(3) ?? "0.1.0";
            return "v" + info;
        }
    }
    public string WindowTitle
    {
        get
        {
            string? profile = AppPaths.ProfileName; // test instances run as e.g. "doom · T001"
            return profile is null
                ? "DoomScroller — your daily dose of doom"
                : $"DoomScroller — your daily dose of doom · {profile}";
        }
    }

    public MainWindowViewModel(ContentStore store, CurationProvider curation, VibeProvider vibes, FeedPoller videoPoller,
        RssPoller rssPoller, SubscriptionImporter importer, AppSettingsService settings, ShortsClassifier shorts,
        YouTubeApiService api, SourceResolver sourceResolver, ChannelResolver channelResolver, StartupOptions options, PollLog pollLog,
        DataRetentionService retention, ThumbnailCache thumbs, FeedPageViewModel feedPage, PostsPageViewModel postsPage,
        OverviewPageViewModel overviewPage, PollLogPageViewModel pollLogPage, RelicsPageViewModel relicsPage,
        VibesPageViewModel vibesPage, SearchPageViewModel searchPage, SettingsPageViewModel settingsPage)
    {
        _store = store;
        _curation = curation;
        _vibes = vibes;
        _videoPoller = videoPoller;
        _rssPoller = rssPoller;
        _importer = importer;
        _settings = settings;
        _shorts = shorts;
        _api = api;
        _sourceResolver = sourceResolver;
        _channelResolver = channelResolver;
        _options = options;
        _pollLog = pollLog;
        _retention = retention;
        _thumbs = thumbs;
        _feedPage = feedPage;
        _postsPage = postsPage;
        _overviewPage = overviewPage;
        _pollLogPage = pollLogPage;
        _relicsPage = relicsPage;
        _vibesPage = vibesPage;
        _searchPage = searchPage;
        _settingsPage = settingsPage;
        _showWelcome = !settings.Current.WelcomeDismissed;

        // Page events may come from any thread; badges and nav update on the UI thread.
        _feedPage.WatchedChanged += () => Dispatcher.UIThread.Post(RefreshBadges);
        // Clears any "following …" status line, so it does not linger after that channel is
        // unfollowed from the feed page.
        _feedPage.ChannelUnfollowed += () => Dispatcher.UIThread.Post(() => SummonStatus = "");
        _postsPage.ReadChanged += () => Dispatcher.UIThread.Post(RefreshBadges);
        _overviewPage.StateChanged += () => Dispatcher.UIThread.Post(RefreshBadges);
        _vibesPage.StateChanged += () => Dispatcher.UIThread.Post(RefreshBadges);
        _searchPage.StateChanged += () => Dispatcher.UIThread.Post(RefreshBadges);
        _settingsPage.DataChanged += () => Dispatcher.UIThread.Post(() =>
        {
            RebuildGroupNav();
            RefreshBadges();
        });
        // The curation file changed on disk: sync the store off the UI thread, then rebuild the nav.
        _curation.Changed += () => Task.Run(() =>
        {
            // Runs on the thread pool. A sync failure is logged, and the nav rebuild below still
            // runs against whatever the curation provider now holds.
            try
            {
                SyncSources();
                SyncChannels();
            }
            catch (Exception ex)
            {
                DoomLog.Error("curation sync failed", ex);
            }
            Dispatcher.UIThread.Post(() =>
            {
                RebuildGroupNav();
                RebuildSectionNav();
                RefreshBadges();
                // RebuildSectionNav may have set CurrentSection to null if the open section left
                // the file. The null check keeps the posts page from reloading a section that no
                // longer exists.
                if (CurrentPage == _postsPage && CurrentSection is not null) ShowAllInSection();
                if (CurrentPage == _overviewPage) _ = _overviewPage.ReloadAsync();
                // The feed reloads only while no video is open, so a rebuild never replaces the
                // list under an open video. Polls and summons follow the same rule.
                if (CurrentPage == _feedPage && _feedPage.SelectedVideo is null) _ = ReloadFeedPageAsync();
            });
        });
        _vibes.Changed += () => Dispatcher.UIThread.Post(RebuildVibeNav);
    }

    public ObservableCollection<GroupNavItemViewModel> Groups { get; } = [];
    public ObservableCollection<SectionNavItemViewModel> Sections { get; } = [];

    public ObservableCollection<VibeNavItemViewModel> Vibes { get; } = [];

    // Welcome modal (first launch only); DoorsOpen plays the closing-doors beat before the timeline.
    [ObservableProperty] private bool _showWelcome;
    [ObservableProperty] private bool _doorsOpen;
    [ObservableProperty] private string _welcomeStatus = "";

    [RelayCommand]
    private async Task DismissWelcomeAsync()
    {
        // Guards against a second click during the 1.3 s doors beat.
        if (DoorsOpen) return;
        DoorsOpen = true;
        // Saved before the delay, so closing the app mid-animation still keeps the welcome from
        // returning.
        _settings.Current.WelcomeDismissed = true;
        _settings.Save();
        await Task.Delay(1300);
        ShowWelcome = false;
    }

    // Copies the "let an agent set me up" prompt to the clipboard. Best-effort: if there's no
    // clipboard (headless / no window) the prompt is still copied with Control+A →  Control+C from the
    // pre-selected text box.
    [RelayCommand]
    private async Task CopyAiPromptAsync()
    {
        try
        {
            var clipboard = (Avalonia.Application.Current?.ApplicationLifetime
                as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.MainWindow?.Clipboard;
            // With no clipboard the status is left as it was. Only a thrown error replaces it.
            if (clipboard is not null)
            {
                await clipboard.SetTextAsync(AgentGuide.SetupPrompt());
                WelcomeStatus = "prompt copied — paste it to your AI";
            }
        }
        catch (Exception ex)
        {
            WelcomeStatus = ex.Message;
        }
    }

    // Summon source / channel: one box, the typed URL decides (SummonRouter), the pill overrides.
    [NotifyPropertyChangedFor(nameof(SummonIsChannel))][NotifyPropertyChangedFor(nameof(SummonButtonText))]
    [ObservableProperty] private string _summonInput = "";
    [ObservableProperty] private string _summonStatus = "";

    /// <summary>Fires on every edit; re-classifies unless the pill was manually flipped.</summary>
    partial void OnSummonInputChanged(string value)
    {
        if (_summonKindPinned) return;
        // An emptied box falls back to the default chosen when the form opened, not to the last
        // classification.
        SummonKind = string.IsNullOrWhiteSpace(value) ? _summonDefaultKind : SummonRouter.Classify(value);
    }

    [ObservableProperty] private bool _isSummoning;

    [ObservableProperty] private bool _showSummonForm;
    [NotifyPropertyChangedFor(nameof(SummonIsChannel))][NotifyPropertyChangedFor(nameof(SummonButtonText))]
    [NotifyPropertyChangedFor(nameof(SummonKindLabel))][NotifyPropertyChangedFor(nameof(SummonFlipLabel))]
    [NotifyPropertyChangedFor(nameof(SummonShowGroupPicker))]
    [ObservableProperty] private SummonRouter.Kind _summonKind;

    public bool SummonIsChannel => SummonKind == SummonRouter.Kind.Channel;
    public string SummonButtonText => SummonIsChannel ? "Summon channel" : "Summon source";

    public string SummonKindLabel => SummonIsChannel ? "reads as a channel" : "reads as a feed source";
    public string SummonFlipLabel => SummonIsChannel ? "make it a source" : "make it a channel";

    // The group picker shows only while the pill reads channel and no new group is being named.
    public bool SummonShowGroupPicker => SummonIsChannel && !IsCreatingGroup;

    private bool _summonKindPinned;                 // the pill was manually flipped
    private SummonRouter.Kind _summonDefaultKind;    // where an emptied box falls back to

    /// <summary>
    /// Flips the pill by hand; from then on editing the URL no longer re-classifies it.
    /// </summary>
    [RelayCommand]
    private void OverrideSummonKind()
    {
        _summonKindPinned = true;
        SummonKind = SummonIsChannel ? SummonRouter.Kind.Source : SummonRouter.Kind.Channel;
    }

    // The Summon → Source section picker reuses the nav's SectionNavItemViewModel
    // (just a Key/Title projection).
    public ObservableCollection<SectionNavItemViewModel> SummonSections => Sections;

    [ObservableProperty] private SectionNavItemViewModel _selectedSummonSection;

    // The group that new channels follow into, chosen on the Channel pill —
    // the picker only shows while the pill is on Channel. It lists "Ungrouped",
    // the groups by name, then "+ New group…"; picking "New group…" swaps in the
    // textbox, and committing the name selects the new group.
    [ObservableProperty] private FollowGroupOption _selectedFollowGroup;

    [ObservableProperty] private bool _isCreatingGroup;

    partial void OnIsCreatingGroupChanged(bool value) => OnPropertyChanged(nameof(SummonShowGroupPicker));

    partial void OnSelectedFollowGroupChanged(FollowGroupOption value)
    {
        // value may be null. Only the "New group…" entry switches the textbox on.
        if (value?.IsNew == true) IsCreatingGroup = true;
    }
    [ObservableProperty] private string _newGroupName = "";

    public ObservableCollection<FollowGroupOption> FollowGroups { get; } = [];

    // "+ New group…" → the textbox takes its place; committing creates the group
    // and selects it, an empty name falls back to "Ungrouped".
    [RelayCommand]
    private void AddNewGroup()
    {
        var title = NewGroupName.Trim();
        // The textbox closes even for an empty name. The group is created before RebuildGroupNav
        // so its option exists to be selected. If it is still missing, "Ungrouped" is selected.
        IsCreatingGroup = false;
        NewGroupName = "";
        if (title.Length == 0)
        {
            SelectedFollowGroup = FollowGroups.FirstOrDefault(); // back to the neutral "Ungrouped"
            return;
        }
        string key = _curation.AddGroup(title);
        RebuildGroupNav();
        SelectedFollowGroup = FollowGroups.FirstOrDefault(o => !o.IsNew && o.Key == key)
            ?? FollowGroups.FirstOrDefault();
    }

    /// <summary>
    /// Key is null for both "Ungrouped" and "New group…". ToString supplies the text the picker
    /// shows.
    /// </summary>
    public sealed record FollowGroupOption(string Key, string Label, bool IsNew)
    {
        public override string ToString() => Label;
    }

    [RelayCommand]
    private void ToggleSummon()
    {
        ShowSummonForm = !ShowSummonForm;
        SummonStatus = "";
        // Closing clears only the status. Typed text survives and is re-classified below when the
        // form reopens.
        if (!ShowSummonForm) return;
        _summonKindPinned = false;
        // Inside a feed section the empty box defaults to a source. Everywhere else it defaults to
        // a channel.
        _summonDefaultKind = CurrentSection is null ? SummonRouter.Kind.Channel : SummonRouter.Kind.Source;
        // Pre-pick the section we're standing in; elsewhere a previous pick sticks,
        // else the first section.
        SelectedSummonSection = CurrentSection is { } here
            ? SummonSections.FirstOrDefault(s => s.Key == here.Key)
            : SelectedSummonSection ?? SummonSections.FirstOrDefault();
        SummonKind = string.IsNullOrWhiteSpace(SummonInput) ? _summonDefaultKind : SummonRouter.Classify(SummonInput);
    }

    [RelayCommand]
    private async Task SummonAsync()
    {
        if (string.IsNullOrWhiteSpace(SummonInput))
        {
            SummonStatus = "Paste a channel or feed URL.";
            return;
        }

        if (SummonIsChannel) await SummonChannelAsync();
        else await SummonSourceAsync();
    }

    private async Task SummonChannelAsync()
    {
        IsSummoning = true;
        SummonStatus = "resolving channel…";
        try
        {
            var (id, title) = await _channelResolver.ResolveAsync(SummonInput);
            // Group: the dropdown pick; "Ungrouped" or a pending "New group…" means no group,
            // and an already-followed channel then stays where it is.
            string? group = SelectedFollowGroup is { IsNew: false, Key: { } key } ? key : null;
            // Read before AddChannel, so it reflects where the channel sat before this summon.
            // Null means the channel was not followed yet.
            string? alreadyIn = _curation.GroupTitleOf(id);
            // A move happens only when a real group is picked. With "Ungrouped" or a pending "New
            // group…", an already-followed channel keeps its group, and the early return below
            // reports that.
            bool move = group is not null;
            _curation.AddChannel(id, title, group, move: move);
            _store.AddChannel(id, title, YouTubeUrls.Channel(id));
            SummonInput = "";   // cleared also on already-followed — the outcome lives in the line above
            if (alreadyIn is not null && !move)
            {
                SummonStatus = $"already following {title} (in {alreadyIn})";
                RefreshBadges();
                return;
            }

            SummonStatus = $"following {title} — fetching…";
            var channel = _store.GetChannels(activeOnly: true).FirstOrDefault(c => c.ChannelId == id);
            if (channel is not null)
            {
                await _videoPoller.PollChannelAsync(channel);
                // Counts with the store on a pool thread after the single-channel poll. For
                // example, 1 gives "1 video", while 0 or 3 gives "videos".
                int count = await Task.Run(() => _store.CountVideosForChannel(id));
                SummonStatus = $"following {title} · {count} video{(count == 1 ? "" : "s")}";
            }
            else SummonStatus = $"following {title}";

            RefreshBadges();
            if (CurrentPage == _feedPage) await ReloadFeedPageAsync();
        }
        catch (Exception ex)
        {
            // Network failures get a friendly line. Any other exception shows its own message.
            // Both are logged.
            SummonStatus = ex is HttpRequestException
                ? "the summoning fizzled — YouTube didn't answer. Try again."
                : ex.Message;
            DoomLog.Error("summon channel failed", ex);
        }
        finally
        {
            IsSummoning = false;
        }
    }

    private async Task SummonSourceAsync()
    {
        var section = SelectedSummonSection;
        if (section is null)
        {
            SummonStatus = "Pick a section for this source.";
            return;
        }

        IsSummoning = true;
        SummonStatus = "finding the feed…";
        try
        {
            var resolved = await _sourceResolver.ResolveAsync(SummonInput);
            // Duplicates are detected by feed URL, ignoring case, not by title. So the same feed
            // typed with different casing is still refused.
            if (_curation.Sources.Any(s => string.Equals(s.FeedUrl, resolved.FeedUrl, StringComparison.OrdinalIgnoreCase)))
            {
                SummonStatus = $"already added: {resolved.Title}";
                return;
            }

            // The key is derived from the title and made unique against existing keys, so two
            // sources with the same title can coexist.
            string key = _curation.UniqueKey(resolved.Title);
            _curation.AddSource(section.Key, key, resolved.Title, resolved.FeedUrl, resolved.Homepage);
            // Synced directly so the store has the new source row that the lookup below needs.
            // This does not wait on the curation Changed handler.
            SyncSources();
            SummonInput = "";

            // If the store has no matching row yet, the source is still added, and the next poll
            // fetches it.
            var source = _store.GetSources(true).FirstOrDefault(s => s.SourceId == key);
            if (source is not null)
            {
                SummonStatus = $"added {resolved.Title} — fetching…";
                int count = await _rssPoller.PollSourceNowAsync(source);
                SummonStatus = $"added {resolved.Title} · {count} post{(count == 1 ? "" : "s")}";
                RefreshBadges();
                if (CurrentPage == _postsPage && CurrentSection?.Key == section.Key)
                    ShowAllInSection();
            }
            else SummonStatus = $"added {resolved.Title}"; // next poll picks it up
        }
        catch (Exception ex)
        {
            SummonStatus = ex.Message;
            DoomLog.Error("summon source failed", ex);
        }
        finally
        {
            IsSummoning = false;
        }
    }

    // EDIT caption: group removal. The remove button sits at a group's right end; clicking it arms a
    // dangle underneath (one at a time), and removal then asks the sharper question: also unfollow
    // the group's channels, or keep them in Ungrouped?
    [ObservableProperty] private bool _manageGroupsMode;
    [NotifyPropertyChangedFor(nameof(GroupRemovalPrompt))]
    [NotifyPropertyChangedFor(nameof(GroupRemovalUnfollowLabel))]
    [ObservableProperty] private GroupNavItemViewModel _groupPendingRemoval;    // null = no dangle open
    public string GroupRemovalPrompt => GroupPendingRemoval is { } g ? $"Remove “{g.Group.Title}”?" : "";
    public string GroupRemovalUnfollowLabel => GroupPendingRemoval is { } g ? $"Unfollow its {g.Group.ChannelIds.Count} channel{(g.Group.ChannelIds.Count == 1 ? "" : "s")}" : "";

    [RelayCommand]
    private void ToggleManageGroups()
    {
        ManageGroupsMode = !ManageGroupsMode;
        GroupPendingRemoval = null;     // never leave a dangle behind
    }

    [RelayCommand]
    private void ArmGroupRemoval(GroupNavItemViewModel group) => GroupPendingRemoval = group;   // only arms; removal happens on confirm

    [RelayCommand]
    private void CancelGroupRemoval() => GroupPendingRemoval = null;

    [RelayCommand]
    private void RemoveGroupUnfollow()
    {
        if (GroupPendingRemoval is not { } group) return;
        // The second argument is false here and true in RemoveGroupKeep; it selects unfollow
        // versus keep-in-Ungrouped.
        _curation.RemoveGroup(group.Group.Key, false);
        // Summoned channels are 'manual' rows the file sync never deactivates, so unfollow them here
        // as a video's Unfollow does.
        foreach (var id in group.Group.ChannelIds.Except(_curation.AllChannelIds)) _store.DeactivateChannel(id);
        // The count comes from the nav item, so it is the group's size before removal.
        DoomLog.Info($"removed group {group.Group.Title} and unfollowed its {group.Group.ChannelIds.Count} channels");
        FinishGroupRemoval();
    }

    [RelayCommand]
    private void RemoveGroupKeep()
    {
        if (GroupPendingRemoval is not { } group) return;
        _curation.RemoveGroup(group.Group.Key, true);
        DoomLog.Info($"disbanded group {group.Group.Title} — its {group.Group.ChannelIds.Count} channels moved to Ungrouped");
        FinishGroupRemoval();
    }

    private void FinishGroupRemoval()
    {
        GroupPendingRemoval = null;
        ManageGroupsMode = false;   // one removal per EDIT
        // In Videos, the page may be showing the removed group, so it falls back to ALL.
        if (IsVideosSection) ShowAll();
    }

    // EDIT caption: mark sources in the current section, then remove the marked ones
    // in one go from the caption's DELETE N SOURCES line.
    [ObservableProperty] private bool _manageSourcesMode;
    [NotifyPropertyChangedFor(nameof(HasMarkedSources))]
    [NotifyPropertyChangedFor(nameof(RemoveMarkedLabel))]
    [ObservableProperty] private int _markedSourceCount;
    public bool HasMarkedSources => MarkedSourceCount > 0;
    public string RemoveMarkedLabel => MarkedSourceCount == 1 ? "Delete 1 source" : $"Delete {MarkedSourceCount} sources";

    [RelayCommand]
    private void ToggleManageSources()
    {
        ManageSourcesMode = !ManageSourcesMode;
        // Leaving the mode clears every mark. Entering starts at zero, and either way the Summon
        // form closes.
        if (!ManageSourcesMode && CurrentSection is { } section)
            foreach (var source in section.Sources) source.MarkedForRemoval = false;
        MarkedSourceCount = 0;
        ShowSummonForm = false; // one caption form at a time
    }

    [RelayCommand]
    private void ToggleSourceMark(SourceNavItemViewModel item)
    {
        if (item is null) return;
        item.MarkedForRemoval = !item.MarkedForRemoval;
        // Recounted from the section instead of adding or subtracting one, so the count cannot
        // drift from the marks.
        MarkedSourceCount = CurrentSection?.Sources.Count(s => s.MarkedForRemoval) ?? 0;
    }

    [RelayCommand]
    private void RemoveMarkedSources()
    {
        if (CurrentSection is not { } section) return;
        // The keys are captured before any removal, while the marked items are still in the
        // section.
        var keys = section.Sources.Where(s => s.MarkedForRemoval).Select(s => s.SourceId).ToList();
        if (keys.Count == 0) return;
        ManageSourcesMode = false;
        MarkedSourceCount = 0;
        foreach (var key in keys) _curation.RemoveSource(key);  // recounted, gate and list all follow via the file event
    }

    public async Task InitializeAsync()
    {
        // Cold-start aid only: when the store is empty but a Google Takeout CSV
        // is around, write its channels into the curation file (the file wins
        // from there — later CSV drops don't touch it).
        if (_store.ChannelCount == 0 && AppPaths.FindSubscriptionsCsv() is { } csv)
        {
            PollStatus = "importing subscriptions…";
            var channels = await Task.Run(() =>
            {
                using var stream = File.OpenRead(csv);
                return SubscriptionImporter.Parse(stream);
            });
            _curation.AddChannels(channels.Select(c => (c.ChannelId, c.Title)));
            PollStatus = $"imported {channels.Count} channels";
            DoomLog.Info($"takeout import: wrote {channels.Count} channels into the curation file");
        }
        // Measured after the Takeout import on purpose. The import writes only the curation file,
        // so the store still has zero channels until SyncChannels below follows them.
        bool coldStart = _store.ChannelCount == 0;
        await Task.Run(() =>
        {
            SyncChannels();     // the curation file is the follow list (activates first-launch follows too)
            SyncSources();
        });
        if (coldStart && _store.ChannelCount > 0)
        {
            PollStatus = $"seeded {_store.ChannelCount} channels";
            DoomLog.Info($"cold start: followed {_store.ChannelCount} channels from the curation file");
        }
        // The navs must exist before RefreshBadges, which writes its counts into the Groups and
        // Sections items.
        RebuildGroupNav();
        RebuildSectionNav();
        RebuildVibeNav();
        RefreshBadges(); // nav badges appear before any poll happens

        // An unknown or removed section key falls through every branch and lands on Videos.
        string last = _settings.Current.LastSection;
        if (last == "settings") ShowSettingsSection();
        else if (last == "overview") ShowOverviewSection();
        else if (last == "polllog") ShowPollLog();
        else if (last == "relics") ShowRelicsSection();
        else if (last == "vibes") ShowVibesSection();
        else if (last == "search") ShowSearchSection();
        else if (Sections.FirstOrDefault(s => s.Key == last) is { } source) ShowSection(source);
        else ShowVideosSection();

        // Background polling on a 10-minute tick, plus a poll at launch.
        _autoPoll.Tick += (_, _) => _ = RefreshCoreAsync(forceVideos: false);
        // The tick handler is attached either way, but the timer only runs with AutoPoll on. The
        // launch poll forces a video sweep instead of waiting 55 minutes.
        if (_options.AutoPoll)
        {
            _autoPoll.Start();
            await RefreshCoreAsync(forceVideos: true);
        }
        else PollStatus = "auto-poll off (dev) — Summon fresh doom to fetch";
    }

    /// <summary>
    /// The 10-minute timer ticks often, but videos only re-sweep once 55 minutes have passed since
    /// the last sweep ended. That is roughly every sixth tick, or later when a sweep runs long.
    /// Sources are polled on every tick.
    /// </summary>
    private static readonly TimeSpan VideoPollInterval = TimeSpan.FromMinutes(55);

    [RelayCommand]
    private void ShowOverviewSection()
    {
        SetSection(overview: true);
        CurrentPage = _overviewPage;
        _ = _overviewPage.ReloadAsync();
    }

    [RelayCommand]
    private void ShowVideosSection()
    {
        // The Videos section nav's own home is ALL (its conveyor-belt feed); Ungrouped and
        // the per-group rows stay one click away, right below it.
        SetSection(videos: true);
        ShowAll();
    }

    [RelayCommand]
    private void ShowSection(SectionNavItemViewModel section)
    {
        if (section is null) return;
        SetSection(section: section);
        ShowAllInSection();
    }

    [RelayCommand] private void ShowSettingsSection()
    {
        SetSection(settings: true);
        CurrentPage = _settingsPage;
    }
    [RelayCommand] private void ShowPollLog()
    {
        SetSection(pollLog: true);
        CurrentPage = _pollLogPage;
    }
    [RelayCommand] private void ShowRelicsSection()
    {
        SetSection(relics: true);
        CurrentPage = _relicsPage;
        _ = _relicsPage.ReloadAsync();
    }
    [RelayCommand] private void ShowSearchSection()
    {
        SetSection(search: true);
        CurrentPage = _searchPage;
    }

    [RelayCommand]
    private void ShowVibesSection()
    {
        SetSection(vibes: true);
        // Reopens the vibe that was open before, else the first one.
        if (Vibes.FirstOrDefault(v => v.IsActive) is { } open) ShowVibe(open);
        else if (Vibes.FirstOrDefault() is { } first) ShowVibe(first);
        else CurrentPage = _vibesPage; // empty state: no vibes yet
    }

    [RelayCommand]
    private void ShowVibe(VibeNavItemViewModel item)
    {
        if (item is null) return;
        foreach (var v in Vibes) v.IsActive = v == item;
        var groupChannels = _curation.Groups
            .Where(g => item.Vibe.GroupKeys.Contains(g.Key))
            .SelectMany(g => g.ChannelIds);
        // Direct channels and group channels are merged without duplicates. For example, direct
        // [a,b] plus a group holding [b,c] gives 3 channels.
        var channelIds = item.Vibe.ChannelIds.Concat(groupChannels).Distinct(StringComparer.Ordinal).ToList();
        var sourceKeys = item.Vibe.SourceKeys;
        string stats = $"{channelIds.Count} channels · {sourceKeys.Count} sources, freshest first";
        CurrentPage = _vibesPage;
        _ = _vibesPage.ShowVibeAsync(item.Vibe.Title, stats, channelIds, sourceKeys);
    }

    [RelayCommand]
    private void ShowAll()
    {
        SetActiveVideos(all: true);
        _feedPage.ShowChannels("All videos", null);
        CurrentPage = _feedPage;
    }

    [RelayCommand]
    private void ShowUngrouped()
    {
        SetActiveVideos(ungrouped: true);
        _feedPage.ShowChannels("Ungrouped", _curation.Ungrouped);
        CurrentPage = _feedPage;
    }

    [RelayCommand]
    private void ShowGroup(GroupNavItemViewModel item)
    {
        if (item is null) return;
        SetActiveVideos(group: item);
        _feedPage.ShowChannels(item.Title, item.Group.ChannelIds);
        CurrentPage = _feedPage;
    }

    // Curation hands out new lists on every change, so an open Ungrouped or group list is re-shown
    // from the current ones (members and title); ALL just reloads.
    private Task ReloadFeedPageAsync()
    {
        if (IsUngroupedActive) return _feedPage.ShowChannels("Ungrouped", _curation.Ungrouped);
        if (Groups.FirstOrDefault(g => g.IsActive) is { } item && _curation.Groups.FirstOrDefault(g => g.Key == item.Group.Key) is { } group)
            return _feedPage.ShowChannels(group.Title, group.ChannelIds);
        return _feedPage.ReloadAsync();
    }

    [RelayCommand]
    private void ShowAllInSection()
    {
        if (CurrentSection is not { } section) return;
        SetActiveSource(section, allActive: true);
        _postsPage.ShowSources(section.AllLabel, section.Sources.Select(s => s.SourceId).ToList());
        CurrentPage = _postsPage;
    }

    [RelayCommand]
    private void ShowSource(SourceNavItemViewModel item)
    {
        if (item is null || CurrentSection is not { } section) return;
        SetActiveSource(section, source: item);
        _postsPage.ShowSources(item.Title, [item.SourceId]);
        CurrentPage = _postsPage;
    }

    // Best-effort downloads of post artwork into the on-disk cache, newest
    // first, so the post images load from disk next session.
    private async Task PrefetchPostImagesAsync()
    {
        try
        {
            // The sections are read once on the calling thread. Up to 50 newest posts per section
            // are queried on the pool, and repeated image URLs are fetched once.
            var sections = _curation.Sections;
            var urls = await Task.Run(() => sections.SelectMany(s => _store.QueryPosts(new PostQuery
            {
                SourceIds = [.. s.Sources.Select(x => x.Key)],
                PageSize = 50
            })).Select(p => p.ImageUrl).OfType<string>().Distinct().ToList());
            await _thumbs.PrefetchAsync(urls);
        }
        catch (Exception ex)
        {
            DoomLog.Warn($"image prefetch failed: {ex.Message}");
        }
    }

    [RelayCommand]
    private Task RefreshAsync() => RefreshCoreAsync(forceVideos: true);

    private async Task<PollSummary> PollPostsAsync()
    {
        var summary = await _rssPoller.PollAllAsync();
        RefreshBadges();
        // The posts page reloads only while no post is open. The image prefetch runs only when
        // this cycle brought new items, and is not awaited.
        if (CurrentPage == _postsPage && _postsPage.SelectedPost is null) await _postsPage.ReloadAsync();
        if (CurrentPage == _overviewPage) await _overviewPage.RefreshAsync();
        if (summary.NewItems > 0) _ = PrefetchPostImagesAsync();
        return summary;
    }
    private async Task RefreshCoreAsync(bool forceVideos)
    {
        // Guards against overlapping cycles. The timer tick and the Summon button both start
        // cycles without awaiting them, so a tick that lands mid-sweep simply returns here.
        if (IsPolling) return;
        IsPolling = true;
        try
        {
            bool pollVideos = forceVideos || DateTimeOffset.UtcNow - _lastVideoPoll >= VideoPollInterval;
            _pollLog.Add("SYS", "cycle", PollEventKind.Cycle, (forceVideos ? "poll cycle started (manual/startup)" : "auto poll cycle started") + (pollVideos ? " — videos + sources" : " — sources only"));
            // Sources are polled every cycle, alongside the (less frequent) video sweep.
            var rssTask = PollPostsAsync();
            PollSummary? videos = null;
            if (pollVideos)
            {
                // Streamed during the poll: the counters climb live from the
                // status line and the open pages re-read the database on a
                // throttle, so far-down channels' uploads surface while the
                // sweep is still on its way to them.
                var lastMidPollRefresh = DateTimeOffset.MinValue;
                // Reports still queued when the sweep returns must not overwrite the summary line.
                var swept = false;
                // Progress<T> calls the handler on the context captured at construction. This runs
                // from the UI thread, so the status and reload calls below run there as well.
                var progress = new Progress<PollProgress>(p =>
                {
                    if (swept) return;
                    PollStatus = $"polling {p.Done}/{p.Total}…";
                    // Throttle: the status text updates on every report, but badges and page
                    // reloads happen at most once per 10 s. lastMidPollRefresh starts at MinValue,
                    // so the first report always refreshes.
                    if (DateTimeOffset.UtcNow - lastMidPollRefresh < TimeSpan.FromSeconds(10)) return;
                    lastMidPollRefresh = DateTimeOffset.UtcNow;
                    RefreshBadges();
                    if (CurrentPage == _feedPage && _feedPage.SelectedVideo is null)
                        _ = _feedPage.ReloadAsync();
                    else if (CurrentPage == _overviewPage)
                        _ = _overviewPage.RefreshAsync();
                });
                videos = await _videoPoller.PollAllAsync(progress);
                swept = true;
                // Stamped only after the sweep returns. If PollAllAsync throws, the stamp keeps
                // its old value and the next tick sweeps videos again.
                _lastVideoPoll = DateTimeOffset.UtcNow;
            }
            var posts = await rssTask;

            // Polled and NotModified both count as reached feeds. For example, 0 polled, 0
            // not-modified and 5 errors reads "poll failed — 5 unreachable", while an empty follow
            // list with no errors still shows the normal "0 new" line.
            int errors = (videos?.Errors ?? 0) + posts.Errors;
            // A wholly dead cycle (every feed/channel refused) reads as trouble, not "0 new items".
            if ((videos?.Polled ?? 0) + posts.Polled + (videos?.NotModified ?? 0) + posts.NotModified == 0 && errors > 0)
                PollStatus = $"{DateTime.Now:HH:mm}  ·  poll failed — {errors} unreachable (offline?)";
            else
            {
                // On sources-only cycles the video part is left out, e.g. "14:05  ·  12 new posts
                // ·  1 error" versus "14:05  ·  3 new videos  ·  12 new posts".
                string vids = videos is null ? "" : $"  ·  {videos.NewItems} new videos";
                PollStatus = $"{DateTime.Now:HH:mm}{vids}  ·  {posts.NewItems} new posts" + (errors > 0 ? $"  ·  {errors} error{(errors == 1 ? "" : "s")}" : "");
            }
            RefreshBadges();
            if (pollVideos && CurrentPage == _feedPage && _feedPage.SelectedVideo is null) await _feedPage.ReloadAsync();
            if (pollVideos && CurrentPage == _overviewPage) await _overviewPage.RefreshAsync();
            // API extras run only on video cycles and only with a configured API key.
            if (pollVideos && _api.IsConfigured)
            {
                // Channels that errored in the sweep retry over the API, capped per cycle.
                var errored = _store.GetChannels(activeOnly: true)
                    .Where(c => c.ErrorCount > 0 && !c.Dead && !c.Dormant).Take(700).ToList();
                if (errored.Count > 0)
                {
                    PollStatus = $"sweeping {errored.Count} failing channels via API…";
                    var (chans, fresh) = await _api.PollChannelsViaApiAsync(errored);
                    // Replaces the cycle summary line and reuses the post count from the RSS poll,
                    // so that figure is not lost.
                    PollStatus = $"{DateTime.Now:HH:mm}  ·  API sweep: {fresh} new videos ({chans} channels)"
                               + $"  ·  {posts.NewItems} new posts";
                    RefreshBadges();
                    if (CurrentPage == _feedPage && _feedPage.SelectedVideo is null) await _feedPage.ReloadAsync();
                    if (CurrentPage == _overviewPage) await _overviewPage.RefreshAsync();
                }
                // Enrich pending videos each cycle, capped.
                if (await _api.EnrichPendingAsync(2000) > 0) RefreshBadges();
                // Weekly: audit the followed channels.
                if (_settings.Current.LastChannelAudit is not { } last || DateTimeOffset.UtcNow - last > TimeSpan.FromDays(7))
                {
                    await _api.AuditChannelsAsync();
                    // The stamp is written only after the audit returns. If the audit throws, the
                    // catch below skips it and the next video cycle tries again. A null stamp
                    // means the audit has never run, so it runs now.
                    _settings.Current.LastChannelAudit = DateTimeOffset.UtcNow;
                    _settings.Save();
                }
                // Monthly: re-probe Dormant channels for returns.
                if (_settings.Current.LastDormantRescan is not { } lastDormant || DateTimeOffset.UtcNow - lastDormant > TimeSpan.FromDays(30))
                {
                    await _api.RescanDormantAsync();
                    // Same rule as the audit: stamped only after the rescan completes, and a null
                    // stamp runs it at once.
                    _settings.Current.LastDormantRescan = DateTimeOffset.UtcNow;
                    _settings.Save();
                }
            }
            else if (pollVideos && _settings.Current.ClassifyShorts)
            {
                // Without the API: classify pending videos as shorts, capped per cycle.
                if (await _shorts.ClassifyPendingAsync(7, 100) > 0) RefreshBadges();
            }
            // Doom decay (monthly): prune old videos, posts and thumbnails, and log the outcome.
            if (_settings.Current.LastPrune is not { } lastPrune || DateTimeOffset.UtcNow - lastPrune > TimeSpan.FromDays(30))
            {
                // Pruning sits outside the pollVideos gate, so it can run on any cycle once 30
                // days have passed. It runs on the thread pool to keep the UI responsive during
                // deletion.
                var pruned = await Task.Run(() => _retention.PruneNow(DateTimeOffset.UtcNow));
                _settings.Current.LastPrune = DateTimeOffset.UtcNow;
                _settings.Save();
                _pollLog.Add("SYS", "decay", PollEventKind.Cycle,
                    $"doom decay: {pruned.Videos} videos, {pruned.Posts} posts, {pruned.Thumbnails} thumbnails removed");
                if (pruned.Videos + pruned.Posts > 0) RefreshBadges();
            }
            _pollLog.Add("SYS", "cycle", PollEventKind.Cycle, "poll cycle finished");
        }
        catch (Exception ex)
        {
            PollStatus = $"poll failed: {ex.Message}";
            DoomLog.Error("poll cycle failed", ex);
        }
        finally
        {
            IsPolling = false;
        }
    }

    private void SyncSources()
    {
        _store.SyncSources(_curation.Sources.Select(s => (s.Key, s.Section, s.Title, s.FeedUrl, s.Homepage)).ToList());
    }

    // The curation file is the follow list: title, channel page and group membership all
    // come from it. Synced only while it carries the required Videos section — wiped or
    // still-invalid files keep the last good state.
    private void SyncChannels()
    {
        // An unreadable file or one missing its Videos section returns early. Otherwise
        // SyncChannels would treat it as an empty follow list and deactivate every channel.
        if (_curation.LastError is not null || !_curation.HasVideosSection) return;
        var channels = _curation.AllChannelIds
            .Select(id => (id, _curation.ChannelTitle(id), YouTubeUrls.Channel(id)))
            .ToList();
        var result = _store.SyncChannels(channels);
        if (result.Added > 0 || result.Deactivated > 0)
            DoomLog.Info($"curation sync: {result.Added} followed, {result.Deactivated} unfollowed — the file is the follow list");
    }

    // The group nav is rebuilt from the curation file, keeping the active group highlighted.
    private void RebuildGroupNav()
    {
        // The active key is taken before Clear, because the new nav items are fresh instances
        // matched back by key.
        string? active = Groups.FirstOrDefault(g => g.IsActive)?.Group.Key;
        Groups.Clear();
        foreach (var g in _curation.Groups.OrderBy(g => g.Title, StringComparer.OrdinalIgnoreCase))
            Groups.Add(new GroupNavItemViewModel(g) { IsActive = g.Key == active });
        RebuildFollowGroups();
    }

    // The Summon → Channel group picker: "Ungrouped", the groups by name, then
    // "New group…"; the previous pick is kept while it still exists.
    private void RebuildFollowGroups()
    {
        // A pending "New group…" pick is not carried over: it counts as no key and falls back to
        // "Ungrouped" below.
        string? selectedKey = SelectedFollowGroup is { IsNew: false } sel ? sel.Key : null;
        FollowGroups.Clear();
        FollowGroups.Add(new FollowGroupOption(null, "Ungrouped", IsNew: false));
        foreach (var g in _curation.Groups.OrderBy(g => g.Title, StringComparer.OrdinalIgnoreCase))
            FollowGroups.Add(new FollowGroupOption(g.Key, g.Title, IsNew: false));
        FollowGroups.Add(new FollowGroupOption(null, "New group…", IsNew: true));
        // Both "Ungrouped" and "New group…" carry a null key, so the !IsNew filter is what sends a
        // null previous key to "Ungrouped" rather than to "New group…". FollowGroups[0] is always
        // "Ungrouped", so the pick never lands on "New group…" and never reopens the textbox.
        SelectedFollowGroup = FollowGroups.FirstOrDefault(o => !o.IsNew && o.Key == selectedKey) ?? FollowGroups[0];
    }

    private void RebuildVibeNav()
    {
        string? active = Vibes.FirstOrDefault(v => v.IsActive)?.Vibe.Key;
        Vibes.Clear();
        foreach (var v in _vibes.Vibes)
            Vibes.Add(new VibeNavItemViewModel(v) { IsActive = v.Key == active });
    }

    private void RebuildSectionNav()
    {
        // Remember what's active before replacing the nav so the "you are here"
        // state survives re-discovery.
        string? activeSection = CurrentSection?.Key;
        string? activeSource = CurrentSection?.Sources.FirstOrDefault(s => s.IsActive)?.SourceId;
        bool activeAll = CurrentSection?.IsAllActive ?? false;
        string? summonSection = SelectedSummonSection?.Key;

        Sections.Clear();
        foreach (var section in _curation.Sections)
        {
            var item = new SectionNavItemViewModel(section.Key, section.Title, section.Icon);
            foreach (var source in section.Sources)
                item.Sources.Add(new SourceNavItemViewModel(source.Key, section.Key, source.Title)
                {
                    IsActive = section.Key == activeSection && source.Key == activeSource
                });
            item.IsActive = section.Key == activeSection;
            item.IsAllActive = section.Key == activeSection && activeAll;
            Sections.Add(item);
        }
        // Re-pointed to the new instance with the same key. It becomes null if the section
        // vanished from the file.
        CurrentSection = Sections.FirstOrDefault(s => s.Key == activeSection);
        // The summon picker lists the same items, so its pick is re-pointed the same way.
        SelectedSummonSection = Sections.FirstOrDefault(s => s.Key == summonSection);
    }

    private void RefreshBadges()
    {
        var watchCounts = _store.UnwatchedCountsByChannel();
        AllUnwatched = watchCounts.Values.Sum();
        // A channel that sits in two groups counts toward both badges. A channel with no unwatched
        // videos contributes 0.
        foreach (var g in Groups) g.Unwatched = g.Group.ChannelIds.Sum(id => watchCounts.GetValueOrDefault(id));
        UngroupedUnwatched = _curation.Ungrouped.Sum(id => watchCounts.GetValueOrDefault(id));
        var unread = _store.UnreadCountsBySource();
        foreach (var section in Sections)
        {
            foreach (var source in section.Sources) source.Unread = unread.GetValueOrDefault(source.SourceId);
            // The section badge is the sum of its sources' unread counts.
            section.Unread = section.Sources.Sum(s => s.Unread);
        }
    }

    private void SetSection(bool overview = false, bool videos = false, bool settings = false, bool pollLog = false, bool relics = false, bool vibes = false, bool search = false, SectionNavItemViewModel section = null)
    {
        // Every flag is assigned on each call, so exactly one top-level section is marked and the
        // others are cleared.
        IsOverviewSection = overview;
        IsVideosSection = videos;
        IsSettingsSection = settings;
        IsPollLogSection = pollLog;
        IsRelicsSection = relics;
        IsVibesSection = vibes;
        IsSearchSection = search;
        foreach (var s in Sections) s.IsActive = s == section;
        CurrentSection = section;
        ManageSourcesMode = false;
        MarkedSourceCount = 0;
        ManageGroupsMode = false;
        GroupPendingRemoval = null;
        ShowSummonForm = false;
        IsCreatingGroup = false;
        SummonInput = "";
        SummonStatus = "";
        // Persisted on every switch. A feed section saves its own key, so InitializeAsync can
        // reopen it. Anything unrecognised falls back to "videos".
        _settings.Current.LastSection = overview ? "overview" : videos ? "videos" : settings ? "settings" : pollLog ? "polllog" : relics ? "relics" : vibes ? "vibes" : search ? "search" : section?.Key ?? "videos";
        _settings.Save();
    }

    private void SetActiveVideos(bool all = false, bool ungrouped = false, GroupNavItemViewModel group = null)
    {
        // Exactly one of ALL, Ungrouped or a single group ends up highlighted.
        IsAllActive = all;
        IsUngroupedActive = ungrouped;
        foreach (var g in Groups) g.IsActive = g == group;
    }

    private static void SetActiveSource(SectionNavItemViewModel section, bool allActive = false, SourceNavItemViewModel source = null)
    {
        // Either the section's ALL row or one source is active, never both.
        section.IsAllActive = allActive;
        foreach (var s in section.Sources) s.IsActive = s == source;
    }
}
