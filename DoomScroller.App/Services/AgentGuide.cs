/*
 * Generates a Markdown guide for an automated assistant in the config directory, and provides a
 * short prompt that points there. Write calls Render once and writes the same text to two file
 * names, overwriting whatever was there, so any hand edits are lost on the next call. Render is
 * one static verbatim string with AppPaths.DbFile spliced in at four places, so the guide names
 * the database path of the machine it runs on. SetupPrompt embeds AppPaths.ConfigDir the same way.
 * The class keeps no state, but File.WriteAllText does not create directories, so ConfigDir must
 * exist before Write is called.
 */
namespace DoomScroller.App.Services;

/// The agent guide — rendered into the config directory on every start so it
/// always describes the running version and the current paths.
public static class AgentGuide
{
    /// <summary>
    /// Writes the guide under both file names. Any exception from either write propagates to the
    /// caller, and if the first write fails the second file keeps its previous content.
    /// </summary>
    public static void Write()
    {
        // Renders once and reuses the string, so both files get byte-identical text from a single
        // evaluation of the AppPaths values.
        var text = Render();
        // WriteAllText creates the file or truncates and replaces it, so stale content from an
        // earlier run never survives alongside the new text.
        File.WriteAllText(Path.Combine(AppPaths.ConfigDir, "AGENTS.md"), text);
        // Claude Code reads CLAUDE.md natively; keep it a copy of the same text.
        File.WriteAllText(Path.Combine(AppPaths.ConfigDir, "CLAUDE.md"), text);
    }

    /// The first-launch banner prompt — short on purpose: it says where to
    /// look, and the guide carries the real instructions.
    public static string SetupPrompt() =>
        $"You are setting up DoomScroller, my personal feed reader. Open {AppPaths.ConfigDir} and " +
        "read AGENTS.md — it explains the files, the rules and the workflow. Then interview me " +
        "about what I watch and read, and curate my channels, groups, sources and vibes to my " +
        "liking. The app hot-reloads as you save — I'll be watching it change.";

    /// <summary>
    /// In this verbatim string a doubled quote produces one quote character and backslashes stay
    /// literal. So ""unfollow everything"" renders as "unfollow everything", and """ +
    /// AppPaths.DbFile + @""" renders the path wrapped in quotes. For a path such as /tmp/a b.db
    /// the query lines read sqlite3 "/tmp/a b.db" "SELECT ...", which keeps a path with spaces as
    /// one shell argument. The first splice sits inside backticks and so renders as inline code.
    /// Nothing in this class checks the described YAML layout against how those files are read, so
    /// a schema change needs a matching edit here.
    /// </summary>
    public static string Render() => @"# DoomScroller — agent guide

You are curating a personal feed reader for its owner. This directory is
the whole account: edit the YAML files here and the running app
reorganizes **live** (hot-reload on save — no restart, no build). The app
shows metadata and opens links in the browser; it never plays or embeds.

This file is regenerated at every app start — don't edit it. Durable
notes about the owner's taste belong in `taste.md` (yours to create).

## The one rule

**`sources.yaml` IS the follow list.** A channel or source is followed
iff it appears there — add an entry to follow, remove it to unfollow.
You have full curation power over it: follows, unfollows, grouping,
sections. Unfollowing is gentle by design: the app deactivates, never
deletes — watched history and starred relics wait, and re-adding an id
revives everything. Keep a `videos:` section present even if you empty
its groups; the app refuses to read a missing section as ""unfollow
everything"".

## sources.yaml — every section, group and follow

```yaml
sections:
  videos:
    title: ""Videos""
    groups:
      tech:
        title: ""Tech""
        channels:
          - UCsBjURrPoezykLs9EqgamOA   # Fireship
    ungrouped:
      - UCXuqSBlHAE6Xw-yeJA0Tunw       # Linus Tech Tips
  discussions:
    title: ""Discussions""
    icon: ""chat""
    sources:
      hn-frontpage:
        title: ""Hacker News · Front""
        feed: ""https://hnrss.org/frontpage""
        homepage: ""https://news.ycombinator.com""
```

- The `videos` section holds YouTube channels: opaque `UC…` ids in
  `groups:` buckets or the `ungrouped:` list. Keep the trailing
  `# Name` comments — they're the human-readable names (the app reads
  them too, and refines titles from the feeds on the next poll).
