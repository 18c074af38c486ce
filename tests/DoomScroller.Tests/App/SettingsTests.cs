/*
 * Drives the settings page view model through a started app. Each test opens the page with Open,
 * sets properties or runs commands, then checks both the status text and the settings JSON on
 * disk, so every setter is expected to persist at once. Open must call AppHarness.Start, then
 * InitializeAsync, then the settings section command, in that order, before the page is used.
 * Tests that keep the store dispose it with a using declaration; the burn test has no such
 * declaration and ends with the profile directories deleted.
 */
using Avalonia;
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using DoomScroller.App.Services;
using DoomScroller.App.ViewModels;

namespace DoomScroller.Tests.App;

/// <summary>The settings topics, through the settings page as the App joins it.</summary>
public sealed class SettingsTests
{
    /// <summary>
    /// Returns the store along with the view models so tests can seed or inspect channels directly;
    /// the caller owns its disposal.
    /// </summary>
    private static async Task<(MainWindowViewModel Vm, SettingsPageViewModel Settings, DoomScroller.Core.Storage.ContentStore Store)> Open()
    {
        var vm = AppHarness.Start(out var store);
        await vm.InitializeAsync();
        vm.ShowSettingsSectionCommand.Execute(null);
        return (vm, vm.SettingsPage, store);
    }

    /// <summary>
    /// Reads the file fresh on every call, so an assertion sees what the most recent setter wrote.
    /// </summary>
    private static string SettingsJson() => File.ReadAllText(AppPaths.SettingsFile);

    [AvaloniaFact]
    public async Task Theme_applies_live_and_zoom_asks_for_a_restart()
    {
        var (_, settings, store) = await Open();
        using var _ = store;
        // Picking a theme swaps the application resources right away: the accent brush is read
        // from Application.Current straight after, with no restart.
        settings.SelectedTheme = settings.Themes.Single(t => t.Key == "blood");
        Assert.Equal(Color.Parse("#FF4B57"), ((ISolidColorBrush)Application.Current!.Resources["DoomAccentBrush"]!).Color);
        Assert.Contains("\"Theme\": \"blood\"", SettingsJson());

        // Zoom is persisted like the theme but only raises a restart flag; setting 125 raises it
        // and going back to 100 clears it, so the flag is recomputed on each change rather than
        // latched.
        settings.ZoomPercent = 125;
        Assert.True(settings.ZoomNeedsRestart);
        Assert.Contains("\"ZoomPercent\": 125", SettingsJson());
        settings.ZoomPercent = 100;
        Assert.False(settings.ZoomNeedsRestart);
    }

    [AvaloniaFact]
    public async Task Api_key_is_saved_trimmed_and_api_actions_need_one()
    {
        var (_, settings, store) = await Open();
        using var _ = store;
        settings.SelectTopicCommand.Execute(settings.Topics.Single(t => t.Key == "api"));
        // A key of only spaces counts as no key: testing reports "no key set", and the audit and
        // rescan commands each refuse with their own status.
        settings.YouTubeApiKey = "   ";
        await settings.TestApiKeyCommand.ExecuteAsync(null);
        Assert.Equal("no key set", settings.ApiKeyStatus);
        await settings.AuditChannelsCommand.ExecuteAsync(null);
        Assert.Equal("audit needs an API key", settings.ApiKeyStatus);
        await settings.RescanDormantCommand.ExecuteAsync(null);
        Assert.Equal("rescan needs an API key", settings.ApiKeyStatus);

        // Surrounding spaces are trimmed before the key is written to the settings JSON.
        settings.YouTubeApiKey = "  AIzaKEY  ";
        Assert.Contains("\"YouTubeApiKey\": \"AIzaKEY\"", SettingsJson());
        settings.ClassifyShorts = true;
        Assert.Contains("\"ClassifyShorts\": true", SettingsJson());
        // With no videos in the store, the classify run reports zero.
        await settings.ClassifyNowCommand.ExecuteAsync(null);
        Assert.Equal("classified 0 videos", settings.ClassifyStatus);
    }

