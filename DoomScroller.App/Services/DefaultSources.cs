/*
 * Holds the text written out as a new sources.yaml, as one compile-time constant with no logic.
 * The YAML has a single top-level sections map. The videos section nests groups, each with a title
 * and a list of channel ids. Every other section carries a title, an icon and a map of sources
 * keyed by a short slug, each with a title, feed and homepage. Those group keys and source slugs
 * are the names DefaultVibes.Yaml refers to, so renaming or removing one here means updating that
 * constant too.
 */
namespace DoomScroller.App.Services;

/// <summary>
/// Seedable defaults for <c>sources.yaml</c>: the curated feed
/// list — sections, groups, channels and sources — used when a fresh
/// <c>sources.yaml</c> is created.
/// </summary>
public static class DefaultSources
{
    /// <summary>
    /// The raw string literal strips the closing delimiter's indentation, eight spaces, from every
    /// line, so sections: lands at column 0 and videos: at column 2, and the YAML nesting survives
    /// intact. Any non-blank line indented less than the closing delimiter is a compile error. Text
    /// after # on a channel line is a YAML comment, so a parser sees only the id and drops the
    /// display name. The blank last line leaves one trailing newline in the value. Because this is
    /// a const, its text is copied into any other assembly that reads it, and that assembly must be
    /// rebuilt to see an edit.
    /// </summary>
    public const string Yaml = """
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

        """;
}
