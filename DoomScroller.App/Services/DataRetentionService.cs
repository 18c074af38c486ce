using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DoomScroller.Core.Services;
using DoomScroller.Core.Storage;

namespace DoomScroller.App.Services;

/// <summary>
/// Applies per-section retention limits (AppSettings.RetentionOverrides): new ingests are
/// suppressed past each section's effective cutoff, PruneNow() trims existing rows, and
/// thumbnails older than the most permissive cutoff are deleted with them. Effective rule:
/// Overrides[sectionKey] ?? RetentionDays; <= 0 = keep everything.
/// </summary>
public sealed class DataRetentionService
{
    public const string VideosKey = "videos";

    private readonly ContentStore _store;
    private readonly CurationProvider _curation;
    private readonly AppSettingsService _settings;
    private Dictionary<string, string> _sectionBySource = new(StringComparer.Ordinal);

    public DataRetentionService(ContentStore store, CurationProvider curation, AppSettingsService settings)
    {
        _store = store;
        _curation = curation;
        _settings = settings;
        RebuildSectionIndex();
        curation.Changed += RebuildSectionIndex;

        store.VideoIngestCutoff = () => CutoffFor(VideosKey, DateTimeOffset.UtcNow);
        store.PostIngestCutoff = sourceId =>
            CutoffFor(_sectionBySource.GetValueOrDefault(sourceId, ""), DateTimeOffset.UtcNow);
    }

    private void RebuildSectionIndex() =>
        _sectionBySource = _curation.Sources.ToDictionary(s => s.Key, s => s.Section, StringComparer.Ordinal);

    public int EffectiveDays(string sectionKey) =>
        _settings.Current.RetentionOverrides.TryGetValue(sectionKey, out var d) ? d : _settings.Current.RetentionDays;

    private DateTimeOffset? CutoffFor(string sectionKey, DateTimeOffset now)
    {
        var days = EffectiveDays(sectionKey);
        return days > 0 ? now.AddDays(-days) : null;
    }

    public PruneOutcome PruneNow(DateTimeOffset now)
    {
        var videoCutoff = CutoffFor(VideosKey, now);
        var videosRemoved = videoCutoff is { } vc ? _store.PruneVideos(vc) : 0;

        // Prune each source's posts at its own section's cutoff.
        var sourceCutoffs = _curation.Sources
            .Select(s => (s.Key, Cutoff: CutoffFor(s.Section, now)))
            .Where(s => s.Cutoff is not null)
            .Select(s => (s.Key, s.Cutoff!.Value))
            .ToList();
        var postsRemoved = sourceCutoffs.Count > 0 ? _store.PrunePosts(sourceCutoffs) : 0;

        return new PruneOutcome(videosRemoved, postsRemoved, PruneThumbnails(now));
    }

    private int PruneThumbnails(DateTimeOffset now)
    {
        // One global thumbs dir, so prune only with the most permissive cutoff present —
        // anything kept anywhere keeps its art. A section with no limit disables pruning.
        var days = _curation.Sections.Select(s => EffectiveDays(s.Key))
            .Append(EffectiveDays(VideosKey)).ToList();
        if (days.Any(d => d <= 0)) return 0;
        if (!Directory.Exists(AppPaths.ThumbsDir)) return 0;

        var cutoff = (now - TimeSpan.FromDays(days.Max())).UtcDateTime;
        var removed = 0;
        foreach (var file in Directory.EnumerateFiles(AppPaths.ThumbsDir, "*.img"))
        {
            try
            {
                if (File.GetLastWriteTimeUtc(file) < cutoff) { File.Delete(file); removed++; }
            }
            catch { /* in use / vanished */ }
        }
        return removed;
    }
}
