using System.Text;
using System.Text.RegularExpressions;
using DoomScroller.Core.Models;
using YamlDotNet.RepresentationModel;

namespace DoomScroller.Core.Services;

/// <summary>
/// The curation file (sources.yaml) as the follow list: the videos section holds channel groups
/// and ungrouped channels (names ride the <c># Name</c> comments), every other section holds feed
/// sources. Reloads when the file is saved (a save that does not parse keeps the last good state and
/// sets <see cref="LastError"/>) and rewrites the file whole on the app's own actions.
/// </summary>
public sealed partial class CurationProvider
{
    public const string VideosKey = "videos";

    private readonly string _path;
    private readonly object _gate = new();
    private readonly WatchedFile _watch;
    private FileModel _file = new();
    private string? _lastText;

    public CurationProvider(string path)
    {
        _path = path;
        Load();
        _watch = new WatchedFile(path, () => { if (Load()) Changed?.Invoke(); });
    }

    /// <summary>The follow list changed: the file was saved, or the app changed it. Any thread.</summary>
    public event Action? Changed;

    public IReadOnlyList<ConfiguredSource> Sources { get; private set; } = [];
    public IReadOnlyList<SourceSection> Sections { get; private set; } = [];
    public IReadOnlyList<FeedGroup> Groups { get; private set; } = [];
    public IReadOnlyCollection<string> Ungrouped { get; private set; } = [];
    public IReadOnlyList<string> AllChannelIds { get; private set; } = [];
    public bool HasVideosSection { get; private set; }

    /// <summary>Why the last read of the file failed; null when it parsed.</summary>
    public string? LastError { get; private set; }

    public string? ChannelTitle(string channelId)
    {
        lock (_gate) return _file.ChannelTitles.GetValueOrDefault(channelId);
    }

    /// <summary>Title of the group holding the channel, "Ungrouped", or null when it is not followed.</summary>
    public string? GroupTitleOf(string channelId)
    {
        lock (_gate)
        {
            var videos = _file.Videos;
            if (videos is null) return null;
            if (videos.Groups.FirstOrDefault(g => g.Channels.Contains(channelId)) is { } g) return g.Title;
            return videos.Ungrouped.Contains(channelId) ? "Ungrouped" : null;
        }
    }

    /// <summary>A key made from the title that no section, group or source uses yet.</summary>
    public string UniqueKey(string title)
    {
        lock (_gate)
        {
            var used = _file.Sections.SelectMany(s => s.Groups.Select(g => g.Key).Concat(s.Sources.Select(x => x.Key)).Append(s.Key))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            var slug = string.Join("-", NonWord().Split(title.ToLowerInvariant()).Where(p => p.Length > 0));
            if (slug.Length == 0) slug = "source";
            var key = slug;
            for (var n = 2; used.Contains(key); n++) key = $"{slug}-{n}";
            return key;
        }
    }

    public string AddGroup(string title)
    {
        var key = UniqueKey(title);
        Change(f => f.EnsureVideosSection().Groups.Add(new FileModel.Grp { Key = key, Title = title }));
        return key;
    }

    /// <summary>
    /// Follows a channel into the group (or Ungrouped when null). An already followed channel stays
    /// where it is unless <paramref name="move"/> is set.
    /// </summary>
    public void AddChannel(string channelId, string title, string? groupKey, bool move) => Change(f =>
    {
        var videos = f.EnsureVideosSection();
        if (!string.IsNullOrWhiteSpace(title)) f.ChannelTitles[channelId] = title;
        if (f.AllChannelIds().Contains(channelId))
        {
            if (!move) return;
            RemoveFrom(videos, channelId);
        }
        var group = videos.Groups.FirstOrDefault(g => g.Key == groupKey);
        (group?.Channels ?? videos.Ungrouped).Add(channelId);
    });

