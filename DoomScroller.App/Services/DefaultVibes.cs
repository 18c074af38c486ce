/*
 * Holds the text written out as a new vibes.yaml: one top-level vibes map keyed by slug, where
 * each vibe has a title, an icon, a groups list and a sources list. Every group name here matches
 * a group key under the videos section of DefaultSources.Yaml, and every source entry matches a
 * source slug there.
 */
namespace DoomScroller.App.Services;

/// <summary>
/// Seedable defaults for <c>vibes.yaml</c>.
/// </summary>
public static class DefaultVibes
{
    /// <summary>
    /// The same indentation rule as DefaultSources.Yaml applies: the eight spaces before the
    /// closing delimiter are stripped. The flow form [tech, science] and the block lists parse to
    /// the same YAML sequence type, and [] is an empty one, so a vibe can draw only on groups or
    /// only on sources. The last line is content, so this value has no trailing newline.
    /// </summary>
    public const string Yaml = """
        # DoomScroller vibes — a vague, curated mood cutting across everything.
        # A vibe pulls the latest content from its member YouTube groups (by key from
        # groups.yaml), individual channels (by id) and sources (by key from
        # sources.yaml). A source may belong to many vibes. Hot-reloads on save.

        vibes:
          deep-work:
            title: "Deep Work"
            icon: "terminal"
            groups: [tech, science]
            sources:
              - hn-frontpage
              - hn-best
              - lobsters
              - atp
              - the-verge

          frontier:
            title: "Frontier"
            icon: "sparkle"
            groups: [scifi, science]
            sources:
              - quanta
              - mindscape
              - lex-fridman
              - r-futurology

          arcade:
            title: "Arcade"
            icon: "bolt"
            groups: [gaming]
            sources:
              - r-gaming

          wanderlust:
            title: "Wanderlust"
            icon: "tree"
            groups: [travel]
            sources: []

          the-studio:
            title: "The Studio"
            icon: "nut"
            groups: [design, architecture]
            sources:
              - smashing
              - archdaily
              - kottke

          off-grid:
            title: "Off-Grid"
            icon: "flame"
            groups: [green]
            sources:
              - 99pi

          the-signal:
            title: "The Signal"
            icon: "warning"
            groups: [culture]
            sources:
              - bbc-world
              - guardian-world
              - aljazeera
              - npr-news

          the-vault:
            title: "The Vault"
            icon: "book"
            groups: []
            sources:
              - hardcore-history
              - this-american-life
              - radiolab
              - freakonomics
              - planet-money
        """;
}
