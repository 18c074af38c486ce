/*
 * Checks what happens around the app's start and stop: first-run seeding, migration of an older
 * groups file, masking of the API key in the log, per-profile single-instance locking with focus
 * and quit signals, the welcome screen, the skull quips and reopening the last section. Several
 * tests start the app, dispose its store, then start it again on the same profile to see what was
 * saved.
 */
using Avalonia.Headless.XUnit;
using DoomScroller.App.Services;
using DoomScroller.App.ViewModels;

namespace DoomScroller.Tests.App;

/// <summary>Start, lifetime and the welcome and skull, as the program runs them.</summary>
public sealed class LifetimeTests
{
    [AvaloniaFact]
    public void First_start_seeds_files_migrates_old_curation_and_masks_secrets_in_the_log()
    {
        // A random profile name gives each run empty directories, so seeding happens as on a first
        // start.
        AppPaths.UseProfile("first-" + Guid.NewGuid().ToString("N")[..6]);
        Directory.CreateDirectory(AppPaths.ConfigDir);
        // An old-style groups file written before Prepare is what the migration reads.
        File.WriteAllText(AppPaths.GroupsFile, "groups:\n  old:\n    title: Old Group\n    channels: [UColdoldoldoldoldoldold1]\n");
        File.WriteAllText(AppPaths.SettingsFile, """{"YouTubeApiKey":"AIzaSECRETKEY123"}""");

        // Prepare both seeds the defaults and migrates, so the seeded channels and the old one end
        // up together in the sources file.
        var settings = DoomScroller.App.App.Prepare();
        DoomLog.Error("request failed for key=AIzaSECRETKEY123");
        // The log is shut down before its file is read back.
        DoomLog.Shutdown();

        Assert.True(File.Exists(AppPaths.VibesFile));
        Assert.Contains("UColdoldoldoldoldoldold1", File.ReadAllText(AppPaths.SourcesFile));
        Assert.Contains("UC4JX40jDee_tINbkjycV4Sg   # Tech With Tim", File.ReadAllText(AppPaths.SourcesFile));   // seeded, then migrated into
        // The old groups file is renamed to a backup rather than left in place.
        Assert.True(File.Exists(AppPaths.GroupsFile + ".pre-curation.bak") && !File.Exists(AppPaths.GroupsFile));
        Assert.Contains(AppPaths.DbFile, File.ReadAllText(Path.Combine(AppPaths.ConfigDir, "AGENTS.md")));
        Assert.Equal(File.ReadAllText(Path.Combine(AppPaths.ConfigDir, "AGENTS.md")), File.ReadAllText(Path.Combine(AppPaths.ConfigDir, "CLAUDE.md")));
        var log = File.ReadAllText(Directory.GetFiles(DoomLog.LogsDir).Single());
        // The key is cut down to its first three and last three characters in the log, while the
        // loaded settings keep it whole.
        Assert.Contains("AIz***123", log);
        Assert.DoesNotContain("AIzaSECRETKEY123", log);
        Assert.Equal("AIzaSECRETKEY123", settings.Current.YouTubeApiKey);
    }

    [Fact]
    public void One_instance_per_profile_takes_focus_and_quit_requests()
    {
        // The profile name is normalised: lowercased, punctuation dropped and the space turned
        // into a hyphen, so "Solo Run!" becomes solo-run.
        AppPaths.UseProfile(StartupOptions.ResolveProfile(["--profile", "Solo Run!"])!);
        Assert.Equal("solo-run", AppPaths.ProfileName);
        Assert.False(StartupOptions.Parse(["--dev"]).AutoPoll);
        Assert.True(SingleInstance.TryAcquire());
        // A second acquire on the same profile fails, which is how a second launch sees that one
        // is already running.
        Assert.False(SingleInstance.TryAcquire());

        var focused = new ManualResetEventSlim();
        SingleInstance.ListenForFocusRequests(focused.Set);
        // The quit handler releases the lock, which is what SignalQuitAndWait waits for.
        SingleInstance.ListenForQuitRequests(SingleInstance.Release);
        SingleInstance.SignalRunningInstance();
        Assert.True(focused.Wait(TimeSpan.FromSeconds(5)));
        Assert.True(SingleInstance.SignalQuitAndWait(TimeSpan.FromSeconds(5)));

        AppPaths.UseProfile("other");
        // The lock is per profile, so another profile acquires its own. Releasing it leaves
        // nothing held.
        Assert.True(SingleInstance.TryAcquire());
        SingleInstance.Release();
    }

    [AvaloniaFact]
    public async Task Welcome_shows_once_and_the_skull_deals_every_quip_before_repeating()
    {
        var vm = AppHarness.Start(out var store);
        Assert.True(vm.ShowWelcome);
        await vm.DismissWelcomeCommand.ExecuteAsync(null);
        Assert.False(vm.ShowWelcome);
        // The store is disposed before the second start on the same profile, which reads the saved
        // welcome state.
        store.Dispose();
        var again = AppHarness.Start(out store, AppPaths.ProfileName);
        using var _ = store;
        Assert.False(again.ShowWelcome);

        var seen = new HashSet<string>();
        // Exactly as many quips are drawn as exist, and each citation must be new, so none repeats
        // until all have been dealt.
        for (var i = 0; i < SkullQuips.All.Length; i++)
        {
            again.NextQuip();
            Assert.True(seen.Add(again.SkullCitation));
        }
    }

    [AvaloniaFact]
    public async Task The_last_section_opened_reopens_at_the_next_start()
    {
        var vm = AppHarness.Start(out var store);
        await vm.InitializeAsync();
        vm.ShowSectionCommand.Execute(vm.Sections.Single(s => s.Key == "news"));
        // The store is disposed so the next start on this profile reads the stored last section.
        store.Dispose();

        var next = AppHarness.Start(out store, AppPaths.ProfileName);
        using var _ = store;
        await next.InitializeAsync();
        Assert.Equal("news", next.CurrentSection.Key);
        Assert.IsType<PostsPageViewModel>(next.CurrentPage);
    }
}