    /// <summary>Follows every channel not followed yet into Ungrouped (Takeout import).</summary>
    public void AddChannels(IEnumerable<(string ChannelId, string Title)> channels) => Change(f =>
    {
        var videos = f.EnsureVideosSection();
        var known = f.AllChannelIds().ToHashSet(StringComparer.Ordinal);
        foreach (var (id, title) in channels)
        {
            if (string.IsNullOrWhiteSpace(id) || !known.Add(id)) continue;
            videos.Ungrouped.Add(id);
            if (!string.IsNullOrWhiteSpace(title)) f.ChannelTitles.TryAdd(id, title);
        }
    });

    public void RemoveChannel(string channelId) => Change(f =>
    {
        if (f.Videos is { } videos) RemoveFrom(videos, channelId);
    });

    /// <summary>Removes a group; <paramref name="keep"/> moves its channels to Ungrouped, else they are unfollowed.</summary>
    public void RemoveGroup(string groupKey, bool keep) => Change(f =>
    {
        if (f.Videos is not { } videos || videos.Groups.FirstOrDefault(g => g.Key == groupKey) is not { } group) return;
        videos.Groups.Remove(group);
        if (!keep) return;
        var still = f.AllChannelIds().ToHashSet(StringComparer.Ordinal);
        videos.Ungrouped.AddRange(group.Channels.Where(still.Add));
    });

    public void AddSource(string sectionKey, string key, string title, string feedUrl, string homepage) => Change(f =>
    {
        var section = f.Sections.FirstOrDefault(s => s.Key == sectionKey) ?? f.AddSection(sectionKey, sectionKey, "dot");
        section.Sources.Add(new FileModel.Src { Key = key, Title = title, Feed = feedUrl, Homepage = homepage });
    });

    public void RemoveSource(string key) => Change(f =>
    {
        foreach (var section in f.Sections) section.Sources.RemoveAll(s => s.Key == key);
    });

    private static void RemoveFrom(FileModel.Section videos, string channelId)
    {
        foreach (var g in videos.Groups) g.Channels.RemoveAll(c => c == channelId);
        videos.Ungrouped.RemoveAll(c => c == channelId);
    }

    /// <summary>Applies an in-app change to the model, writes the file and tells the listeners.</summary>
    private void Change(Action<FileModel> change)
    {
        lock (_gate)
        {
            change(_file);
            _lastText = Save(_file, _path);
            LastError = null;   // the file just written parses
            Project();
        }
        Changed?.Invoke();
    }

    private bool Load()
    {
        lock (_gate)
        {
            var text = WatchedFile.Read(_path);
            // A vanished file (an editor mid-save, or a delete) keeps the last state.
            if (text == _lastText || (text is null && _lastText is not null)) return false;
            _lastText = text;
            try
            {
                _file = Parse(text);
                LastError = null;
                Project();
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
            }
            return true;
        }
    }

    /// <summary>Publishes fresh read-only views of the model (readers on other threads see whole lists).</summary>
    private void Project()
    {
        var videos = _file.Videos;
        HasVideosSection = videos is not null;
        Groups = videos?.Groups.Select(g => new FeedGroup(g.Key, g.Title, g.Channels.Distinct().ToList())).ToList() ?? [];
        Ungrouped = videos?.Ungrouped.Distinct().ToList() ?? [];
        AllChannelIds = _file.AllChannelIds().ToList();
        Sections = _file.Sections.Where(s => s.Key != VideosKey)
            .Select(s => new SourceSection(s.Key, s.Title, s.Icon,
                s.Sources.Select(x => new ConfiguredSource(x.Key, s.Key, x.Title, x.Feed, x.Homepage ?? "")).ToList()))
            .ToList();
        Sources = Sections.SelectMany(s => s.Sources).ToList();
    }

    // ---------------------------------------------------------------- the file

