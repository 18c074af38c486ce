/*
 * Keeps a local SQLite database of video channels and their videos, plus feed sources and their
 * posts, and serves both the pollers and the UI from it. Every write runs on the one long-lived
 * connection opened in the constructor while `_gate` is held. Each read opens its own connection
 * with a busy timeout so it can wait for the writer. The constructor creates the folder, turns on
 * WAL and runs `Migrate`, so the store is ready to use once constructed. Channels and sources
 * share the poll bookkeeping helpers for backoff, HTTP cache validators and deactivation. All
 * timestamps are stored as fixed-format UTC text, so SQL string comparison and `MAX` order them by
 * time.
 */
using System.Globalization;
using DoomScroller.Core.Models;
using Microsoft.Data.Sqlite;

namespace DoomScroller.Core.Storage;

/// <summary>
/// SQLite persistence for subscriptions, videos, and feed items. WAL mode with a shared writer connection behind
/// a process-wide lock; each query opens its own read connection. Schema upgrades run on the writer connection.
/// </summary>
public sealed class ContentStore : IDisposable
{
    /// <summary>
    /// The writer connection: opened once and kept until `Dispose`. Every command on it, apart from
    /// those in the constructor (which run before the object can be shared), runs while `_gate` is
    /// held.
    /// </summary>
    private readonly SqliteConnection _db;
    /// <summary>
    /// Kept so `OpenRead` can open more connections to the same file. Those are pooled by the
    /// provider, which is why `Dispose` clears the pool.
    /// </summary>
    private readonly string _connectionString;
    /// <summary>
    /// `ReadVideo` reads these columns by position: index 9 is the channel title from the join, and
    /// 10 and 11 are the star columns. Adding or moving a column means changing both. The inner
    /// join drops any video whose channel row is missing.
    /// </summary>
    private const string VideoSelect = """
        SELECT v.video_id, v.channel_id, v.title, v.published_at, v.description, v.views,
               v.is_short, v.watched, v.first_seen_at, c.title, v.starred, v.starred_at
        FROM videos v JOIN channels c ON c.channel_id = v.channel_id
        """;

    /// <summary>
    /// `ReadPost` reads these fourteen columns by position; index 11 is the source title from the
    /// join. Keep the order in step with `ReadPost`.
    /// </summary>
    private const string PostSelect = """
        SELECT i.item_id, i.source_id, i.title, i.link, i.comments_url, i.published_at,
               i.summary, i.image_url, i.author, i.read, i.first_seen_at, s.title,
               i.starred, i.starred_at
        FROM items i JOIN sources s ON s.source_id = i.source_id
        """;

    /// <summary>
    /// Serializes every use of `_db` made through this instance. Methods that read through
    /// `OpenRead` don't take it.
    /// </summary>
    private readonly object _gate = new();

    public ContentStore(string dbPath)
    {
        // `GetFullPath` runs first so that a bare file name still yields a directory (the current
        // one) rather than an empty string.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(dbPath))!);
        _connectionString = $"Data Source={dbPath}";
        _db = new SqliteConnection(_connectionString);
        _db.Open();
        // WAL lets the separate read connections see the last committed state while a write on
        // `_db` is under way. The journal mode is stored in the database file, so it persists
        // across opens.
        Exec("PRAGMA journal_mode=WAL;");
        // Runs before any other method can be called, because every query below assumes the newest
        // schema.
        Migrate();
    }

    /// <summary>Read connections wait out the writer's lock instead of failing (the writer can hold it through a prune).</summary>
    private SqliteConnection OpenRead()
    {
        // A new connection each call, disposed by the caller's `using`. With pooling, the
        // underlying handle is reused rather than reopened.
        var c = new SqliteConnection(_connectionString);
        c.Open();
        using var cmd = c.CreateCommand();
        // `busy_timeout` is a per-connection setting, so it has to be applied on every new read
        // connection. A read blocked for more than 5000 ms fails with a busy error instead of
        // waiting on.
        cmd.CommandText = "PRAGMA busy_timeout=5000;";
        cmd.ExecuteNonQuery();
        return c;
    }

