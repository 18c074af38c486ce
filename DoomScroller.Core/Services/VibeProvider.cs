using DoomScroller.Core.Models;
using YamlDotNet.RepresentationModel;

namespace DoomScroller.Core.Services;

/// <summary>
/// The vibes file (vibes.yaml): moods that pull groups, channels and sources together. Reloads when
/// the file is saved; a save that does not parse keeps the last good list.
/// </summary>
public sealed class VibeProvider
{
    private readonly string _path;
    private readonly object _gate = new();
    private readonly WatchedFile _watch;
    private string? _lastText;

    public VibeProvider(string path)
    {
        _path = path;
        Load();
        _watch = new WatchedFile(path, () => { if (Load()) Changed?.Invoke(); });
    }

    public event Action? Changed;

    public IReadOnlyList<Vibe> Vibes { get; private set; } = [];

    /// <summary>Why the last read of the file failed; null when it parsed.</summary>
    public string? LastError { get; private set; }

    private bool Load()
    {
        lock (_gate)
        {
            var text = WatchedFile.Read(_path);
            if (text is null || text == _lastText) return false;
            _lastText = text;
            try
            {
                Vibes = Parse(text);
                LastError = null;
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
            }
            return true;
        }
    }

    public static IReadOnlyList<Vibe> Parse(string yaml)
    {
        var vibes = new List<Vibe>();
        if (CurationProvider.Root(yaml) is not { } root || CurationProvider.Child(root, "vibes") is not YamlMappingNode map)
            return vibes;
        foreach (var (k, v) in map.Children)
        {
            var key = CurationProvider.Text(k) ?? "";
            var node = v as YamlMappingNode;
            vibes.Add(new Vibe(key,
                CurationProvider.Str(node, "title") ?? key,
                CurationProvider.Str(node, "icon") ?? "",
                CurationProvider.Items(CurationProvider.Child(node, "groups")),
                CurationProvider.Items(CurationProvider.Child(node, "channels")),
                CurationProvider.Items(CurationProvider.Child(node, "sources"))));
        }
        return vibes;
    }
}