    /// <summary>Reads the file's text into a model; null or blank text gives an empty model. Throws on bad YAML.</summary>
    public static FileModel Parse(string? yaml)
    {
        var file = new FileModel();
        if (Root(yaml) is not { } root) return file;
        if (Child(root, "sections") is YamlMappingNode sections)
        {
            foreach (var (k, v) in sections.Children)
            {
                var key = Text(k) ?? "";
                var node = v as YamlMappingNode;
                var section = file.AddSection(key, Str(node, "title") ?? key, Str(node, "icon") ?? "");
                if (Child(node, "groups") is YamlMappingNode groups)
                {
                    foreach (var (gk, gv) in groups.Children)
                    {
                        var groupKey = Text(gk) ?? "";
                        var group = new FileModel.Grp { Key = groupKey, Title = Str(gv as YamlMappingNode, "title") ?? groupKey };
                        group.Channels.AddRange(Items(Child(gv as YamlMappingNode, "channels")));
                        section.Groups.Add(group);
                    }
                }
                section.Ungrouped.AddRange(Items(Child(node, "ungrouped")));
                if (Child(node, "sources") is YamlMappingNode sources)
                {
                    foreach (var (sk, sv) in sources.Children)
                    {
                        var sourceKey = Text(sk) ?? "";
                        var src = sv as YamlMappingNode;
                        if (Str(src, "feed") is not { Length: > 0 } feed) continue;
                        section.Sources.Add(new FileModel.Src
                        {
                            Key = sourceKey, Title = Str(src, "title") ?? sourceKey, Feed = feed.Trim(), Homepage = Str(src, "homepage")?.Trim(),
                        });
                    }
                }
            }
        }
        foreach (var (id, title) in TitlesFromComments(yaml!)) file.ChannelTitles.TryAdd(id, title);
        return file;
    }

    /// <summary>Channel titles from list lines such as <c>- UC…   # Name</c>.</summary>
    public static IEnumerable<(string id, string title)> TitlesFromComments(string yaml) =>
        CommentLine().Matches(yaml).Select(m => (m.Groups[1].Value, m.Groups[2].Value.Trim()));