    private void Migrate()
    {
        // `user_version` is 0 on a fresh file. It is read once, so every later check compares
        // against this starting value: a new database runs all steps in one call, and an upgraded
        // one runs only the steps past its recorded version. Each step's batch ends by recording
        // its own version number.
        var version = (long)Scalar("PRAGMA user_version;")!;
        if (version < 1)
        {
            // The poll columns (`etag`, `last_modified`, `last_polled_at`, `error_count`,
            // `backoff_until`, `last_error`) have the same names as those on `sources`, which lets
            // the shared `SaveFeedPoll*` helpers update either table by name. The `published_at
            // DESC` indexes match the newest-first ordering used by `Query` and
            // `MarkDormantChannels`.
            Exec("""
                CREATE TABLE channels(
                  channel_id TEXT PRIMARY KEY,
                  title TEXT NOT NULL,
                  url TEXT,
                  active INTEGER NOT NULL DEFAULT 1,
                  etag TEXT, last_modified TEXT,
                  last_polled_at TEXT,
                  error_count INTEGER NOT NULL DEFAULT 0,
                  backoff_until TEXT,
                  last_error TEXT
                );
                CREATE TABLE videos(
                  video_id TEXT PRIMARY KEY,
                  channel_id TEXT NOT NULL REFERENCES channels(channel_id),
                  title TEXT NOT NULL,
                  published_at TEXT NOT NULL,
                  description TEXT,
                  views INTEGER,
                  is_short INTEGER,
                  watched INTEGER NOT NULL DEFAULT 0,
                  first_seen_at TEXT NOT NULL
                );
                CREATE INDEX idx_videos_channel_published ON videos(channel_id, published_at DESC);
                CREATE INDEX idx_videos_published ON videos(published_at DESC);
                PRAGMA user_version = 1;
                """);
        }

        if (version < 2)
        {
            // Same poll bookkeeping columns as `channels`. `section`, `feed_url` and `homepage`
            // are overwritten by every `SyncSources`.
            Exec("""
                CREATE TABLE sources(
                  source_id TEXT PRIMARY KEY,
                  section TEXT NOT NULL,
                  title TEXT NOT NULL,
                  feed_url TEXT NOT NULL,
                  homepage TEXT,
                  active INTEGER NOT NULL DEFAULT 1,
                  etag TEXT, last_modified TEXT,
                  last_polled_at TEXT,
                  error_count INTEGER NOT NULL DEFAULT 0,
                  backoff_until TEXT,
                  last_error TEXT
                );
                CREATE TABLE items(
                  item_id TEXT PRIMARY KEY,
                  source_id TEXT NOT NULL REFERENCES sources(source_id),
                  title TEXT NOT NULL,
                  link TEXT NOT NULL,
                  comments_url TEXT,
                  published_at TEXT NOT NULL,
                  summary TEXT,
                  image_url TEXT,
                  author TEXT,
                  read INTEGER NOT NULL DEFAULT 0,
                  first_seen_at TEXT NOT NULL
                );
                CREATE INDEX idx_items_source_published ON items(source_id, published_at DESC);
                CREATE INDEX idx_items_published ON items(published_at DESC);
                PRAGMA user_version = 2;
                """);
        }

        if (version < 3)
        {
            // The default 0 makes every existing channel count as live, so all stay pollable until
            // `SetChannelsDead` flags them.
            Exec("""
                ALTER TABLE channels ADD COLUMN dead INTEGER NOT NULL DEFAULT 0;
                PRAGMA user_version = 3;
                """);
        }

        // The default 0 means no existing channel is dormant until `MarkDormantChannels` or
        // `SetChannelsDormant` sets it.
        if (version < 4)
        {
            // Dormancy is a persisted, computed flag (channel newest video older than the cutoff).
            Exec("""
                ALTER TABLE channels ADD COLUMN dormant INTEGER NOT NULL DEFAULT 0;
                PRAGMA user_version = 4;
                """);
        }

        if (version < 5)
        {
            // Starring (curation). Star timestamps let a single merged starred feed order across both stores.
            Exec("""
                ALTER TABLE videos ADD COLUMN starred INTEGER NOT NULL DEFAULT 0;
                ALTER TABLE videos ADD COLUMN starred_at TEXT;
                ALTER TABLE items ADD COLUMN starred INTEGER NOT NULL DEFAULT 0;
                ALTER TABLE items ADD COLUMN starred_at TEXT;
                PRAGMA user_version = 5;
                """);
        }

        // `IF NOT EXISTS` on every object lets this batch be run again after a partial run without
        // failing on the objects already created. The triggers fire only on changes to the indexed
        // columns, so updates to `watched`, `read`, `views` or the star columns don't touch the
        // index.
        if (version < 7)
        {
            // Full-text search over the stored metadata (videos' titles/descriptions, items' titles/summaries/authors).
            // External-content tables: the index reads the provider table's rows and is kept in sync by the triggers,
            // so no text is stored twice. The rebuild covers whatever rows already exist.
            Exec("""
                CREATE VIRTUAL TABLE IF NOT EXISTS videos_fts USING fts5(title, description, content='videos', content_rowid='rowid');
                CREATE TRIGGER IF NOT EXISTS videos_fts_ai AFTER INSERT ON videos BEGIN
                  INSERT INTO videos_fts(rowid, title, description) VALUES (new.rowid, new.title, new.description);
                END;
                CREATE TRIGGER IF NOT EXISTS videos_fts_ad AFTER DELETE ON videos BEGIN
                  INSERT INTO videos_fts(videos_fts, rowid, title, description) VALUES ('delete', old.rowid, old.title, old.description);
                END;
                CREATE TRIGGER IF NOT EXISTS videos_fts_au AFTER UPDATE OF title, description ON videos BEGIN
                  INSERT INTO videos_fts(videos_fts, rowid, title, description) VALUES ('delete', old.rowid, old.title, old.description);
                  INSERT INTO videos_fts(rowid, title, description) VALUES (new.rowid, new.title, new.description);
                END;
                INSERT INTO videos_fts(videos_fts) VALUES ('rebuild');

                CREATE VIRTUAL TABLE IF NOT EXISTS items_fts USING fts5(title, summary, author, content='items', content_rowid='rowid');
                CREATE TRIGGER IF NOT EXISTS items_fts_ai AFTER INSERT ON items BEGIN
                  INSERT INTO items_fts(rowid, title, summary, author) VALUES (new.rowid, new.title, new.summary, new.author);
                END;
                CREATE TRIGGER IF NOT EXISTS items_fts_ad AFTER DELETE ON items BEGIN
                  INSERT INTO items_fts(items_fts, rowid, title, summary, author) VALUES ('delete', old.rowid, old.title, old.summary, old.author);
                END;
                CREATE TRIGGER IF NOT EXISTS items_fts_au AFTER UPDATE OF title, summary, author ON items BEGIN
                  INSERT INTO items_fts(items_fts, rowid, title, summary, author) VALUES ('delete', old.rowid, old.title, old.summary, old.author);
                  INSERT INTO items_fts(rowid, title, summary, author) VALUES (new.rowid, new.title, new.summary, new.author);
                END;
                INSERT INTO items_fts(items_fts) VALUES ('rebuild');
                PRAGMA user_version = 7;
                """);
        }

        // Rows created before this step take the default `'import'`, so the next `ImportChannels`
        // may deactivate them if they are absent from the export.
        if (version < 8)
        {
            // Channel origin: 'import' (subscription exports, replaced wholesale on every import), 'file'
            // (channel URL list files, synced like the feed catalogs), 'manual' (added in the UI, kept).
            Exec("""
                ALTER TABLE channels ADD COLUMN origin TEXT NOT NULL DEFAULT 'import';
                PRAGMA user_version = 8;
                """);
        }
    }

    /// <summary>Builds a safe FTS5 MATCH expression from free text: quoted terms containing a letter or digit, the last one open-ended (type-ahead).</summary>
    internal static string? FtsQuery(string text)
    {
        // A null separator array splits on any whitespace. Removing double quotes keeps each term
        // a single FTS5 string literal. Terms made only of punctuation are dropped.
        var terms = text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
            .Select(t => t.Replace("\"", ""))
            .Where(t => t.Any(char.IsLetterOrDigit))
            .ToList();
        // A null result tells `Query` and `QueryPosts` to fall back to a plain `LIKE` substring
        // match.
        if (terms.Count == 0) return null;
        // Each term is quoted, and only the last gets the prefix `*`. For example, `rust "async
        // io` becomes `"rust" "async" "io"*`. Separate quoted terms in FTS5 are implicitly ANDed,
        // so every word must match.
        return string.Join(" ", terms.Select((t, i) => "\"" + t + "\"" + (i == terms.Count - 1 ? "*" : "")));
    }

    /// <summary>
    /// Optional ingest cutoff: new videos older than this aren't stored, so pruned videos don't come back through
    /// backfill. Evaluated per upsert batch so a live window (e.g. last N days) keeps rolling.
    /// </summary>
    public Func<DateTimeOffset?>? VideoIngestCutoff { get; set; }

    /// <summary>
    /// Optional per-source ingest window: new posts older than the source's window aren't stored.
    /// </summary>
    public Func<string, DateTimeOffset?>? PostIngestCutoff { get; set; }

    /// <summary>
    /// Counts only active channels, including dead and dormant ones.
    /// </summary>
    public int ChannelCount
    {
        // Taken under `_gate` because `Scalar` runs on the writer connection.
        get { lock (_gate) return Convert.ToInt32(Scalar("SELECT COUNT(*) FROM channels WHERE active = 1")); }
    }