- Every other section holds `sources:` — direct feed URLs (RSS 2.0 /
  Atom). Reddit works via `…/.rss`. Sections render in file order.
- For video sites beyond YouTube (Odysee, PeerTube, Nebula, Vimeo,
  Dailymotion) per-channel RSS exists — derive it from the channel URL,
  e.g. `odysee.com/@Name:x` → `odysee.com/$/rss/@Name:x`,
  `nebula.tv/slug` → `rss.nebula.app/video/channels/slug.rss` — and add
  it as a source in a fitting section.
- The file is seeded once and then the owner's (and yours). The app
  rewrites it only on explicit in-app actions (follow with a group
  pick, group removal, imports) — never behind your back. It rewrites
  whole-file, so don't park unrelated notes in comments; they won't
  survive. `# Name` comments on channel lines do.
- Importing someone's subscriptions? You may curate before it lands:
  drop channels that are obviously defunct or outgrown, and note the
  removals in `taste.md` so they're recoverable.

## vibes.yaml — moods cutting across everything

```yaml
vibes:
  deep-work:
    title: ""Deep Work""
    icon: ""terminal""
    groups: [tech, science]   # group keys from the videos section
    channels: []              # optional extra UC… ids
    sources: [hn-frontpage]   # source keys
```

Icons: chat news book hash mic bolt tree nut terminal sparkle warning
flame dumbbell dot.

## taste.md — your memory of the owner

Create and maintain it: what they like and avoid, decisions made and
*why*, suggestions they rejected. Read it first on every future visit.

## Read-only introspection (SQLite)

The database is `" + AppPaths.DbFile + @"` (WAL — safe to read while the app
runs). **Never write to it** — the file declares intent, the DB holds
the app's operational state (dormant/dead channels, errors, watched);
that division is what keeps a file rewrite from ever corrupting state.
The `sqlite3` CLI may not be installed — get it first if missing
(`winget install SQLite.SQLite` on Windows, `sudo apt install sqlite3`
on Debian/Ubuntu; no root? `apt-get download sqlite3 && dpkg-deb -x
sqlite3_*.deb ~/sqlite3` works unprivileged). Useful queries:

```sh
# every followed channel, for grouping
sqlite3 """ + AppPaths.DbFile + @""" ""SELECT channel_id, title FROM channels WHERE active = 1 ORDER BY title COLLATE NOCASE;""
# what the owner actually watches
sqlite3 """ + AppPaths.DbFile + @""" ""SELECT c.title, COUNT(*) n FROM videos v JOIN channels c ON c.channel_id = v.channel_id WHERE v.watched = 1 GROUP BY c.channel_id ORDER BY n DESC LIMIT 25;""
# current sources as the app sees them
sqlite3 """ + AppPaths.DbFile + @""" ""SELECT section, source_id, title FROM sources WHERE active = 1 ORDER BY section, title;""
```

## Hands off

- `settings.json` is the owner's (API key, UI preferences).
- `subscriptions.csv` is a Takeout import artifact — don't generate or
  edit one; the app folds imports into `sources.yaml` itself.
- The database, always (above).

## House taste (defaults — the owner's answers override)

Substance over polish; practitioners over posers; no tabloids or
clickbait. The app keeps a rolling window (~90 days, ""doom decay"") and
starred relics forever, so favor sources whose *cadence* fits their
section: news rots fast, blogs and podcasts keep. Unfollow freely —
channels the app finds dead or dormant stop costing polls on their own,
but a leaner file is a clearer doom.

## Workflow

1. Read `taste.md` if it exists.
2. Inspect: channel list + watch stats from the DB, the current file.
3. **Interview the owner** — what they watch to learn vs. relax, topics
   to avoid, news appetite, podcast habits. Short questions, their words.
4. Propose the plan (follows/unfollows, groups, source adds/removes,
   vibes). Get a yes.
5. Apply — one coherent rewrite of `sources.yaml` beats many partial
   saves; they're watching the app change live.
6. Record decisions and rejections in `taste.md`.";
}