    /// <summary>Writes the model whole (temp file, then moved over the target) and returns the text written.</summary>
    public static string Save(FileModel file, string path)
    {
        var sb = new StringBuilder();
        sb.Append("# DoomScroller curation — this file IS the follow list. Hot-reloads on save;\n")
          .Append("# the app rewrites it whole on your in-app actions (keep names in # comments).\n\n")
          .Append("sections:\n");
        foreach (var s in file.Sections)
        {
            sb.Append($"  {Key(s.Key)}:\n    title: {Quote(s.Title)}\n");
            if (s.Icon.Length > 0) sb.Append($"    icon: {Quote(s.Icon)}\n");
            if (s.Key == VideosKey || s.Groups.Count > 0 || s.Ungrouped.Count > 0)
            {
                sb.Append(s.Groups.Count == 0 ? "    groups: {}\n" : "    groups:\n");
                foreach (var g in s.Groups)
                {
                    sb.Append($"      {Key(g.Key)}:\n        title: {Quote(g.Title)}\n");
                    AppendChannels(sb, file, "        channels:", g.Channels, "          ");
                }
                if (s.Ungrouped.Count > 0) AppendChannels(sb, file, "    ungrouped:", s.Ungrouped, "      ");
            }
            if (s.Key != VideosKey)
            {
                sb.Append(s.Sources.Count == 0 ? "    sources: {}\n" : "    sources:\n");
                foreach (var x in s.Sources)
                {
                    sb.Append($"      {Key(x.Key)}:\n        title: {Quote(x.Title)}\n        feed: {Quote(x.Feed)}\n");
                    if (!string.IsNullOrEmpty(x.Homepage)) sb.Append($"        homepage: {Quote(x.Homepage)}\n");
                }
            }
            sb.Append('\n');
        }
        var text = sb.ToString();
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, text);
        File.Move(tmp, path, overwrite: true);
        return text;
    }

    private static void AppendChannels(StringBuilder sb, FileModel file, string head, List<string> ids, string indent)
    {
        if (ids.Count == 0) { sb.Append(head).Append(" []\n"); return; }
        sb.Append(head).Append('\n');
        foreach (var id in ids.Distinct())
        {
            sb.Append(indent).Append("- ").Append(id);
            if (file.ChannelTitles.TryGetValue(id, out var title) && title.Length > 0)
                sb.Append("   # ").Append(title.ReplaceLineEndings(" "));
            sb.Append('\n');
        }
    }

    private static string Key(string key) => PlainKey().IsMatch(key) ? key : Quote(key);

    private static string Quote(string value) =>
        "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"").ReplaceLineEndings(" ") + "\"";

    // ---------------------------------------------------------------- YAML helpers (shared with VibeProvider)

    internal static YamlMappingNode? Root(string? yaml)
    {
        if (string.IsNullOrWhiteSpace(yaml)) return null;
        var stream = new YamlStream();
        stream.Load(new StringReader(yaml));
        return stream.Documents.Count > 0 ? stream.Documents[0].RootNode as YamlMappingNode : null;
    }

    internal static YamlNode? Child(YamlMappingNode? node, string key) =>
        node is not null && node.Children.TryGetValue(new YamlScalarNode(key), out var child) ? child : null;

    internal static string? Text(YamlNode? node) => (node as YamlScalarNode)?.Value;

    internal static string? Str(YamlMappingNode? node, string key) => Text(Child(node, key));

    /// <summary>The non-blank scalars of a sequence, trimmed; anything else gives an empty list.</summary>
    internal static List<string> Items(YamlNode? node) =>
        (node as YamlSequenceNode)?.Children.Select(Text).Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s!.Trim()).ToList() ?? [];

    [GeneratedRegex(@"^\s*-\s*(UC[0-9A-Za-z_-]{22})\s*#\s*(.+?)\s*$", RegexOptions.Multiline)]
    private static partial Regex CommentLine();

    [GeneratedRegex(@"[^\p{L}\p{Nd}]+")]
    private static partial Regex NonWord();

    [GeneratedRegex(@"^[A-Za-z0-9_][A-Za-z0-9_.-]*$")]
    private static partial Regex PlainKey();

    /// <summary>The curation file as an editable model, in file order.</summary>
    public sealed class FileModel
    {
        public List<Section> Sections { get; } = [];

        /// <summary>Channel titles by id, from the <c># Name</c> comments and in-app follows.</summary>
        public Dictionary<string, string> ChannelTitles { get; } = new(StringComparer.Ordinal);

        public Section? Videos => Sections.FirstOrDefault(s => s.Key == VideosKey);

        public Section EnsureVideosSection()
        {
            if (Videos is { } videos) return videos;
            var section = new Section { Key = VideosKey, Title = "Videos" };
            Sections.Insert(0, section);
            return section;
        }

        /// <summary>Every followed channel id, groups first, without repeats.</summary>
        public IEnumerable<string> AllChannelIds() =>
            Videos is { } v ? v.Groups.SelectMany(g => g.Channels).Concat(v.Ungrouped).Distinct(StringComparer.Ordinal) : [];

        public Section AddSection(string key, string title, string icon)
        {
            var section = new Section { Key = key, Title = title, Icon = icon };
            Sections.Add(section);
            return section;
        }

        public sealed class Section
        {
            public string Key { get; set; } = "";
            public string Title { get; set; } = "";
            public string Icon { get; set; } = "";
            public List<Grp> Groups { get; } = [];
            public List<string> Ungrouped { get; } = [];
            public List<Src> Sources { get; } = [];
        }

        public sealed class Grp
        {
            public string Key { get; set; } = "";
            public string Title { get; set; } = "";
            public List<string> Channels { get; } = [];
        }

        public sealed class Src
        {
            public string Key { get; set; } = "";
            public string Title { get; set; } = "";
            public string Feed { get; set; } = "";
            public string? Homepage { get; set; }
        }
    }
}