    [AvaloniaFact]
    public async Task Data_topic_reimports_takeout_and_burn_erases_the_profile()
    {
        var (vm, settings, store) = await Open();
        Assert.Equal(AppPaths.SourcesFile, settings.SourcesPath);
        // Reimport looks for subscriptions.csv in the config directory; when none is present, the
        // status begins with a not-found message.
        await settings.ReimportCommand.ExecuteAsync(null);
        Assert.StartsWith("no subscriptions.csv found", settings.ImportStatus);

        // A one-row takeout CSV with its header line; reimporting it adds one channel and reports
        // added, updated and deactivated counts plus the active total.
        File.WriteAllText(Path.Combine(AppPaths.ConfigDir, "subscriptions.csv"),
            "Channel Id,Channel Url,Channel Title\nUCtakeouttakeouttakeout1,http://y,Takeout One\n");
        await settings.ReimportCommand.ExecuteAsync(null);
        Assert.Equal("1 added, 0 updated, 0 deactivated (1 active)", settings.ImportStatus);
        Assert.Contains(store.GetChannels(), c => c.Title == "Takeout One");
        // Runs queued UI-thread work so anything the import posted finishes before the profile is
        // burned.
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();

        // Burn needs two executions: the first only arms it and cancel disarms it. The next two
        // calls arm and then fire, deleting the config and data directories and leaving the status
        // empty.
        settings.BurnCommand.Execute(null);
        Assert.True(settings.BurnArmed);
        settings.CancelBurnCommand.Execute(null);
        Assert.False(settings.BurnArmed);
        settings.BurnCommand.Execute(null);
        settings.BurnCommand.Execute(null);
        Assert.False(Directory.Exists(AppPaths.ConfigDir));
        Assert.False(Directory.Exists(AppPaths.DataDir));
        Assert.Equal("", settings.BurnStatus);
    }

    [AvaloniaFact]
    public async Task Decay_sliders_link_unlink_and_the_graveyard_lists_dead_and_dormant()
    {
        var (_, settings, store) = await Open();
        using var _ = store;
        settings.SelectTopicCommand.Execute(settings.Topics.Single(t => t.Key == "decay"));
        var videos = settings.RetentionSliders[0];
        var news = settings.RetentionSliders.Single(s => s.Key == "news");
        // IndexOf maps a day value to a slider step. A linked slider follows the first (videos)
        // slider, so moving videos to 30 days carries news to 30 as well.
        videos.StepIndex = RetentionSliderViewModel.IndexOf(30);
        Assert.Equal((30, 30), (videos.Days, news.Days));

        // Once unlinked, news keeps its own 7 days when videos moves to 180. The JSON stores news
        // under its key and the videos value as RetentionDays.
        news.Linked = false;
        news.StepIndex = RetentionSliderViewModel.IndexOf(7);
        videos.StepIndex = RetentionSliderViewModel.IndexOf(180);
        Assert.Equal(7, news.Days);
        Assert.Contains("\"news\": 7", SettingsJson());
        Assert.Contains("\"RetentionDays\": 180", SettingsJson());
        // Decay on an empty store removes nothing and also refreshes the database size text.
        await settings.DecayNowCommand.ExecuteAsync(null);
        Assert.StartsWith("decayed 0 videos", settings.DecayStatus);
        Assert.StartsWith("database:", settings.DbSizeText);

        var channels = store.GetChannels();
        // Needs at least two channels in the store; the graveyard topic then lists the dormant
        // channel before the dead one.
        store.SetChannelsDead([channels[0].ChannelId], true);
        store.SetChannelsDormant([channels[1].ChannelId], true);
        settings.SelectTopicCommand.Execute(settings.Topics.Single(t => t.Key == "graveyard"));
        Assert.Equal(["DORMANT", "DEAD"], settings.Graveyard.Select(g => g.StateText));
    }
}
