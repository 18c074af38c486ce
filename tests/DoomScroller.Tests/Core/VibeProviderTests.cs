/*
 * Checks that VibeProvider maps each vibe key to a title, icon and group, channel and source
 * lists, with empty defaults for an empty mapping. It also checks that the provider reloads when
 * the file is rewritten, and that on a file that fails to parse it sets LastError while keeping
 * the last good vibes.
 */
using DoomScroller.Core.Services;

namespace DoomScroller.Tests.Core;

public sealed class VibeProviderTests
{
    [Fact]
    public void Reads_vibes_reloads_on_save_and_survives_a_broken_file()
    {
        using var dir = new TempDir();
        var path = dir.File("vibes.yaml");
        File.WriteAllText(path, """
            vibes:
              deep-work:
                title: "Deep Work"
                icon: "terminal"
                groups: [tech, science]
                sources:
                  - hn
              bare: {}
            """);
        var vibes = new VibeProvider(path);
        var deep = vibes.Vibes[0];
        Assert.Equal(("deep-work", "Deep Work", "terminal"), (deep.Key, deep.Title, deep.Icon));
        Assert.Equal(["tech", "science"], deep.GroupKeys);
        Assert.Empty(deep.ChannelIds);
        Assert.Equal(["hn"], deep.SourceKeys);
        // An empty vibe takes its key as its title and gets an empty icon.
        Assert.Equal(("bare", ""), (vibes.Vibes[1].Title, vibes.Vibes[1].Icon));

        var changed = 0;
        vibes.Changed += () => Interlocked.Increment(ref changed);
        File.WriteAllText(path, "vibes:\n  solo:\n    title: Solo\n    channels: [UCx]\n");
        // Eventually polls because the reload happens only after the file change is noticed.
        Assert.True(TestData.Eventually(() => vibes.Vibes.Count == 1 && vibes.Vibes[0].Key == "solo"));

        File.WriteAllText(path, "vibes: [oops");
        Assert.True(TestData.Eventually(() => vibes.LastError is not null));
        Assert.Equal("solo", vibes.Vibes.Single().Key);
        Assert.True(changed >= 2);
    }
}
