/*
 * Works out where the app's settings, database and cache files live, and can nest all of them
 * under a named profile. Three root folders are computed once, when the class is first used. Every
 * directory and file path after that is rebuilt on each read from those roots plus the current
 * profile, so calling UseProfile changes every path returned afterwards. Callers are expected to
 * call UseProfile first, then EnsureCreated, then SeedFromWorkingDirectory, because the seeding
 * writes into ConfigDir and needs that folder to exist already. PurgeAll deletes the directories
 * that belong to whichever profile is current.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
namespace DoomScroller.App.Services;
/// <summary>
/// Where DoomScroller keeps its three kinds of state, in the platform-correct
/// places: a portable appdata folder on Windows, the XDG base directories on
/// Linux (~/.config, ~/.local/share, ~/.cache).
///   - Config  = what you curated by hand: settings, groups.yaml, sources, vibes.
///   - Data    = accumulated state: the SQLite database.
///   - Cache   = rebuildable artifacts: thumbnails.
/// </summary>
public static class AppPaths
{
    // A profile isolates the whole lot (config + data + cache) per codename —
    // empty means the plain default.
    private static string _profile = "";

    /// <summary>
    /// Stores the slugged form of the name, so "  My Work!! " becomes "my-work". A null, blank or
    /// all-symbol name slugs to "", which switches back to the default layout with no profile
    /// folder.
    /// </summary>
    public static void UseProfile(string name) => _profile = Slug(name);

    /// <summary>
    /// Returns null for the default profile rather than "", so callers can test for a profile with
    /// a simple null check.
    /// </summary>
    public static string? ProfileName =>
        _profile.Length == 0 ? null : _profile;

    // Root dirs are platform/XDG truths; the profile scopes beneath them so
    // one profile's purge can never touch another's.
    private static string ConfigRoot { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), "doomscroller");
    /// <summary>
    /// Uses the local, non-roaming application data folder for the database.
    /// SpecialFolderOption.DoNotVerify returns the path even when the folder does not exist yet.
    /// </summary>
    private static string DataRoot { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "doomscroller");
    /// <summary>
    /// Three cases, checked in order. If XDG_CACHE_HOME is set and not empty, it wins on every OS,
    /// giving "$XDG_CACHE_HOME/doomscroller". Otherwise, on Linux the path is
    /// "~/.cache/doomscroller". Otherwise it is "doomscroller/cache" under local application data,
    /// which places the cache inside DataRoot.
    /// </summary>
    private static string CacheRoot { get; } = Environment.GetEnvironmentVariable("XDG_CACHE_HOME") is { Length: > 0 } x ? Path.Combine(x, "doomscroller") : OperatingSystem.IsLinux() ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile, Environment.SpecialFolderOption.DoNotVerify), ".cache", "doomscroller") : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "doomscroller", "cache");

    /// <summary>
    /// Inserts "profiles/&lt;slug&gt;" under the root, so "/home/u/.config/doomscroller" with
    /// profile "work" becomes "/home/u/.config/doomscroller/profiles/work". With no profile, the
    /// root itself is returned.
    /// </summary>
    private static string Scoped(string root) =>
        _profile.Length == 0 ? root : Path.Combine(root, "profiles", _profile);

    /// <summary>
    /// These properties are recomputed on every read rather than cached. That is why a profile
    /// chosen after the class was loaded still takes effect.
    /// </summary>
    public static string ConfigDir => Scoped(ConfigRoot);
    public static string DataDir => Scoped(DataRoot);
    public static string CacheDir => Scoped(CacheRoot);

    /// <summary>
    /// All the curation and settings files hang off ConfigDir, so each profile gets its own copy of
    /// every one.
    /// </summary>
    public static string SettingsFile => Path.Combine(ConfigDir, "settings.json");
    public static string GroupsFile => Path.Combine(ConfigDir, "groups.yaml");
    public static string SourcesFile => Path.Combine(ConfigDir, "sources.yaml");
    public static string SourcesLocalFile => Path.Combine(ConfigDir, "sources.local.yaml");
    public static string VibesFile => Path.Combine(ConfigDir, "vibes.yaml");
    /// <summary>
    /// The database sits under DataDir and the thumbnails under CacheDir, so clearing the cache
    /// never touches the database.
    /// </summary>
    public static string DbFile => Path.Combine(DataDir, "doomscroller.db");
    public static string ThumbsDir => Path.Combine(CacheDir, "thumbs");

    /// <summary>
    /// Directory.CreateDirectory creates any missing parent folders and does nothing if the folder
    /// already exists, so this is safe to repeat. Creating ThumbsDir also creates CacheDir above
    /// it, which is why CacheDir needs no call of its own.
    /// </summary>
    public static void EnsureCreated()
    {
        Directory.CreateDirectory(ConfigDir);
        Directory.CreateDirectory(DataDir);
        Directory.CreateDirectory(ThumbsDir);
    }

    /// <summary>
    /// First-run seed: if a curation file doesn't exist in the config dir yet,
    /// copy it from where the binary was launched (the app dir) or from CWD.
    /// Never overwrites.
    /// </summary>
    public static void SeedFromWorkingDirectory()
    {
        // Does nothing if the target already exists. Otherwise it copies the first candidate that
        // exists and stops. If no candidate exists, the target is left missing, and the fallback
        // writers below handle that case.
        void Seed(string name, string target)
        {
            if (File.Exists(target)) return;
            foreach (var candidate in SeedCandidates(name))
            {
                // File.Copy is called without overwrite. This relies on the File.Exists check
                // above: it would throw if the target appeared between that check and this copy.
                if (File.Exists(candidate)) { File.Copy(candidate, target); return; }
            }
        }
        // Both candidates for each file come only from the current working directory, as
        // SeedCandidates shows. Sources are seeded before vibes, but neither seed depends on the
        // other.
        Seed("sources.yaml", SourcesFile);
        Seed("vibes.yaml", VibesFile);

        // Everything soft-falls-back, but sources.yaml is THE source of truth
        // now — if none was found anywhere, write a comments-rich minimal
        // starter instead of leaving an empty app. Linux culture: an obvious
        // one-file curation you can open in any editor.
        if (!File.Exists(SourcesFile))
        {
            // Reached only when there is no existing file and no copy was found. WriteAllText
            // needs ConfigDir to exist, so EnsureCreated must already have run. The text is a raw
            // string literal, so its indentation and quotes are written exactly as shown, which
            // keeps the YAML nesting valid.
            File.WriteAllText(SourcesFile, """
# DoomScroller curation — every section, group and follow lives here.
# This file IS the follow list: add an entry to follow, remove it to
# unfollow (history waits in the app; re-adding revives it). The videos
# section holds YouTube channel ids (names ride the # comments); other
# sections hold feeds. Hot-reloads on save. Seeded once, then yours —
# the app only rewrites it on your own actions.

sections:
  videos:
    title: "Videos"
    groups:
      tech:
        title: "Tech"
        channels:
          - UC4JX40jDee_tINbkjycV4Sg   # Tech With Tim
          - UC8ENHE5xdFSwx71u3fDH5Xw   # ThePrimeagen
          - UC9x0AN7BWHpCDHSm9NiJFJQ   # NetworkChuck
          - UCBJycsmduvYEL83R_U4JriQ   # Marques Brownlee
          - UCMiJRAwDNSNzuYeN2uWa0pA   # Mrwhosetheboss
          - UCNzszbnvQeFzObW0ghk0Ckw   # Dave's Garage
          - UCVYamHliCI9rw1tHR1xbkfw   # Dave2D
          - UCWFKCr40YwOZQx8FHU_ZqqQ   # JerryRigEverything
          - UCXGgrKt94gR6lmN4aN3mYTg   # Austin Evans
          - UCXuqSBlHAE6Xw-yeJA0Tunw   # Linus Tech Tips
          - UCddiUEpeqJcYeBxX1IVBKvQ   # The Verge
          - UCsBjURrPoezykLs9EqgamOA   # Fireship
          - UCsTcErHg8oDvUnTzoqsYeNw   # Unbox Therapy
      science:
        title: "Science & Education"
        channels:
          - UC1VLQPn9cYSqx8plbk9RxxQ   # The Action Lab
          - UC6107grRI4m0o2-emgoDnAA   # SmarterEveryDay
          - UC6nSFpj9HTCZ5t-N3Rm3-HA   # Vsauce
          - UC9-y-6csu5WGm29I7JiwpnA   # Computerphile
          - UCEIwxahdLz7bap-VDs9h35A   # Steve Mould
          - UCFhXFikryT4aFcLkLw2LBLA   # NileRed
          - UCHnyfMqiRRG1u-2MsSQLbXA   # Veritasium
          - UCJ0-OtVpF0wOKEqT2Z1HEtA   # ElectroBOOM
          - UCUHW94eEFW7hkUMVaZz4eDg   # minutephysics
          - UCY1kMZp36IQSyNx_9h4mpCg   # Mark Rober
          - UCYO_jab_esuFRV4b17AJtAw   # 3Blue1Brown
          - UCZYTClx2T1of7BRZ86-8fow   # SciShow
          - UCoxcjq-8xIDTYp3uz647V5A   # Numberphile
          - UCsXVk37bltHxD1rDPwtNM8Q   # Kurzgesagt – In a Nutshell
      scifi:
        title: "Science Fiction"
        channels:
          - UC726J5A0LLFRxQ0SZqr2mYQ   # Curious Droid
          - UC7_gcs09iThXybpVgjHZ_7g   # PBS Space Time
          - UCFQMO-YL87u-6Rt8hIVsRjA   # Hello Future Me
          - UCGHZpIpAWJQ-Jy_CeCdXhMA   # Cool Worlds
          - UCYNbYGl89UUowy8oXkipC-Q   # Dr. Becky
          - UCZFipeZtQM5CKUjx6grh54g   # Isaac Arthur
          - UCfjaAUlTZRHJapJmCT6eyIg   # Spacedock
          - UCpqCsO-fb2_OzVxm7J9MslA   # The Templin Institute
      gaming:
        title: "Gaming"
        channels:
          - UC3tNpTOHsTnkmbwztCs30sA   # Northernlion
          - UC7_YxT-KID8kRbqZo7MyscQ   # Markiplier
          - UC9CuvdOVfMPvKCiwdGKL3cQ   # GameGrumps
          - UCK3kaNXbB57CLcyhtccV_yw   # Jerma985
          - UCRC6cNamj9tYAO6h_RXd5xA   # RTGame
          - UCYzPXprvl5Y-Sf0g4vX-m6g   # jacksepticeye
          - UClyGlKOhDUooPJFy4v_mqPg   # DougDoug
          - UCo_IB5145EVNcf8hw1Kku7w   # The Game Theorists
          - UCq6VFHwMzcMXbuKyG7SQYIg   # penguinz0
          - UCrPseYLGpNygVi34QpGNqpA   # Ludwig
          - UCsvn_Po0SmunchJYOWpOxMg   # videogamedunkey
      travel:
        title: "Travel"
        channels:
          - UC0Ize0RLIbGdH5x4wI45G-A   # Drew Binsky
          - UCDTINI9skkeZNY2ZXnBqIkQ   # Eva zu Beck
          - UCJsUvAqDzczYv2UpFmu4PcA   # Nas Daily
          - UCXulruMI7BHj3kGyosNa0jA   # Indigo Traveller
          - UCa1WbVCkTqd5ecG6G2adIow   # vagabrothers
          - UCt_NLJ4McJlCyYM-dSPRo7Q   # Lost LeBlanc
          - UCvK4bOhULCpmLabd2pDMtnA   # Yes Theory
          - UCyEd6QBSgat5kkC6svyjudA   # Mark Wiens
      design:
        title: "Design"
        channels:
          - UC-b3c7kxa5vU-bnmaROgvog   # The Futur
          - UCIp9sEZiv36cDG7cEnrVU7Q   # Will Paterson
          - UCN7dywl5wDxTu1RM3eJ_h9Q   # Flux Academy
          - UCScRSwdX0t31gjk3MYXIuYQ   # CharliMarieTV
          - UCVyRiMvfUNMA1UPlDPzG5Ow   # DesignCourse
          - UCoeJKtPJLoIBqWq4o8TDLpA   # Satori Graphics
      architecture:
        title: "Architecture & Urbanism"
        channels:
          - UC0intLFzLaudFG-xAvUEO-A   # Not Just Bikes
          - UC0k238zFx-Z8xFH0sxCrPJg   # Architectural Digest
          - UC6n8I1UDTKP1IWjQMg6_TwA   # The B1M
          - UCGc8ZVCsrR3dAuhvUbkbToQ   # City Beautiful
          - UCJ_2hNMxOzNjviJBiLWHMqg   # DamiLee
          - UCYAm24PkejQR2xMgJgn7xwg   # Stewart Hicks
          - UC_zQ777U6YTyatP3P1wi3xw   # NEVER TOO SMALL
          - UCoc2ZM2cYas4DijNdaEJXUA   # 30X40 Design Workshop
      green:
        title: "Green Living"
        channels:
          - UC8EQAfueDGNeqb1ALm0LjHA   # Exploring Alternatives
          - UCDsElQQt_gCZ9LgnW-7v-cQ   # Kirsten Dirksen
          - UCJZTjBlrnDHYmf0F-eYXA3Q   # Self Sufficient Me
          - UCNXvxXpDJXp-mZu3pFMzYHQ   # Our Changing Climate
          - UCRBwLPbXGsI2cJe9W1zfSjQ   # Just Have a Think
          - UCSbyncU597LMwb3HhnAI_4w   # Epic Gardening
          - UCZlu8K5gHRUvlGs01r_UL9g   # Matt Ferrell
          - UCoNTMWgGuXtGPLv9UeJZwBw   # Living Big In A Tiny House
      culture:
        title: "Culture & Video Essays"
        channels:
          - UC2PA-AKmVpU6NKCGtZq_rKQ   # Philosophy Tube
          - UC7zsxKqd5MicTf4VhS9Y74g   # Kurtis Conner
          - UCJVUrwlsEP11N-nE4Ngcctw   # The Nerd Writer
          - UCY6DpwQetygtye7GM1zVHmw   # tiffanyferg
          - UCeTfBygNb1TahcNpZyELO8g   # Jacob Geller
          - UCgNg3vwj3xt7QOrcIDaHdFg   # PolyMatter
          - UCjtkaY_1JrDw6uUtwvcPsTg   # Drew Gooden
          - UCmGSJVG3mCRXVOP4yZrU1Dw   # Johnny Harris
          - UCvv8wDf6RC7swQ0j0GyS-vA   # wendover

  discussions:
    title: "Discussions"
    icon: "chat"
    sources:
      hn-frontpage:
        title: "Hacker News · Front"
        feed: "https://hnrss.org/frontpage"
        homepage: "https://news.ycombinator.com"
      hn-best:
        title: "Hacker News · Best"
        feed: "https://hnrss.org/best"
        homepage: "https://news.ycombinator.com/best"
      lobsters:
        title: "Lobsters"
        feed: "https://lobste.rs/rss"
        homepage: "https://lobste.rs"
      r-technology:
        title: "r/technology"
        feed: "https://www.reddit.com/r/technology/.rss"
        homepage: "https://www.reddit.com/r/technology/"
      r-programming:
        title: "r/programming"
        feed: "https://www.reddit.com/r/programming/.rss"
        homepage: "https://www.reddit.com/r/programming/"
      r-science:
        title: "r/science"
        feed: "https://www.reddit.com/r/science/.rss"
        homepage: "https://www.reddit.com/r/science/"
      r-space:
        title: "r/space"
        feed: "https://www.reddit.com/r/space/.rss"
        homepage: "https://www.reddit.com/r/space/"
      r-gaming:
        title: "r/gaming"
        feed: "https://www.reddit.com/r/gaming/.rss"
        homepage: "https://www.reddit.com/r/gaming/"
      r-scifi:
        title: "r/scifi"
        feed: "https://www.reddit.com/r/scifi/.rss"
        homepage: "https://www.reddit.com/r/scifi/"
      r-futurology:
        title: "r/Futurology"
        feed: "https://www.reddit.com/r/Futurology/.rss"
        homepage: "https://www.reddit.com/r/Futurology/"
      r-worldnews:
        title: "r/worldnews"
        feed: "https://www.reddit.com/r/worldnews/.rss"
        homepage: "https://www.reddit.com/r/worldnews/"
      r-todayilearned:
        title: "r/todayilearned"
        feed: "https://www.reddit.com/r/todayilearned/.rss"
        homepage: "https://www.reddit.com/r/todayilearned/"

  news:
    title: "News"
    icon: "news"
    sources:
      bbc-world:
        title: "BBC World"
        feed: "https://feeds.bbci.co.uk/news/world/rss.xml"
        homepage: "https://www.bbc.com/news/world"
      guardian-world:
        title: "The Guardian · World"
        feed: "https://www.theguardian.com/world/rss"
        homepage: "https://www.theguardian.com/world"
      aljazeera:
        title: "Al Jazeera"
        feed: "https://www.aljazeera.com/xml/rss/all.xml"
        homepage: "https://www.aljazeera.com"
      npr-news:
        title: "NPR News"
        feed: "https://feeds.npr.org/1001/rss.xml"
        homepage: "https://www.npr.org"
      dw:
        title: "Deutsche Welle"
        feed: "https://rss.dw.com/rdf/rss-en-all"
        homepage: "https://www.dw.com"
      france24:
        title: "France 24"
        feed: "https://www.france24.com/en/rss"
        homepage: "https://www.france24.com/en"

  blogs:
    title: "Blogs"
    icon: "book"
    sources:
      ars-technica:
        title: "Ars Technica"
        feed: "https://feeds.arstechnica.com/arstechnica/index"
        homepage: "https://arstechnica.com"
      the-verge:
        title: "The Verge"
        feed: "https://www.theverge.com/rss/index.xml"
        homepage: "https://www.theverge.com"
      wired:
        title: "Wired"
        feed: "https://www.wired.com/feed/rss"
        homepage: "https://www.wired.com"
      mit-tech-review:
        title: "MIT Technology Review"
        feed: "https://www.technologyreview.com/feed/"
        homepage: "https://www.technologyreview.com"
      quanta:
        title: "Quanta Magazine"
        feed: "https://api.quantamagazine.org/feed/"
        homepage: "https://www.quantamagazine.org"
      hackaday:
        title: "Hackaday"
        feed: "https://hackaday.com/blog/feed/"
        homepage: "https://hackaday.com"
      smashing:
        title: "Smashing Magazine"
        feed: "https://www.smashingmagazine.com/feed/"
        homepage: "https://www.smashingmagazine.com"
      archdaily:
        title: "ArchDaily"
        feed: "https://www.archdaily.com/rss.xml"
        homepage: "https://www.archdaily.com"
      kottke:
        title: "kottke.org"
        feed: "https://feeds.kottke.org/main"
        homepage: "https://kottke.org"

  podcasts:
    title: "Podcasts"
    icon: "mic"
    sources:
      darknet-diaries:
        title: "Darknet Diaries"
        feed: "https://feeds.megaphone.fm/darknetdiaries"
        homepage: "https://darknetdiaries.com"
      lex-fridman:
        title: "Lex Fridman Podcast"
        feed: "https://lexfridman.com/feed/podcast/"
        homepage: "https://lexfridman.com/podcast"
      99pi:
        title: "99% Invisible"
        feed: "https://feeds.99percentinvisible.org/99percentinvisible"
        homepage: "https://99percentinvisible.org"
      radiolab:
        title: "Radiolab"
        feed: "https://feeds.simplecast.com/EmVW7VGp"
        homepage: "https://radiolab.org"
      this-american-life:
        title: "This American Life"
        feed: "https://www.thisamericanlife.org/podcast/rss.xml"
        homepage: "https://www.thisamericanlife.org"
      hardcore-history:
        title: "Dan Carlin's Hardcore History"
        feed: "https://feeds.feedburner.com/dancarlin/history"
        homepage: "https://www.dancarlin.com"
      planet-money:
        title: "Planet Money"
        feed: "https://feeds.npr.org/510289/podcast.xml"
        homepage: "https://www.npr.org/podcasts/510289/planet-money"
      freakonomics:
        title: "Freakonomics Radio"
        feed: "https://feeds.simplecast.com/Y8lFbOT4"
        homepage: "https://freakonomics.com"
      acquired:
        title: "Acquired"
        feed: "https://feeds.transistor.fm/acquired"
        homepage: "https://www.acquired.fm"
      mindscape:
        title: "Sean Carroll's Mindscape"
        feed: "https://rss.art19.com/sean-carrolls-mindscape"
        homepage: "https://www.preposterousuniverse.com/podcast"
      atp:
        title: "Accidental Tech Podcast"
        feed: "https://atp.fm/rss"
        homepage: "https://atp.fm"
      cortex:
        title: "Cortex"
        feed: "https://www.relay.fm/cortex/feed"
        homepage: "https://www.relay.fm/cortex"

""");
        }

        // Same fallback as for sources. The starter vibes point at group keys (tech, science,
        // gaming and so on) and source keys (hn-frontpage, quanta and so on) that exist in the
        // starter sources above. If one list is edited, the keys in the other must still match.
        if (!File.Exists(VibesFile))
        {
            // Some vibes have empty groups or sources lists ([]), so a vibe may draw from groups
            // only, from sources only, or from both.
            File.WriteAllText(VibesFile, """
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
""");
        }
    }

    /// <summary>
    /// Yields the candidates lazily, in priority order. With profile "work", that is
    /// "./profiles/work/&lt;name&gt;" and then "./&lt;name&gt;". With no profile, only
    /// "./&lt;name&gt;" is yielded.
    /// </summary>
    private static IEnumerable<string> SeedCandidates(string name)
    {
        // Reads the working directory each time the candidates are enumerated, so a change of
        // directory before seeding changes where files are looked for.
        var cwd = Environment.CurrentDirectory;
        if (_profile.Length > 0)
            yield return Path.Combine(cwd, "profiles", _profile, name);
        yield return Path.Combine(cwd, name);
    }

    /// <summary>
    /// Searches the working directory before ConfigDir, so a file dropped next to the launch
    /// location takes precedence over one stored in the profile's config folder. Returns null when
    /// neither exists.
    /// </summary>
    public static string? FindSubscriptionsCsv()
    {
        var candidates = new[]
        {
            Path.Combine(Environment.CurrentDirectory, "subscriptions.csv"),
            Path.Combine(ConfigDir, "subscriptions.csv"),
        };
        // Returns on the first match, and the order of the candidates array sets the precedence.
        foreach (var c in candidates) if (File.Exists(c)) return c;
        return null;
    }

    /// <summary>
    /// With a profile set, only that profile's three folders are removed. With no profile, the
    /// folders are the roots themselves, and those contain the "profiles" subfolders, so every
    /// profile's files are deleted along with the default ones.
    /// </summary>
    public static void PurgeAll()
    {
        // The Exists check matters when CacheDir lies inside DataDir, as it does by default off
        // Linux without XDG_CACHE_HOME. Deleting DataDir first already removes the cache, and the
        // check then skips the folder that is gone instead of letting Directory.Delete throw.
        foreach (var dir in new[] { ConfigDir, DataDir, CacheDir })
            if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true);
    }

    /// <summary>Lowercase letters, digits and '-' — a safe directory name for a profile.</summary>
    private static string Slug(string name)
    {
        // Blank input maps to the empty string, which the rest of the class treats as "no
        // profile".
        if (string.IsNullOrWhiteSpace(name)) return "";
        // Every character that is not a letter or digit becomes '-'. char.IsLetterOrDigit accepts
        // Unicode letters, so a name like "Café" keeps its "é".
        var s = new string(name.Trim().ToLowerInvariant().Select(c =>
            char.IsLetterOrDigit(c) ? c : '-').ToArray());
        while (s.Contains("--")) s = s.Replace("--", "-");
        // Runs of dashes have been collapsed, and this strips the dashes at the ends. For example,
        // "!!!" becomes "---", then "-", then "", so a name made only of symbols falls back to the
        // default profile.
        return s.Trim('-');
    }
}
