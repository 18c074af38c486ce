using System.Collections.Generic;

namespace DoomScroller.Core.Services;

/// <summary>
/// A feed source defined in user-editable sources.yaml. The <see cref="Key"/>
/// is the stable identifier of the source.
/// </summary>
public sealed record ConfiguredSource(
    string Key,
    string Section,
    string Title,
    string FeedUrl,
    string Homepage);

/// <summary>
/// A named bucket of sources as written in sources.yaml. The <see cref="Key"/>
/// is the stable identifier of the section.
/// <see cref="Icon"/> is a UI glyph name.
/// </summary>
public sealed record SourceSection(
    string Key,
    string Title,
    string Icon,
    IReadOnlyList<ConfiguredSource> Sources);
