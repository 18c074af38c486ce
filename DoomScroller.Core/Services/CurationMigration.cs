/*
 * Folds the old groups and local-overrides YAML files into the sources file, then renames the old
 * files to backups. Run reads the sources file, merges the old channel groups and comment-derived
 * channel titles, applies the old removals and then the additions, saves, and finally retires both
 * old files. The old files are read through lenient camel-case DTOs that are flattened into simple
 * records before merging. Because the old files are renamed only after a successful save, their
 * presence is what makes IsNeeded report pending work.
 */
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace DoomScroller.Core.Services;

/// <summary>
/// One-time conversion of the old curation files — <c>groups.yaml</c> and
/// <c>sources.local.yaml</c> — into the single sources file. Once the old files have been
/// retired it does nothing.
/// </summary>
public static class CurationMigration
{
    /// <summary>True when there is still something to migrate. Cheap startup check.</summary>
    public static bool IsNeeded(string groupsPath, string localPath)
        => File.Exists(groupsPath) || File.Exists(localPath);

    /// <summary>
    /// Moves the channel groups from the old groups file into the <c>videos</c> section of
    /// <paramref name="sourcesPath"/>, keeps channel titles from its comments, applies the old
    /// local removals and additions to the sections, then retires the old files to
    /// <c>*.pre-curation.bak</c> (never deleted). Returns true if anything ran.
    /// </summary>
    public static bool Run(string sourcesPath, string groupsPath, string localPath)
    {
        // With neither old file present, the sources file is neither read nor rewritten.
        if (!IsNeeded(groupsPath, localPath)) return false;

        var file = CurationProvider.Parse(ReadOrNull(sourcesPath));
        var groups = ReadOrNull(groupsPath);

        if (groups is not null)
        {
            var videos = file.EnsureVideosSection();
            // Seeded with every channel already in the file, so known.Add rejects repeats and each
            // channel lands in at most one group; for example, a channel already grouped under
            // music is skipped when the old file also lists it under news.
            var known = file.AllChannelIds().ToHashSet(StringComparer.Ordinal);
            foreach (var group in ParseOldGroups(groups))
            {
                // A group whose key already exists is reused, and the old title is ignored.
                var g = videos.Groups.FirstOrDefault(x => x.Key == group.Key);
                if (g is null) { g = new CurationProvider.FileModel.Grp { Key = group.Key, Title = group.Title }; videos.Groups.Add(g); }
                foreach (var id in group.Channels.Where(known.Add)) g.Channels.Add(id);
            }
            // TryAdd keeps any title already in the file over one from the comments.
            foreach (var (id, title) in CurationProvider.TitlesFromComments(groups))
                file.ChannelTitles.TryAdd(id, title);
        }

        var local = ReadOrNull(localPath);

        if (local is not null)
        {
            var localData = ParseOldLocal(local);
            // Removals run before additions, and additions skip removed keys too, so a key that is
            // both removed and added ends up absent.
            foreach (var section in file.Sections)
                section.Sources.RemoveAll(s => localData.Removed.Contains(s.Key));
            foreach (var (sectionKey, additions) in localData.Added)
            {
                // An unknown section key creates a new section, for example podcasts titled
                // Podcasts.
                var section = file.Sections.FirstOrDefault(s => s.Key == sectionKey)
                              ?? file.AddSection(sectionKey, Capitalize(sectionKey), "dot");
                foreach (var (key, dto) in additions)
                {
                    if (string.IsNullOrWhiteSpace(dto.Feed) || localData.Removed.Contains(key)) continue;
                    // An existing key in the section wins, and the old entry is not merged into
                    // it.
                    if (section.Sources.Any(s => s.Key == key)) continue;
                    section.Sources.Add(new CurationProvider.FileModel.Src { Key = key, Title = dto.Title ?? key,
                                                  Feed = dto.Feed.Trim(), Homepage = dto.Homepage?.Trim() });
                }
            }
        }

        // If Save throws, the old files stay in place and the next startup attempts the migration
        // again.
        CurationProvider.Save(file, sourcesPath);
        Retire(groupsPath);
        Retire(localPath);
        return true;
    }

    private static void Retire(string path)
    {
        if (!File.Exists(path)) return;
        var bak = path + ".pre-curation.bak";
        // Overwriting replaces any backup left by an earlier run.
        File.Move(path, bak, overwrite: true);
    }

    private static string? ReadOrNull(string path) => File.Exists(path) ? File.ReadAllText(path) : null;

    private static string Capitalize(string s) => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];

    // --- tolerant readers for the previous files' shapes, kept only for migration ---

    private sealed class OldGroupsDto { public Dictionary<string, OldGroupDto>? Groups { get; set; } }
    private sealed class OldGroupDto  { public string? Title { get; set; } public List<string>? Channels { get; set; } }
    private sealed class OldLocalDto
    {
        public List<string>? Removed { get; set; }
        public Dictionary<string, Dictionary<string, OldSourceDto>>? Added { get; set; }
    }
    public sealed class OldSourceDto { public string? Title { get; set; } public string? Feed { get; set; } public string? Homepage { get; set; } }

    private sealed record OldGroup(string Key, string Title, List<string> Channels);
    private sealed record OldLocal(HashSet<string> Removed, Dictionary<string, Dictionary<string, OldSourceDto>> Added);

    /// <summary>
    /// Unmatched properties are ignored so extra keys in the old files do not stop deserialization.
    /// </summary>
    private static IDeserializer Deserializer()
        => new DeserializerBuilder().WithNamingConvention(CamelCaseNamingConvention.Instance)
            .IgnoreUnmatchedProperties().Build();

    private static List<OldGroup> ParseOldGroups(string yaml)
    {
        // A null result, for example from an empty document, yields an empty list.
        var dto = Deserializer().Deserialize<OldGroupsDto>(yaml);
        var groups = new List<OldGroup>();
        foreach (var (key, g) in dto?.Groups ?? new())
        {
            if (g is null) continue;
            // Blank channel entries are dropped, and the rest are trimmed and then deduplicated
            // ordinally.
            var channels = (g.Channels ?? new List<string>()).Where(c => !string.IsNullOrWhiteSpace(c)).Select(c => c.Trim()).Distinct(StringComparer.Ordinal).ToList();
            groups.Add(new OldGroup(key, g.Title ?? key, channels));
        }
        return groups;
    }

    private static OldLocal ParseOldLocal(string yaml)
    {
        var dto = Deserializer().Deserialize<OldLocalDto>(yaml);
        // Blank removal keys are dropped, but the rest are kept untrimmed and match source keys
        // exactly.
        return new OldLocal(
            (dto?.Removed ?? new List<string>()).Where(k => !string.IsNullOrWhiteSpace(k)).ToHashSet(StringComparer.Ordinal),
            dto?.Added ?? new Dictionary<string, Dictionary<string, OldSourceDto>>(StringComparer.Ordinal));
    }
}
