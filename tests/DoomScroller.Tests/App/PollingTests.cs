/*
 * Drives whole poll cycles through RefreshCommand on a StandInNetwork, whose Fail table swaps in
 * error responses for chosen URLs. The outcome is read from PollStatus, the store and the poll log
 * page. The tests cover rate limiting and back-off, a second cycle that revalidates, a handler
 * that is always offline, the API-key sweep and enrichment, Shorts probes without a key, retention
 * pruning and the log's counters. Poll log entries arrive in the background, so they are checked
 * through AppHarness.Until.
 */
using System.Net;
using Avalonia.Headless.XUnit;
using DoomScroller.App.Services;
using DoomScroller.App.ViewModels;
using DoomScroller.Core.Models;
using static DoomScroller.Tests.App.StandInNetwork;

namespace DoomScroller.Tests.App;

/// <summary>Polling jobs: the cycle, the API extras, Shorts probes, doom decay and the poll log.</summary>
public sealed class PollingTests
{
    private const string Tim = "UC4JX40jDee_tINbkjycV4Sg";

    [AvaloniaFact]
    public async Task A_cycle_polls_feeds_and_channels_then_revalidates_backs_off_and_defers_429s()
    {
        var net = new StandInNetwork();
        var vm = AppHarness.Start(out var store, network: net);
        using var _ = store;
        await vm.InitializeAsync();
        vm.ShowSectionCommand.Execute(vm.Sections.Single(s => s.Key == "news"));
        // Summoning a feed into news before the first cycle adds one more source to poll.
        vm.ToggleSummonCommand.Execute(null);
        vm.SummonInput = "http://127.0.0.1:9/feed.xml";
        await vm.SummonCommand.ExecuteAsync(null);
        // A 429 response with a Retry-After of twenty minutes. The back-off is expected between
        // eighteen and twenty-one minutes from now, which leaves slack for the time the cycle
        // takes.
        var limited = new HttpResponseMessage(HttpStatusCode.TooManyRequests);
        limited.Headers.RetryAfter = new System.Net.Http.Headers.RetryConditionHeaderValue(TimeSpan.FromMinutes(20));
        net.Fail["https://feeds.bbci.co.uk/news/world/rss.xml"] = limited;

        await vm.RefreshCommand.ExecuteAsync(null);
        // The status is a time followed by counts; the errors part appears only when there were
        // errors, as the pattern for the second cycle shows.
        Assert.Matches(@"^\d\d:\d\d  ·  3 new videos  ·  0 new posts  ·  \d+ errors$", vm.PollStatus);
        Assert.InRange(store.GetSources().Single(s => s.SourceId == "bbc-world").BackoffUntil!.Value - DateTimeOffset.UtcNow,
            TimeSpan.FromMinutes(18), TimeSpan.FromMinutes(21));
        // One channel fails on this network, and its error count rises to one.
        Assert.Equal(1, store.GetChannels().Single(c => c.ChannelId == Tim).ErrorCount);

        // On the second cycle nothing new arrives. The channel that failed is not requested again,
        // while a healthy channel is fetched again and its error count stays zero.
        await vm.RefreshCommand.ExecuteAsync(null);
        Assert.Matches(@"^\d\d:\d\d  ·  0 new videos  ·  0 new posts$", vm.PollStatus);  // the failing ones back off
        Assert.Single(net.Requests, r => r.Contains(Tim));                                  // backing off
        Assert.Equal(2, net.Requests.Count(r => r.Contains("channel_id=" + Fireship)));      // revalidated
        Assert.Equal(0, store.GetChannels().Single(c => c.ChannelId == Fireship).ErrorCount);

        // A handler that throws on every request makes the whole cycle fail, and the status gives
        // a count of what was unreachable.
        var offline = AppHarness.Start(out var offlineStore, network: new FakeHandler(_ => throw new HttpRequestException("offline")));
        using var __ = offlineStore;
        await offline.InitializeAsync();
        await offline.RefreshCommand.ExecuteAsync(null);
        Assert.Matches(@"poll failed — \d+ unreachable \(offline\?\)$", offline.PollStatus);
    }