    /// <summary>
    /// Replaces the imported subscription snapshot. `subscriptions` are (channelId, title, url) triples. Previously imported
    /// channels no longer in the export are deactivated, not deleted, so their stored videos survive.
    /// </summary>
    public ImportResult ImportChannels(IReadOnlyList<(string ChannelId, string Title, string? Url)> subscriptions)
    {
        // The lock is held across the whole transaction, so no other write on `_db` can interleave
        // with the snapshot replacement.
        lock (_gate)
        {
            using var tx = _db.BeginTransaction();
            int added = 0, reactivated = 0;
            // Holds each distinct id seen, so it both filters duplicates and becomes the set that
            // `DeactivateMissing` keeps. Ordinal comparison treats ids differing only in case as
            // different channels.
            var keep = new HashSet<string>(StringComparer.Ordinal);
            foreach (var (channelId, title, url) in subscriptions)
            {
                // Blank ids and repeats are skipped: the first occurrence wins. For example, input
                // [A, A, B] runs two upserts and reports a total of 2.
                if (string.IsNullOrWhiteSpace(channelId) || !keep.Add(channelId)) continue;
                // Existence is checked before the upsert because the upsert affects one row
                // whether it inserts or updates, so its return value can't tell `added` from
                // `reactivated`.
                bool existed = Convert.ToInt64(ScalarTx(tx, "SELECT COUNT(*) FROM channels WHERE channel_id = @id",
                    ("@id", channelId))) > 0;
                using var cmd = _db.CreateCommand();
                cmd.Transaction = tx;
                // On conflict the title and url are overwritten, with url becoming NULL when the
                // export has none. The channel is reactivated, but `origin`, `dead` and `dormant`
                // are left as they were, so a 'file' or 'manual' channel that also appears in the
                // export keeps its origin.
                cmd.CommandText = """
                    INSERT INTO channels(channel_id, title, url, active) VALUES(@id, @title, @url, 1)
                    ON CONFLICT(channel_id) DO UPDATE SET title = @title, url = @url, active = 1
                    """;
                cmd.Parameters.AddWithValue("@id", channelId);
                cmd.Parameters.AddWithValue("@title", title);
                cmd.Parameters.AddWithValue("@url", (object?)url ?? DBNull.Value);
                cmd.ExecuteNonQuery();

                // `reactivated` counts every row that existed before, including rows that were
                // already active.
                if (existed) reactivated++;
                else added++;
            }
            // 'file' channels (synced url lists) aren't part of the export; never deactivate them here.
            int deactivated = DeactivateMissing(tx, "channels", "channel_id", keep, "AND origin = 'import'");
            // Committing after the deactivation means readers see either the old snapshot or the
            // new one, never a mix. An exception before this point disposes `tx` uncommitted,
            // which rolls the whole import back.
            tx.Commit();
            // The last field is the number of distinct non-blank ids in the input, not the number
            // of rows written.
            return new ImportResult(added, reactivated, deactivated, keep.Count);
        }
    }

    /// <summary>
    /// Declarative sync from a channels file: `channels` are (channelId, title, url) where title/url may be null
    /// (keep existing / unknown). Channels in the file become active (new ones with origin 'file');
    /// file channels that vanish are deactivated (history kept).
    /// </summary>
    public ImportResult SyncChannels(IReadOnlyList<(string ChannelId, string? Title, string? Url)> channels)
    {
        lock (_gate)
        {
            using var tx = _db.BeginTransaction();
            int added = 0, reactivated = 0;
            var keep = new HashSet<string>(StringComparer.Ordinal);
            foreach (var (channelId, title, url) in channels)
            {
                // Same dedupe rule as `ImportChannels`: blank ids are skipped, and the first
                // occurrence of a repeated id wins.
                if (string.IsNullOrWhiteSpace(channelId) || !keep.Add(channelId)) continue;
                bool existed = Convert.ToInt64(ScalarTx(tx, "SELECT COUNT(*) FROM channels WHERE channel_id = @id",
                    ("@id", channelId))) > 0;
                using var cmd = _db.CreateCommand();
                cmd.Transaction = tx;
                // Keep existing titles when the file doesn't supply one (placeholder titleless rows adopt the fetched title).
                cmd.CommandText = """
                    INSERT INTO channels(channel_id, title, url, active, origin)
                    VALUES(@id, COALESCE(@title, @id), @url, 1, 'file')
                    ON CONFLICT(channel_id) DO UPDATE SET
                        active = 1,
                        title = CASE WHEN channels.title = '' OR channels.title = channels.channel_id
                                     THEN COALESCE(@title, channels.title) ELSE channels.title END,
                        url = COALESCE(channels.url, @url)
                    """;
                cmd.Parameters.AddWithValue("@id", channelId);
                // A missing title is bound as NULL. A new row then gets its id as a placeholder
                // title through `COALESCE(@title, @id)`. An existing row whose title is empty or
                // equal to its id adopts a supplied title; any other title is kept. The url only
                // fills a stored NULL, and `origin` is not changed on conflict.
                cmd.Parameters.AddWithValue("@title", (object?)title ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@url", (object?)url ?? DBNull.Value);
                cmd.ExecuteNonQuery();

                if (existed) reactivated++;
                else added++;
            }
            // Scoped to origin 'file', so imported and manual channels missing from the file stay
            // active. An imported channel that the file also lists keeps origin 'import' and is
            // left alone here.
            int deactivated = DeactivateMissing(tx, "channels", "channel_id", keep, "AND origin = 'file'");
            tx.Commit();
            return new ImportResult(added, reactivated, deactivated, keep.Count);
        }
    }

    /// <summary>
    /// `origin` becomes 'manual' only on insert. On conflict the channel keeps its origin, gets the
    /// new title, keeps its old url when none is given, and has `dead` and `dormant` cleared so
    /// polling picks it up again.
    /// </summary>
    public void AddChannel(string channelId, string title, string? url)
    {
        lock (_gate)
        {
            Exec("""
                INSERT INTO channels(channel_id, title, url, active, origin) VALUES(@id, @title, @url, 1, 'manual')
                ON CONFLICT(channel_id) DO UPDATE SET title = @title, url = COALESCE(@url, url),
                    active = 1, dead = 0, dormant = 0
                """,
                ("@id", channelId), ("@title", title), ("@url", url));
        }
    }

    public void DeactivateChannel(string channelId)
    {
        // Stored videos are kept. `Query` and the unwatched counts hide them through their
        // `c.active = 1` filter, and a later import or sync that lists the id reactivates the
        // channel.
        lock (_gate) Exec("UPDATE channels SET active = 0 WHERE channel_id = @id", ("@id", channelId));
    }

    public void UpdateChannelTitle(string channelId, string title)
    {
        // The `title <> @t` guard makes the update match no row when the title is already the
        // same.
        lock (_gate) Exec("UPDATE channels SET title = @t WHERE channel_id = @id AND title <> @t",
            ("@t", title), ("@id", channelId));
    }

    public List<Channel> GetChannels(bool activeOnly = true)
    {
        // Reads through its own connection without `_gate`. `COLLATE NOCASE` folds only ASCII
        // letters when sorting.
        using var c = OpenRead();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT channel_id, title, url, active, etag, last_modified, last_polled_at, "
            + "error_count, backoff_until, last_error, dead, dormant FROM channels"
            + (activeOnly ? " WHERE active = 1" : "") + " ORDER BY title COLLATE NOCASE";
        using var r = cmd.ExecuteReader();
        var result = new List<Channel>();
        while (r.Read()) result.Add(ReadChannel(r));
        return result;
    }

    /// <summary>Active, live channels whose backoff window has elapsed (or that have none).</summary>
    public List<Channel> GetChannelsDueForPoll(DateTimeOffset now) =>
        GetChannels().Where(c => !c.Dead && !c.Dormant && (c.BackoffUntil is not { } b || b <= now)).ToList();

    /// <summary>
    /// Persists computed dormancy (newest stored video older than <paramref name="cutoff"/>) for active, live
    /// channels. Only flips channels not already persisted as dormant, and returns just those.
    /// </summary>
    public List<Channel> MarkDormantChannels(DateTimeOffset cutoff)
    {
        lock (_gate)
        {
            using var find = _db.CreateCommand();
            // The subquery groups every stored video of the channel (shorts and watched ones
            // included) and compares its newest `published_at` as ISO text. A channel with no
            // stored videos forms no group and is never marked.
            find.CommandText = """
                SELECT c.channel_id FROM channels c
                WHERE c.active = 1 AND c.dead = 0 AND c.dormant = 0 AND c.channel_id IN (
                    SELECT channel_id FROM videos GROUP BY channel_id HAVING MAX(published_at) < @cutoff)
                """;
            find.Parameters.AddWithValue("@cutoff", Iso(cutoff));
            using var reader = find.ExecuteReader();
            var ids = new List<string>();
            while (reader.Read()) ids.Add(reader.GetString(0));
            // The reader is closed before the update runs on the same connection.
            reader.Close();
            if (ids.Count > 0)
            {
                using var upd = _db.CreateCommand();
                // An empty id list skips the update, since it would produce `IN ()`, which SQLite
                // rejects.
                upd.CommandText = "UPDATE channels SET dormant = 1 WHERE channel_id IN (" + InList(upd, ids) + ")";
                upd.ExecuteNonQuery();
            }
            // Reads the rows back after the update, so the returned channels already show
            // `Dormant` as true. With no ids it returns an empty list without querying.
            return GetChannelsUnlocked(ids);
        }
    }

    /// <summary>Sets the dormant flag on a batch; returns the count updated.</summary>
    public int SetChannelsDormant(IReadOnlyCollection<string> channelIds, bool dormant)
    {
        lock (_gate)
        {
            // Returns before building SQL, because an empty list would produce `IN ()`.
            if (channelIds.Count == 0) return 0;
            using var cmd = _db.CreateCommand();
            // The bool is inlined as a 0 or 1 literal; only the ids are bound. The returned count
            // includes ids already in the target state, because the WHERE clause doesn't filter
            // them out.
            cmd.CommandText = $"UPDATE channels SET dormant = {(dormant ? 1 : 0)} WHERE channel_id IN ({InList(cmd, channelIds)})";
            return cmd.ExecuteNonQuery();
        }
    }

    /// <summary>Reads the current rows for the given channel ids in one query (caller holds the lock).</summary>
    private List<Channel> GetChannelsUnlocked(IReadOnlyCollection<string> ids)
    {
        // Uses `_db`, so the caller must already hold `_gate`, as `MarkDormantChannels` does.
        if (ids.Count == 0) return [];
        using var cmd = _db.CreateCommand();
        cmd.CommandText = "SELECT channel_id, title, url, active, etag, last_modified, last_polled_at, "
            + "error_count, backoff_until, last_error, dead, dormant FROM channels WHERE channel_id IN (" + InList(cmd, ids) + ")";
        using var r = cmd.ExecuteReader();
        var result = new List<Channel>();
        while (r.Read()) result.Add(ReadChannel(r));
        return result;
    }

    /// <summary>Flags (or clears) a batch of channels as no longer existing; returns how many rows changed.</summary>
    public int SetChannelsDead(IReadOnlyCollection<string> channelIds, bool dead)
    {
        lock (_gate)
        {
            if (channelIds.Count == 0) return 0;
            using var cmd = _db.CreateCommand();
            // The `dead =` guard selects only rows whose flag is the opposite of the target, so
            // the count is of real changes. For example, marking [A, B] dead when A is already
            // dead returns 1.
            cmd.CommandText = $"UPDATE channels SET dead = {(dead ? 1 : 0)} WHERE dead = {(!dead ? 1 : 0)} AND channel_id IN ({InList(cmd, channelIds)})";
            return cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Channel-side entry points to the shared poll helpers. The table and key column names passed
    /// are fixed literals, and they are the only values interpolated into those helpers' SQL.
    /// </summary>
    public void SavePollSuccess(string channelId, string? etag, string? lastModified, DateTimeOffset now) =>
        SaveFeedPollSuccess("channels", "channel_id", channelId, etag, lastModified, now);

    public void SavePollNotModified(string channelId, DateTimeOffset now) =>
        SaveFeedPollNotModified("channels", "channel_id", channelId, now);

    public void SavePollError(string channelId, string error, DateTimeOffset now) =>
        SaveFeedPollError("channels", "channel_id", channelId, error, now);

    public int UpsertVideos(IEnumerable<VideoUpsert> entries, DateTimeOffset now)
    {
        lock (_gate)
        {
            using var tx = _db.BeginTransaction();
            int inserted = 0;
            // Evaluated once per call, so every entry in this batch is checked against the same
            // cutoff.
            var cutoff = VideoIngestCutoff?.Invoke();
            foreach (var e in entries)
            {
                bool exists = Convert.ToInt64(ScalarTx(tx, "SELECT COUNT(*) FROM videos WHERE video_id = @vid",
                    ("@vid", e.VideoId))) > 0;
                // The cutoff only blocks videos not yet stored; stored ones are always refreshed.
                // For example, with a 30-day cutoff, a video published 40 days ago is skipped if
                // new but updated if already present.
                if (!exists && cutoff is { } min && e.PublishedAt < min) continue;

                using var cmd = _db.CreateCommand();
                cmd.Transaction = tx;
                // First-seen stamps (watched, first_seen_at) are never overwritten by a re-poll.
                cmd.CommandText = """
                    INSERT INTO videos(video_id, channel_id, title, published_at, description, views, first_seen_at)
                    VALUES(@vid, @cid, @title, @pub, @desc, @views, @seen)
                    ON CONFLICT(video_id) DO UPDATE SET title = @title, description = @desc, views = @views
                    """;
                cmd.Parameters.AddWithValue("@vid", e.VideoId);
                // `channel_id` and `published_at` are written only on insert. A later poll
                // reporting different values leaves the stored ones unchanged.
                cmd.Parameters.AddWithValue("@cid", e.ChannelId);
                cmd.Parameters.AddWithValue("@title", e.Title);
                cmd.Parameters.AddWithValue("@pub", Iso(e.PublishedAt));
                cmd.Parameters.AddWithValue("@desc", (object?)e.Description ?? DBNull.Value);
                // On conflict `views = @views` overwrites unconditionally, so a NULL here erases a
                // stored count. `SetVideoEnrichment`, by contrast, keeps the stored count when
                // given none.
                cmd.Parameters.AddWithValue("@views", (object?)e.Views ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@seen", Iso(now));
                cmd.ExecuteNonQuery();

                // The return value counts only newly inserted videos, not refreshed ones.
                if (!exists) inserted++;
            }
            tx.Commit();
            return inserted;
        }
    }

    public List<Video> Query(VideoQuery q)
    {
        using var c = OpenRead();
        using var cmd = c.CreateCommand();
        // Every result is limited to active channels; the other filters are ANDed onto this one.
        var where = new List<string> { "c.active = 1" };

        if (q.ChannelIds is not null)
        {
            // An empty list means "no channels" and returns nothing, whereas null means no channel
            // filter at all.
            if (q.ChannelIds.Count == 0) return [];
            where.Add("v.channel_id IN (" + InList(cmd, q.ChannelIds) + ")");
        }

        if (q.UnwatchedOnly) where.Add("v.watched = 0");
        // Videos not yet classified (`is_short` is NULL) are kept, so hiding shorts never hides
        // unclassified videos.
        if (q.ExcludeShorts) where.Add("(v.is_short IS NULL OR v.is_short = 0)");
        if (!string.IsNullOrWhiteSpace(q.TextFilter))
        {
            // Word-tokenized search via the FTS index, with the old substring match kept as a fallback so input with
            // no indexable words (punctuation, single characters) still finds exact-substring hits.
            if (FtsQuery(q.TextFilter) is { } fts)
            {
                where.Add("(v.rowid IN (SELECT rowid FROM videos_fts WHERE videos_fts MATCH @match) OR c.title LIKE @text)");
                // `@match` is bound only when FTS applies. `@text` is bound in both branches: in
                // the FTS branch it matches only the channel title, and in the fallback it matches
                // video and channel titles. For example, "  rust " gives match `"rust"*` and text
                // `%rust%`.
                cmd.Parameters.AddWithValue("@match", fts);
            }
            else
            {
                where.Add("(v.title LIKE @text OR c.title LIKE @text)");
            }

            // The substring fallback checks titles only; descriptions are searchable only through
            // FTS.
            cmd.Parameters.AddWithValue("@text", "%" + q.TextFilter.Trim() + "%");
        }

        cmd.CommandText = $"""
            {VideoSelect}
            WHERE {string.Join(" AND ", where)}
            ORDER BY v.published_at DESC
            LIMIT @limit OFFSET @offset
            """;
        cmd.Parameters.AddWithValue("@limit", q.PageSize);
        // `Page` counts from zero. For example, page 2 with a page size of 50 gives OFFSET 100.
        cmd.Parameters.AddWithValue("@offset", q.Page * q.PageSize);

        using var r = cmd.ExecuteReader();
        var result = new List<Video>();
        while (r.Read()) result.Add(ReadVideo(r));
        return result;
    }

    /// <summary>
    /// Positions must match `VideoSelect`. Stored timestamps end in "Z", so parsing yields a zero
    /// offset.
    /// </summary>
    private static Video ReadVideo(SqliteDataReader r) => new(
        VideoId: r.GetString(0), ChannelId: r.GetString(1), Title: r.GetString(2),
        PublishedAt: DateTimeOffset.Parse(r.GetString(3)),
        Description: r.IsDBNull(4) ? null : r.GetString(4),
        Views: r.IsDBNull(5) ? null : r.GetInt64(5),
        IsShort: r.IsDBNull(6) ? null : r.GetInt64(6) != 0,
        Watched: r.GetInt64(7) != 0,
        FirstSeenAt: DateTimeOffset.Parse(r.GetString(8)), ChannelTitle: r.GetString(9),
        Starred: r.GetInt64(10) != 0,
        StarredAt: r.IsDBNull(11) ? null : DateTimeOffset.Parse(r.GetString(11)));

    /// <summary>Stars/unstars a video (independent of watched; nothing is hidden).</summary>
    public void SetVideoStarred(string videoId, bool starred)
    {
        // Starring stamps the current UTC time, and unstarring clears it. Starring again gives a
        // new time, which moves the video back to the top of the starred list.
        lock (_gate) Exec("UPDATE videos SET starred = @s, starred_at = @at WHERE video_id = @id",
            ("@s", starred ? 1 : 0), ("@at", starred ? IsoPrecise(DateTimeOffset.UtcNow) : null), ("@id", videoId));
    }

    /// <summary>All starred videos, newest-starred first (regardless of channel, active-ness or dormancy).</summary>
    public List<Video> GetStarredVideos()
    {
        using var c = OpenRead();
        using var cmd = c.CreateCommand();
        // No active or dormancy filter here, but the inner join in `VideoSelect` still requires
        // the channel row to exist. The fixed-width seven-digit fraction keeps string order equal
        // to time order.
        cmd.CommandText = $"{VideoSelect} WHERE v.starred = 1 ORDER BY v.starred_at DESC";
        using var r = cmd.ExecuteReader();
        var result = new List<Video>();
        while (r.Read()) result.Add(ReadVideo(r));
        return result;
    }

    /// <summary>Unwatched, non-short video counts per channel (for caller-side dormancy math).</summary>
    public Dictionary<string, int> UnwatchedCountsByChannel()
    {
        using var c = OpenRead();
        using var cmd = c.CreateCommand();
        // Only active channels with at least one unwatched non-short video appear. Callers should
        // read a missing key as zero.
        cmd.CommandText = """
            SELECT v.channel_id, COUNT(*)
            FROM videos v JOIN channels c ON c.channel_id = v.channel_id
            WHERE v.watched = 0 AND c.active = 1 AND (v.is_short IS NULL OR v.is_short = 0)
            GROUP BY v.channel_id
            """;
        using var r = cmd.ExecuteReader();
        var result = new Dictionary<string, int>(StringComparer.Ordinal);
        while (r.Read()) result[r.GetString(0)] = r.GetInt32(1);
        return result;
    }

    /// <summary>Newest stored video per channel (all videos; caller filters shorts if needed).</summary>
    public Dictionary<string, DateTimeOffset> LatestVideoDatesByChannel()
    {
        using var c = OpenRead();
        using var cmd = c.CreateCommand();
        // Covers every channel with stored videos, inactive ones included. `MAX` over the
        // fixed-format ISO strings picks the latest time.
        cmd.CommandText = "SELECT channel_id, MAX(published_at) FROM videos GROUP BY channel_id";
        using var r = cmd.ExecuteReader();
        var result = new Dictionary<string, DateTimeOffset>(StringComparer.Ordinal);
        while (r.Read()) result[r.GetString(0)] = DateTimeOffset.Parse(r.GetString(1));
        return result;
    }

    /// <summary>Total stored videos for a channel (debugging: shows whether the store has anything at all for it).</summary>
    public int CountVideosForChannel(string channelId)
    {
        using var c = OpenRead();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM videos WHERE channel_id = @id";
        cmd.Parameters.AddWithValue("@id", channelId);
        // Counts all of the channel's stored videos, whatever their watched, short or star state.
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    public void SetWatched(string videoId, bool watched)
    {
        // An unknown id matches no row and changes nothing.
        lock (_gate) Exec("UPDATE videos SET watched = @w WHERE video_id = @id",
            ("@w", watched ? 1 : 0), ("@id", videoId));
    }

    public int MarkAllWatched(IReadOnlyCollection<string>? channelIds)
    {
        lock (_gate)
        {
            using var cmd = _db.CreateCommand();
            // A null collection means every video in the table, inactive channels included. An
            // empty collection means none and returns 0 without touching the database.
            if (channelIds is null)
            {
                cmd.CommandText = "UPDATE videos SET watched = 1 WHERE watched = 0";
            }
            else
            {
                if (channelIds.Count == 0) return 0;
                cmd.CommandText = "UPDATE videos SET watched = 1 WHERE watched = 0 AND channel_id IN ("
                    + InList(cmd, channelIds) + ")";
            }

            // The `watched = 0` guard makes the count the number of videos that actually changed.
            return cmd.ExecuteNonQuery();
        }
    }

    /// <summary>Videos not yet classified as short or not, published at or after the cutoff (bounded enrichment).</summary>
    public List<string> GetUnclassifiedVideoIds(DateTimeOffset newerThan, int limit)
    {
        using var c = OpenRead();
        using var cmd = c.CreateCommand();
        // `is_short IS NULL` marks videos never classified. Newest first, so a limited batch
        // handles the most recent ones before older ones.
        cmd.CommandText = """
            SELECT video_id FROM videos
            WHERE is_short IS NULL AND published_at >= @cutoff
            ORDER BY published_at DESC LIMIT @limit
            """;
        cmd.Parameters.AddWithValue("@cutoff", Iso(newerThan));
        cmd.Parameters.AddWithValue("@limit", limit);
        using var r = cmd.ExecuteReader();
        var result = new List<string>();
        while (r.Read()) result.Add(r.GetString(0));
        return result;
    }

    public void SetIsShort(string videoId, bool isShort)
    {
        // Leaves `views` untouched; `SetVideoEnrichment` sets both at once.
        lock (_gate) Exec("UPDATE videos SET is_short = @s WHERE video_id = @id",
            ("@s", isShort ? 1 : 0), ("@id", videoId));
    }

    /// <summary>Stamps the Shorts classification and a freshly fetched view count (kept when none was fetched).</summary>
    public void SetVideoEnrichment(string videoId, long? views, bool isShort)
    {
        // `COALESCE` keeps the stored view count when `views` is null, while `is_short` is always
        // overwritten.
        lock (_gate) Exec("UPDATE videos SET views = COALESCE(@v, views), is_short = @s WHERE video_id = @id",
            ("@v", views), ("@s", isShort ? 1 : 0), ("@id", videoId));
    }

    public int PruneVideos(DateTimeOffset olderThan)
    {
        lock (_gate)
        {
            using var cmd = _db.CreateCommand();
            // Starred videos are never pruned. The age test uses `published_at`, not
            // `first_seen_at`. Each deleted row fires the FTS delete trigger, which keeps the
            // search index aligned.
            cmd.CommandText = "DELETE FROM videos WHERE starred = 0 AND published_at < @cutoff";
            cmd.Parameters.AddWithValue("@cutoff", Iso(olderThan));
            return cmd.ExecuteNonQuery();
        }
    }

    // ---------------------------------------------------------------- sources

    /// <summary>
    /// Declarative sync from the packaged catalog: new entries are inserted, existing ones get section, title,
    /// feed URL and homepage refreshed (poll cursors kept), then sources missing from the catalog are deactivated
    /// (history kept).
    /// </summary>
    public ImportResult SyncSources(IReadOnlyList<(string SourceId, string Section, string Title, string FeedUrl, string? Homepage)> sources)
    {
        // Unlike the channel syncs, a conflict overwrites every catalog field and reactivates the
        // row, with no origin scoping. The poll cursors (`etag`, `last_modified`, backoff, errors)
        // are not in the `SET` list and survive.
        lock (_gate)
        {
            using var tx = _db.BeginTransaction();
            int added = 0, reactivated = 0;
            var keep = new HashSet<string>(StringComparer.Ordinal);
            foreach (var (sourceId, section, title, feedUrl, homepage) in sources)
            {
                // Same rule as the channel syncs: blank ids are skipped, and the first occurrence
                // of a repeated id wins.
                if (string.IsNullOrWhiteSpace(sourceId) || !keep.Add(sourceId)) continue;
                bool existed = Convert.ToInt64(ScalarTx(tx, "SELECT COUNT(*) FROM sources WHERE source_id = @id",
                    ("@id", sourceId))) > 0;
                using var cmd = _db.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText = """
                    INSERT INTO sources(source_id, section, title, feed_url, homepage, active)
                    VALUES(@id, @section, @title, @feed, @home, 1)
                    ON CONFLICT(source_id) DO UPDATE SET section = @section, title = @title, feed_url = @feed, homepage = @home, active = 1
                    """;
                cmd.Parameters.AddWithValue("@id", sourceId);
                cmd.Parameters.AddWithValue("@section", section);
                cmd.Parameters.AddWithValue("@title", title);
                cmd.Parameters.AddWithValue("@feed", feedUrl);
                cmd.Parameters.AddWithValue("@home", (object?)homepage ?? DBNull.Value);
                cmd.ExecuteNonQuery();

                if (existed) reactivated++;
                else added++;
            }
            // No scope clause, so every active source missing from the catalog is deactivated. An
            // empty catalog deactivates all sources.
            int deactivated = DeactivateMissing(tx, "sources", "source_id", keep);
            tx.Commit();
            return new ImportResult(added, reactivated, deactivated, keep.Count);
        }
    }

    public List<Source> GetSources(bool activeOnly = true)
    {
        // Reads through its own connection without `_gate`; rows are sorted by title, ignoring
        // ASCII case.
        using var c = OpenRead();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT source_id, section, title, feed_url, homepage, active, etag, last_modified, "
            + "last_polled_at, error_count, backoff_until, last_error FROM sources"
            + (activeOnly ? " WHERE active = 1" : "") + " ORDER BY title COLLATE NOCASE";
        using var r = cmd.ExecuteReader();
        var result = new List<Source>();
        while (r.Read()) result.Add(ReadSource(r));
        return result;
    }

    /// <summary>
    /// Sources have no dead or dormant flags, so only the backoff time decides. A null
    /// `BackoffUntil` or one at or before `now` makes the source due.
    /// </summary>
    public List<Source> GetSourcesDueForPoll(DateTimeOffset now) =>
        GetSources().Where(s => s.BackoffUntil is not { } b || b <= now).ToList();

    /// <summary>
    /// Source-side entry points to the same shared poll helpers used for channels.
    /// </summary>
    public void SaveSourcePollSuccess(string sourceId, string? etag, string? lastModified, DateTimeOffset now) =>
        SaveFeedPollSuccess("sources", "source_id", sourceId, etag, lastModified, now);

    public void SaveSourcePollNotModified(string sourceId, DateTimeOffset now) =>
        SaveFeedPollNotModified("sources", "source_id", sourceId, now);

    public void SaveSourcePollError(string sourceId, string error, DateTimeOffset now) =>
        SaveFeedPollError("sources", "source_id", sourceId, error, now);

    /// <summary>
    /// Applies a 429's Retry-After window directly: the host's own answer is authoritative, so the generous
    /// per-source error backoff should not stack on top of it.
    /// </summary>
    public void SaveSourceRateLimited(string sourceId, DateTimeOffset until, DateTimeOffset now)
    {
        // `error_count` is not changed, so a later ordinary failure still backs off from the
        // earlier count. A later success clears everything.
        lock (_gate)
            Exec("""
                UPDATE sources SET last_polled_at = @now, backoff_until = @until,
                    last_error = 'HTTP 429 (rate limited)'
                WHERE source_id = @id
                """,
                ("@now", Iso(now)), ("@until", Iso(until)), ("@id", sourceId));
    }

    public int UpsertPosts(IEnumerable<PostUpsert> posts, DateTimeOffset now)
    {
        lock (_gate)
        {
            using var tx = _db.BeginTransaction();
            int inserted = 0;
            // Caches per source id, null results included, so `PostIngestCutoff` is invoked at
            // most once per source per call, and only for sources that have a new post.
            var cutoffs = new Dictionary<string, DateTimeOffset?>(StringComparer.Ordinal);
            foreach (var e in posts)
            {
                // Posts already stored are always refreshed even when outside the window; the window only gates
                // newly discovered posts.
                bool exists = Convert.ToInt64(ScalarTx(tx, "SELECT COUNT(*) FROM items WHERE item_id = @iid",
                    ("@iid", e.ItemId))) > 0;
                if (!exists)
                {
                    if (!cutoffs.TryGetValue(e.SourceId, out var min))
                        cutoffs[e.SourceId] = min = PostIngestCutoff?.Invoke(e.SourceId);
                    // A source with no cutoff stores every new post, whatever its age.
                    if (min.HasValue && e.PublishedAt < min.Value) continue;
                }

                using var cmd = _db.CreateCommand();
                cmd.Transaction = tx;
                // First-seen stamps (read/star/first_seen_at) are never overwritten by a refresh.
                cmd.CommandText = """
                    INSERT INTO items(item_id, source_id, title, link, comments_url, published_at,
                                      summary, image_url, author, first_seen_at)
                    VALUES(@iid, @sid, @title, @link, @comments, @pub, @summary, @img, @author, @seen)
                    ON CONFLICT(item_id) DO UPDATE SET title = @title, summary = @summary, image_url = @img
                    """;
                cmd.Parameters.AddWithValue("@iid", e.ItemId);
                cmd.Parameters.AddWithValue("@sid", e.SourceId);
                cmd.Parameters.AddWithValue("@title", e.Title);
                cmd.Parameters.AddWithValue("@link", e.Link);
                cmd.Parameters.AddWithValue("@comments", (object?)e.CommentsUrl ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@pub", Iso(e.PublishedAt));
                // On conflict only title, summary and image are refreshed. Link, comments url,
                // author and `published_at` keep the values from the first insert.
                cmd.Parameters.AddWithValue("@summary", (object?)e.Summary ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@img", (object?)e.ImageUrl ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@author", (object?)e.Author ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@seen", Iso(now));
                cmd.ExecuteNonQuery();

                // The count covers only newly inserted posts; refreshed ones don't add to it.
                if (!exists) inserted++;
            }
            tx.Commit();
            return inserted;
        }
    }

    public List<Post> QueryPosts(PostQuery q)
    {
        using var c = OpenRead();
        using var cmd = c.CreateCommand();
        // Only posts from active sources are returned; the other filters are ANDed onto this one.
        var where = new List<string> { "s.active = 1" };

        if (q.SourceIds is not null)
        {
            // An empty list returns nothing without querying; null means no source filter.
            if (q.SourceIds.Count == 0) return [];
            where.Add("i.source_id IN (" + InList(cmd, q.SourceIds) + ")");
        }

        // When the flag is false, read and unread posts are returned alike.
        if (q.UnreadOnly) where.Add("i.read = 0");
        if (!string.IsNullOrWhiteSpace(q.TextFilter))
        {
            // Word-tokenized search via the FTS index, with the old substring match kept as a fallback.
            if (FtsQuery(q.TextFilter) is { } fts)
            {
                where.Add("(i.rowid IN (SELECT rowid FROM items_fts WHERE items_fts MATCH @match) OR s.title LIKE @text)");
                // As in `Query`: `@text` is bound in both branches, and under FTS it only widens
                // the match to source titles.
                cmd.Parameters.AddWithValue("@match", fts);
            }
            else
            {
                where.Add("(i.title LIKE @text OR s.title LIKE @text)");
            }

            // The fallback matches post and source titles only. Summaries and authors are
            // searchable only through FTS.
            cmd.Parameters.AddWithValue("@text", "%" + q.TextFilter.Trim() + "%");
        }

        cmd.CommandText = $"""
            {PostSelect}
            WHERE {string.Join(" AND ", where)}
            ORDER BY i.published_at DESC
            LIMIT @limit OFFSET @offset
            """;
        cmd.Parameters.AddWithValue("@limit", q.PageSize);
        // `Page` counts from zero, so the offset is `Page` times `PageSize`.
        cmd.Parameters.AddWithValue("@offset", q.Page * q.PageSize);

        using var r = cmd.ExecuteReader();
        var result = new List<Post>();
        while (r.Read()) result.Add(ReadPost(r));
        return result;
    }

    /// <summary>
    /// Positions must match `PostSelect`.
    /// </summary>
    private static Post ReadPost(SqliteDataReader r) => new(
        ItemId: r.GetString(0), SourceId: r.GetString(1), Title: r.GetString(2), Link: r.GetString(3),
        CommentsUrl: r.IsDBNull(4) ? null : r.GetString(4),
        PublishedAt: DateTimeOffset.Parse(r.GetString(5)),
        Summary: r.IsDBNull(6) ? null : r.GetString(6),
        ImageUrl: r.IsDBNull(7) ? null : r.GetString(7),
        Author: r.IsDBNull(8) ? null : r.GetString(8),
        Read: r.GetInt64(9) != 0, FirstSeenAt: DateTimeOffset.Parse(r.GetString(10)), SourceTitle: r.GetString(11),
        Starred: r.GetInt64(12) != 0,
        StarredAt: r.IsDBNull(13) ? null : DateTimeOffset.Parse(r.GetString(13)));

    /// <summary>Stars/unstars a post.</summary>
    public void SetPostStarred(string itemId, bool starred)
    {
        // Stamps the UTC time when starring and clears it on unstar, mirroring `SetVideoStarred`.
        lock (_gate) Exec("UPDATE items SET starred = @s, starred_at = @at WHERE item_id = @id",
            ("@s", starred ? 1 : 0), ("@at", starred ? IsoPrecise(DateTimeOffset.UtcNow) : null), ("@id", itemId));
    }

    /// <summary>All starred posts, newest-starred first (regardless of source or active-ness).</summary>
    public List<Post> GetStarredPosts()
    {
        using var c = OpenRead();
        using var cmd = c.CreateCommand();
        // No active filter, but the join in `PostSelect` still needs the source row to exist.
        cmd.CommandText = $"{PostSelect} WHERE i.starred = 1 ORDER BY i.starred_at DESC";
        using var r = cmd.ExecuteReader();
        var result = new List<Post>();
        while (r.Read()) result.Add(ReadPost(r));
        return result;
    }

    /// <summary>Unread item counts per source.</summary>
    public Dictionary<string, int> UnreadCountsBySource()
    {
        using var c = OpenRead();
        using var cmd = c.CreateCommand();
        // Sources with no unread posts are absent from the result rather than mapped to 0.
        cmd.CommandText = """
            SELECT i.source_id, COUNT(*)
            FROM items i JOIN sources s ON s.source_id = i.source_id
            WHERE i.read = 0 AND s.active = 1
            GROUP BY i.source_id
            """;
        using var r = cmd.ExecuteReader();
        var result = new Dictionary<string, int>(StringComparer.Ordinal);
        while (r.Read()) result[r.GetString(0)] = r.GetInt32(1);
        return result;
    }

    public void SetRead(string itemId, bool read)
    {
        // An unknown id matches no row and changes nothing.
        lock (_gate) Exec("UPDATE items SET read = @r WHERE item_id = @id", ("@r", read ? 1 : 0), ("@id", itemId));
    }

    public int MarkAllRead(IReadOnlyCollection<string>? sourceIds)
    {
        lock (_gate)
        {
            using var cmd = _db.CreateCommand();
            // A null collection means every post, including those of inactive sources. An empty
            // collection means none and returns 0.
            if (sourceIds is null)
            {
                cmd.CommandText = "UPDATE items SET read = 1 WHERE read = 0";
            }
            else
            {
                if (sourceIds.Count == 0) return 0;
                cmd.CommandText = "UPDATE items SET read = 1 WHERE read = 0 AND source_id IN (" + InList(cmd, sourceIds) + ")";
            }

            return cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// All deletes run in one transaction, so either every listed source is pruned or none is.
    /// Sources not listed are untouched, and starred posts are always kept. If a source is listed
    /// twice, both deletes run, so the later of its two cutoffs removes more.
    /// </summary>
    public int PrunePosts(IReadOnlyList<(string SourceId, DateTimeOffset Cutoff)> cutoffs)
    {
        lock (_gate)
        {
            using var tx = _db.BeginTransaction();
            int deleted = 0;
            foreach (var (sourceId, cutoff) in cutoffs)
            {
                using var cmd = _db.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText = "DELETE FROM items WHERE source_id = @sid AND starred = 0 AND published_at < @cutoff";
                cmd.Parameters.AddWithValue("@sid", sourceId);
                cmd.Parameters.AddWithValue("@cutoff", Iso(cutoff));
                // Sums the rows deleted by each per-source delete into the returned total.
                deleted += cmd.ExecuteNonQuery();
            }

            tx.Commit();
            return deleted;
        }
    }

    /// <summary>
    /// Read connections are owned by the `using` blocks of their methods and are not closed here.
    /// Any write after this call fails, because `_db` is disposed.
    /// </summary>
    public void Dispose()
    {
        // Under _gate, so a write still running on another thread finishes before the connection closes.
        lock (_gate)
        {
            _db.Close();
            SqliteConnection.ClearPool(_db); // release the file handle (Windows holds files while pooled connections live)
            _db.Dispose();
        }
    }

    // ---------------------------------------------------------------- shared feed plumbing

    /// <summary>Records a failed poll: bumps the error count and sets exponential backoff (capped at 24h).</summary>
    private void SaveFeedPollError(string table, string keyColumn, string key, string error, DateTimeOffset now)
    {
        lock (_gate)
        {
            // A missing row makes `Scalar` return null, and `Convert.ToInt32(null)` gives 0. The
            // count becomes 1, and the update then matches no row.
            var count = Convert.ToInt32(Scalar(
                $"SELECT error_count FROM {table} WHERE {keyColumn} = @id", ("@id", key))) + 1;
            // The backoff doubles with each consecutive failure: counts 1, 2, 3, 4 and 5 give 1,
            // 2, 4, 8 and 16 hours, and count 6 onward is capped at 24.
            var backoffHours = Math.Min(24, Math.Pow(2, count - 1));
            // The error text is cut to 300 characters before storing.
            Exec($"""
                UPDATE {table} SET last_polled_at = @now, error_count = @count,
                    backoff_until = @until, last_error = @err
                WHERE {keyColumn} = @id
                """,
                ("@now", Iso(now)), ("@count", count), ("@until", Iso(now.AddHours(backoffHours))),
                ("@err", error.Length > 300 ? error[..300] : error), ("@id", key));
        }
    }

    /// <summary>Records a successful poll: clears backoff and stores the HTTP cache validators.</summary>
    private void SaveFeedPollSuccess(string table, string keyColumn, string key, string? etag, string? lastModified, DateTimeOffset now)
    {
        // Null validators are stored as NULL, so a response without an ETag or Last-Modified
        // clears the old ones.
        lock (_gate) Exec($"""
            UPDATE {table} SET etag = @etag, last_modified = @lm, last_polled_at = @now,
                error_count = 0, backoff_until = NULL, last_error = NULL
            WHERE {keyColumn} = @id
            """, ("@etag", etag), ("@lm", lastModified), ("@now", Iso(now)), ("@id", key));
    }

    /// <summary>Records a successful poll that returned no content (304).</summary>
    private void SaveFeedPollNotModified(string table, string keyColumn, string key, DateTimeOffset now)
    {
        // Leaves the stored validators in place, so the next conditional request can reuse them.
        lock (_gate) Exec($"UPDATE {table} SET last_polled_at = @now, error_count = 0, backoff_until = NULL, last_error = NULL WHERE {keyColumn} = @id",
            ("@now", Iso(now)), ("@id", key));
    }

    /// <summary>Deactivates feeds missing from the given set (optionally scoped). Must run inside the import transaction.</summary>
    private int DeactivateMissing(SqliteTransaction tx, string table, string keyColumn, IReadOnlyCollection<string> keep, string extraWhere = "")
    {
        // Runs on the caller's transaction, so a deactivation rolls back together with a failed
        // import.
        using var cmd = _db.CreateCommand();
        cmd.Transaction = tx;
        // An empty keep set deactivates every active row in scope, and avoids emitting `NOT IN
        // ()`. `extraWhere` must be empty or begin with `AND`. Only rows that were active are
        // counted.
        cmd.CommandText = keep.Count == 0
            ? "UPDATE " + table + " SET active = 0 WHERE active = 1 " + extraWhere
            : $"UPDATE {table} SET active = 0 WHERE active = 1 {extraWhere} AND {keyColumn} NOT IN ({InList(cmd, keep)})";
        return cmd.ExecuteNonQuery();
    }

    /// <summary>Adds a bound `IN (...)` parameter list and returns its placeholder names joined for SQL.</summary>
    private static string InList(SqliteCommand cmd, IReadOnlyCollection<string> values)
    {
        var placeholders = new List<string>(values.Count);
        // Numbering starts at the command's current parameter count, so names don't repeat within
        // one command. For example, a command that already holds two parameters gets `@in2`,
        // `@in3` and so on.
        int i = cmd.Parameters.Count;
        foreach (var v in values)
        {
            var p = $"@in{i++}";
            placeholders.Add(p);
            cmd.Parameters.AddWithValue(p, v);
        }
        return string.Join(",", placeholders);
    }

    /// <summary>
    /// Converted to UTC and formatted to the whole second with a fixed width, so text comparison in
    /// SQL matches time order. For example, 12:00 at +02:00 is stored as 10:00Z, and fractional
    /// seconds are dropped.
    /// </summary>
    private static string Iso(DateTimeOffset t) =>
        t.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

    /// <summary>7-digit fractional timestamp for starred_at, so star order holds below second granularity.</summary>
    private static string IsoPrecise(DateTimeOffset t) =>
        t.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'", CultureInfo.InvariantCulture);

    // ---------------------------------------------------------------- query helpers

    private static Channel ReadChannel(SqliteDataReader r) => new(
        ChannelId: r.GetString(0), Title: r.GetString(1), Url: r.IsDBNull(2) ? null : r.GetString(2),
        Active: r.GetInt64(3) != 0,
        Etag: r.IsDBNull(4) ? null : r.GetString(4),
        LastModified: r.IsDBNull(5) ? null : r.GetString(5),
        LastPolledAt: r.IsDBNull(6) ? null : DateTimeOffset.Parse(r.GetString(6)),
        ErrorCount: r.GetInt32(7),
        BackoffUntil: r.IsDBNull(8) ? null : DateTimeOffset.Parse(r.GetString(8)),
        LastError: r.IsDBNull(9) ? null : r.GetString(9),
        Dead: r.GetInt64(10) != 0,
        Dormant: r.GetInt64(11) != 0);

    /// <summary>
    /// Positions must match the column list in `GetSources`.
    /// </summary>
    private static Source ReadSource(SqliteDataReader r) => new(
        SourceId: r.GetString(0), Section: r.GetString(1), Title: r.GetString(2), FeedUrl: r.GetString(3),
        Homepage: r.IsDBNull(4) ? null : r.GetString(4),
        Active: r.GetInt64(5) != 0,
        Etag: r.IsDBNull(6) ? null : r.GetString(6),
        LastModified: r.IsDBNull(7) ? null : r.GetString(7),
        LastPolledAt: r.IsDBNull(8) ? null : DateTimeOffset.Parse(r.GetString(8)),
        ErrorCount: r.GetInt32(9),
        BackoffUntil: r.IsDBNull(10) ? null : DateTimeOffset.Parse(r.GetString(10)),
        LastError: r.IsDBNull(11) ? null : r.GetString(11));

    /// <summary>
    /// Null arguments become `DBNull`, so callers can pass nullable values directly. The command
    /// has no transaction, so this helper is used only outside the transactional methods.
    /// </summary>
    private void Exec(string sql, params (string Name, object? Value)[] args)
    {
        using var cmd = _db.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (n, v) in args) cmd.Parameters.AddWithValue(n, v ?? DBNull.Value);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns the raw first column of the first row: a `long` for `COUNT` or `user_version`, and
    /// null when no row matches.
    /// </summary>
    private object? Scalar(string sql, params (string Name, object? Value)[] args)
    {
        using var cmd = _db.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (n, v) in args) cmd.Parameters.AddWithValue(n, v ?? DBNull.Value);
        return cmd.ExecuteScalar();
    }

    /// <summary>
    /// Same as `Scalar` but bound to the caller's open transaction, so existence checks inside an
    /// import or upsert see rows written earlier in it.
    /// </summary>
    private object? ScalarTx(SqliteTransaction tx, string sql, params (string Name, object? Value)[] args)
    {
        using var cmd = _db.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = sql;
        foreach (var (n, v) in args) cmd.Parameters.AddWithValue(n, v ?? DBNull.Value);
        return cmd.ExecuteScalar();
    }
}