    [AvaloniaFact]
    public async Task With_an_api_key_failing_channels_are_swept_videos_enriched_and_channels_audited()
    {
        var net = new StandInNetwork();
        // A server error on this channel's feed makes it a failing channel, which the API sweep
        // then fetches using the key.
        net.Fail["https://www.youtube.com/feeds/videos.xml?channel_id=" + Fireship] = new HttpResponseMessage(HttpStatusCode.InternalServerError);
        var vm = AppHarness.Start(out var store, network: net, configure: s => s.Current.YouTubeApiKey = "KEY");
        using var _ = store;
        await vm.InitializeAsync();

        await vm.RefreshCommand.ExecuteAsync(null);
        // The sweep reports the videos it found and across how many channels.
        Assert.Matches(@"API sweep: 2 new videos \(1 channels\)", vm.PollStatus);
        var videos = store.Query(new VideoQuery { ChannelIds = [Fireship, Linus] }).ToDictionary(v => v.VideoId);
        // Enrichment sets IsShort on each video, and the tuple checks all three in one assertion.
        Assert.Equal((true, false, false), (videos["fire0000002"].IsShort!.Value, videos["fire0000001"].IsShort!.Value, videos["linu0000001"].IsShort!.Value));
        var channels = store.GetChannels().ToDictionary(c => c.ChannelId);
        // The audit marks a channel dead from the API answer and records a last-audit time in the
        // settings file.
        Assert.True(channels[Tim].Dead);
        Assert.False(channels[Fireship].Dead || channels[Fireship].Dormant);
        Assert.DoesNotContain("\"LastChannelAudit\": null", File.ReadAllText(AppPaths.SettingsFile));

        // With the quota flag set, the sweep stops before any channel and says so in the poll log.
        net.Data.QuotaExceeded = true;
        await vm.RefreshCommand.ExecuteAsync(null);
        vm.ShowPollLogCommand.Execute(null);
        var log = (PollLogPageViewModel)vm.CurrentPage;
        Assert.True(await AppHarness.Until(() => log.Entries.Any(e => e.Detail.StartsWith("daily quota exhausted — sweep stopped after 0 channels"))));
    }

    [AvaloniaFact]
    public async Task Without_a_key_the_shorts_option_probes_new_videos()
    {
        var net = new StandInNetwork();
        // ClassifyShorts without a key makes the poll probe new videos with a HEAD request to
        // their shorts URL.
        var vm = AppHarness.Start(out var store, network: net, configure: s => s.Current.ClassifyShorts = true);
        using var _ = store;
        await vm.InitializeAsync();
        await vm.RefreshCommand.ExecuteAsync(null);

        var shorts = store.Query(new VideoQuery { ChannelIds = [Fireship, Linus] }).ToDictionary(v => v.VideoId, v => v.IsShort);
        Assert.Equal((true, false, false), (shorts["fire0000002"]!.Value, shorts["fire0000001"]!.Value, shorts["linu0000001"]!.Value));
        Assert.Contains(net.Requests, r => r == "HEAD https://www.youtube.com/shorts/fire0000002");
    }

    [AvaloniaFact]
    public async Task Doom_decay_prunes_after_a_poll_and_keeps_relics()
    {
        var vm = AppHarness.Start(out var store, network: new StandInNetwork(), configure: s => s.Current.RetentionDays = 30);
        using var _ = store;
        await vm.InitializeAsync();
        // The ingest cutoff is lifted so sixty-day-old videos can be inserted, then restored. With
        // thirty days of retention, the video from thirty-one days ago is then rejected and the
        // upsert returns zero.
        var window = store.VideoIngestCutoff;
        store.VideoIngestCutoff = null;
        store.UpsertVideos([new("old1", Fireship, "old", DateTimeOffset.UtcNow.AddDays(-60), "", null),
                            new("old2", Fireship, "old kept", DateTimeOffset.UtcNow.AddDays(-60), "", null)], DateTimeOffset.UtcNow);
        store.VideoIngestCutoff = window;
        // Starring one old video makes it a relic, which the prune keeps.
        store.SetVideoStarred("old2", true);
        Assert.Equal(0, store.UpsertVideos([new("old3", Fireship, "too old", DateTimeOffset.UtcNow.AddDays(-31), "", null)], DateTimeOffset.UtcNow));

        await vm.RefreshCommand.ExecuteAsync(null);

        // After the poll, old1 is pruned and old2 survives through its star, next to the two
        // videos the cycle fetched.
        Assert.Equal(["fire0000001", "fire0000002", "old2"], store.Query(new VideoQuery { ChannelIds = [Fireship] }).Select(v => v.VideoId));
        vm.ShowPollLogCommand.Execute(null);
        var log = (PollLogPageViewModel)vm.CurrentPage;
        Assert.True(await AppHarness.Until(() => log.Entries.Any(e => e.Detail.StartsWith("doom decay: 1 videos"))));
    }

    [AvaloniaFact]
    public async Task The_poll_log_counts_filters_problems_and_clears()
    {
        var vm = AppHarness.Start(out var store, network: new StandInNetwork());
        using var _ = store;
        await vm.InitializeAsync();
        vm.ShowPollLogCommand.Execute(null);
        var log = (PollLogPageViewModel)vm.CurrentPage;
        await vm.RefreshCommand.ExecuteAsync(null);

        Assert.True(await AppHarness.Until(() => log.Entries.Any(e => e.Detail == "poll cycle finished")));
        Assert.Equal(2, log.NewCount);
        var all = log.Entries.Count;
        // ProblemsOnly limits the visible entries to errors. The range check shows that at least
        // three non-error entries were hidden.
        log.ProblemsOnly = true;
        Assert.All(log.Entries, e => Assert.Equal(PollEventKind.Error, e.Kind));
        Assert.InRange(log.Entries.Count, 1, all - 3);
        // Clearing empties the entries and resets every counter.
        log.ClearLogCommand.Execute(null);
        Assert.True(await AppHarness.Until(() => log.Entries.Count == 0 && log.NewCount == 0 && log.ErrorCount == 0));
    }
}
