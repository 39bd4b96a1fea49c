using System.Globalization;

using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace SysaVan.Booth.Services.Storage;

/// <summary>
/// Incremental schema upgrader. Reads PRAGMA user_version, applies any missing migrations in order,
/// and bumps user_version after each. Existing rows are preserved.
/// </summary>
public sealed class SchemaMigrator
{
    /// <summary>HEAD schema version. Bump and add a migration in the same commit.</summary>
    public const int HeadVersion = 30;

    /// <summary>
    /// Only Migrate logs; all the migration and helper methods are static and report failures by
    /// throwing.
    /// </summary>
    private readonly ILogger<SchemaMigrator> _log;

    public SchemaMigrator(ILogger<SchemaMigrator> log)
    {
        _log = log;
    }

    /// <summary>
    /// Expects an open connection with no transaction already running, because every step calls
    /// BeginTransaction on it. A fresh database reads as version 0, so all 30 steps run, each in
    /// its own transaction. A database at 27 runs only 28, 29 and 30.
    /// </summary>
    public void Migrate(SqliteConnection connection)
    {
        var current = ReadUserVersion(connection);
        // A version above head means the file was written by a build with a newer schema; running
        // older steps would not bring it back, so nothing is touched and the method returns after
        // logging.
        if (current > HeadVersion)
        {
            _log.LogWarning(
                "Database user_version {Current} is newer than this build's head {Head}; skipping migrations",
                current, HeadVersion);
            return;
        }

        // When the versions are equal, the loop below would run zero times anyway; this branch
        // only adds a debug log for that case.
        if (current == HeadVersion)
        {
            _log.LogDebug("Database already at head version {Version}", HeadVersion);
            return;
        }

        // Steps run strictly in ascending order, because each ApplyV assumes the tables and
        // columns from all earlier steps exist. With current = 27, target takes 28, 29 and 30 and
        // is logged as 27 -> 28, 28 -> 29 and 29 -> 30.
        for (var target = current + 1; target <= HeadVersion; target++)
        {
            _log.LogInformation("Applying migration {From} -> {To}", target - 1, target);

            using var tx = connection.BeginTransaction();
            ApplyMigration(connection, tx, target);
            // The version write is enlisted in the same transaction as the schema changes, so the
            // stored version only moves forward once that step's DDL commits.
            using (var cmd = connection.CreateCommand())
            {
                cmd.Transaction = tx;
                // target is an int produced by the loop, so the interpolated text is always a
                // plain integer literal.
                cmd.CommandText = $"PRAGMA user_version = {target};";
                cmd.ExecuteNonQuery();
            }

            tx.Commit();
        }
    }

    /// <summary>
    /// Microsoft.Data.Sqlite returns SQLite integers as long, so the pattern match covers the
    /// normal result. Any other result, such as null, is treated as version 0, which makes Migrate
    /// start again from ApplyV1. The cast assumes the stored value fits in an int.
    /// </summary>
    private static int ReadUserVersion(SqliteConnection connection)
    {
        using var cmd = connection.CreateCommand();
        cmd.CommandText = "PRAGMA user_version;";
        var result = cmd.ExecuteScalar();
        return result is long value ? (int)value : 0;
    }

    /// <summary>Dispatch to the migration for the given target version.</summary>
    private static void ApplyMigration(SqliteConnection connection, SqliteTransaction tx, int target)
    {
        // Dispatches each target to the ApplyV method of the same number. The default case throws
        // InvalidOperationException for any target without a method, including a HeadVersion
        // raised beyond 30.
        switch (target)
        {
            case 1: ApplyV1(connection, tx); break;
            case 2: ApplyV2(connection, tx); break;
            case 3: ApplyV3(connection, tx); break;
            case 4: ApplyV4(connection, tx); break;
            case 5: ApplyV5(connection, tx); break;
            case 6: ApplyV6(connection, tx); break;
            case 7: ApplyV7(connection, tx); break;
            case 8: ApplyV8(connection, tx); break;
            case 9: ApplyV9(connection, tx); break;
            case 10: ApplyV10(connection, tx); break;
            case 11: ApplyV11(connection, tx); break;
            case 12: ApplyV12(connection, tx); break;
            case 13: ApplyV13(connection, tx); break;
            case 14: ApplyV14(connection, tx); break;
            case 15: ApplyV15(connection, tx); break;
            case 16: ApplyV16(connection, tx); break;
            case 17: ApplyV17(connection, tx); break;
            case 18: ApplyV18(connection, tx); break;
            case 19: ApplyV19(connection, tx); break;
            case 20: ApplyV20(connection, tx); break;
            case 21: ApplyV21(connection, tx); break;
            case 22: ApplyV22(connection, tx); break;
            case 23: ApplyV23(connection, tx); break;
            case 24: ApplyV24(connection, tx); break;
            case 25: ApplyV25(connection, tx); break;
            case 26: ApplyV26(connection, tx); break;
            case 27: ApplyV27(connection, tx); break;
            case 28: ApplyV28(connection, tx); break;
            case 29: ApplyV29(connection, tx); break;
            case 30: ApplyV30(connection, tx); break;
            default:
                throw new InvalidOperationException($"No migration defined for version {target}");
        }
    }

    /// <summary>
    /// Builds the base schema: the upload queue, the share queue and the event session table, with
    /// their indexes. It uses plain CREATE without IF NOT EXISTS, so it relies on running only
    /// against a database whose user_version is still 0.
    /// </summary>
    private static void ApplyV1(SqliteConnection connection, SqliteTransaction tx)
    {
        // status is limited by a CHECK to four values. file_size_bytes must be positive, so an
        // empty file cannot be queued. Timestamps are stored as TEXT.
        Execute(connection, tx, """
            CREATE TABLE upload_queue (
                id                     INTEGER PRIMARY KEY,
                event_id               TEXT    NOT NULL,
                local_media_key        TEXT    NOT NULL,
                file_path              TEXT    NOT NULL,
                file_size_bytes        INTEGER NOT NULL CHECK (file_size_bytes > 0),
                content_type           TEXT    NOT NULL,
                cloud_media_id         TEXT    NULL,
                status                 TEXT    NOT NULL CHECK (status IN ('queued','uploading','succeeded','failed')),
                attempts               INTEGER NOT NULL DEFAULT 0,
                next_attempt_at        TEXT    NOT NULL,
                last_error             TEXT    NULL,
                s3_multipart_upload_id TEXT    NULL,
                s3_part_etags          TEXT    NULL,
                created_at             TEXT    NOT NULL,
                updated_at             TEXT    NOT NULL
            );
            """);
        // Unique over (event_id, local_media_key), so inserting the same media key twice for one
        // event fails with a constraint error instead of creating a second row.
        Execute(connection, tx, """
            CREATE UNIQUE INDEX ux_upload_queue_event_localkey
                ON upload_queue(event_id, local_media_key);
            """);
        // Column order matches a lookup that fixes event_id and status, then ranges over
        // next_attempt_at.
        Execute(connection, tx, """
            CREATE INDEX ix_upload_queue_drain
                ON upload_queue(event_id, status, next_attempt_at);
            """);

        // local_media_keys is a single TEXT column, so one share row can refer to several media
        // items through whatever encoding the writer uses.
        Execute(connection, tx, """
            CREATE TABLE share_queue (
                id               INTEGER PRIMARY KEY,
                type             TEXT    NOT NULL CHECK (type IN ('sms','email')),
                recipient        TEXT    NOT NULL,
                local_media_keys TEXT    NOT NULL,
                event_id         TEXT    NOT NULL,
                status           TEXT    NOT NULL CHECK (status IN ('queued','waiting_upload','sending','sent','failed')),
                attempts         INTEGER NOT NULL DEFAULT 0,
                created_at       TEXT    NOT NULL,
                sent_at          TEXT    NULL,
                last_error       TEXT    NULL
            );
            """);
        // This index and ix_share_queue_drain from V3 are recreated by name in V17, because
        // dropping share_queue there also drops its indexes.
        Execute(connection, tx, "CREATE INDEX ix_share_queue_status ON share_queue(status);");

        Execute(connection, tx, """
            CREATE TABLE event_session (
                event_id     TEXT PRIMARY KEY,
                watch_folder TEXT NOT NULL,
                status       TEXT NOT NULL CHECK (status IN ('active','stopped')),
                started_at   TEXT NOT NULL,
                stopped_at   TEXT NULL
            );
            """);
        // A partial unique index that covers only rows whose status is 'active'. At most one event
        // session can be active at a time, while any number of stopped rows can exist.
        Execute(connection, tx, """
            CREATE UNIQUE INDEX ux_event_session_active
                ON event_session(status) WHERE status = 'active';
            """);
    }

    /// <summary>
    /// Descending created_at lets newest-first listings within one event read the index in order.
    /// </summary>
    private static void ApplyV2(SqliteConnection connection, SqliteTransaction tx)
    {
        // Index upload_queue rows by recency within an event.
        Execute(connection, tx, """
            CREATE INDEX ix_upload_queue_event_created
                ON upload_queue(event_id, created_at DESC);
            """);
    }

    /// <summary>
    /// Each NOT NULL column added here carries a DEFAULT, because SQLite requires a non-null
    /// default when ADD COLUMN declares NOT NULL. Existing share rows get consent_given 0 and the
    /// placeholder consent text.
    /// </summary>
    private static void ApplyV3(SqliteConnection connection, SqliteTransaction tx)
    {
        // Cloud log ids for a share row.
        Execute(connection, tx, "ALTER TABLE share_queue ADD COLUMN cloud_log_ids TEXT NULL;");

        // Consent metadata.
        Execute(connection, tx, "ALTER TABLE share_queue ADD COLUMN consent_given INTEGER NOT NULL DEFAULT 0;");
        Execute(connection, tx, "ALTER TABLE share_queue ADD COLUMN consent_text TEXT NOT NULL DEFAULT '(not collected)';");

        // Backoff + audit timestamps to mirror upload_queue.
        Execute(connection, tx,
            "ALTER TABLE share_queue ADD COLUMN next_attempt_at TEXT NOT NULL DEFAULT '1970-01-01T00:00:00.0000000+00:00';");
        // Existing rows receive the Unix epoch in the same round-trip ISO format as other
        // timestamps. That string sorts before any later timestamp in this format, so those rows
        // read as already past their next attempt time.
        Execute(connection, tx,
            "ALTER TABLE share_queue ADD COLUMN updated_at TEXT NOT NULL DEFAULT '1970-01-01T00:00:00.0000000+00:00';");

        // Index on (event_id, status, next_attempt_at) so the drain query can find due items without
        // a full table scan as the queue grows.
        Execute(connection, tx, """
            CREATE INDEX ix_share_queue_drain
                ON share_queue(event_id, status, next_attempt_at);
            """);
    }

    /// <summary>
    /// Adds width and height to upload_queue, both defaulting to 0 for existing rows.
    /// </summary>
    private static void ApplyV4(SqliteConnection connection, SqliteTransaction tx)
    {
        // Captured dimensions for each upload; 0 on rows that existed before this migration.
        Execute(connection, tx, "ALTER TABLE upload_queue ADD COLUMN width INTEGER NOT NULL DEFAULT 0;");
        Execute(connection, tx, "ALTER TABLE upload_queue ADD COLUMN height INTEGER NOT NULL DEFAULT 0;");
    }

    /// <summary>
    /// Creates station_session keyed by the token itself, so one token maps to one row.
    /// device_label defaults to an empty string.
    /// </summary>
    private static void ApplyV5(SqliteConnection connection, SqliteTransaction tx)
    {
        // Persisted station session tokens.
        Execute(connection, tx, """
            CREATE TABLE station_session (
                token        TEXT PRIMARY KEY,
                issued_at    TEXT NOT NULL,
                last_seen_at TEXT NOT NULL,
                device_label TEXT NOT NULL DEFAULT ''
            );
            """);
        // Indexes last_seen_at so sessions can be found by how recently they were seen without
        // scanning the table.
        Execute(connection, tx, """
            CREATE INDEX ix_station_session_last_seen
                ON station_session(last_seen_at);
            """);
    }

    /// <summary>
    /// Adds a nullable blurhash column to upload_queue.
    /// </summary>
    private static void ApplyV6(SqliteConnection connection, SqliteTransaction tx)
    {
        // Per-upload BlurHash; nullable so earlier rows aren't blocked.
        Execute(connection, tx, "ALTER TABLE upload_queue ADD COLUMN blurhash TEXT NULL;");
    }

    /// <summary>
    /// Adds run_session_id to event_session and adds event_id plus run_session_id to
    /// station_session. All three columns are nullable, so existing rows keep NULL.
    /// </summary>
    private static void ApplyV7(SqliteConnection connection, SqliteTransaction tx)
    {
        // Track which cloud run session each event was opened against.
        Execute(connection, tx, "ALTER TABLE event_session ADD COLUMN run_session_id TEXT NULL;");

        // Station sessions also pick up an event_id + run_session_id pair.
        Execute(connection, tx, "ALTER TABLE station_session ADD COLUMN event_id TEXT NULL;");
        Execute(connection, tx, "ALTER TABLE station_session ADD COLUMN run_session_id TEXT NULL;");
        // From this step on, CREATE statements use IF NOT EXISTS, so the step does not fail if the
        // object is already present.
        Execute(connection, tx, """
            CREATE INDEX IF NOT EXISTS ix_station_session_run
                ON station_session(run_session_id);
            """);
    }

    /// <summary>
    /// Adds an index on (event_id, file_path) for lookups of upload_queue rows by path within one
    /// event.
    /// </summary>
    private static void ApplyV8(SqliteConnection connection, SqliteTransaction tx)
    {
        // Composite index for per-event lookups of upload_queue rows by file path.
        Execute(connection, tx, """
            CREATE INDEX IF NOT EXISTS ix_upload_queue_event_filepath
                ON upload_queue(event_id, file_path);
            """);
    }

    /// <summary>
    /// Creates the local variant cache. There is one row per local_media_key, and each row records
    /// its parent_media_id and event.
    /// </summary>
    private static void ApplyV9(SqliteConnection connection, SqliteTransaction tx)
    {
        // Local cache of AI variants produced for captured originals.
        // cache_path: local path of the downloaded variant file.
        Execute(connection, tx, """
            CREATE TABLE IF NOT EXISTS variant_media (
                local_media_key  TEXT    PRIMARY KEY,
                media_id         TEXT    NOT NULL,
                parent_media_id  TEXT    NOT NULL,
                event_id         TEXT    NOT NULL,
                variant_type     TEXT    NOT NULL,
                file_name        TEXT    NOT NULL,
                content_type     TEXT    NOT NULL,
                width            INTEGER NOT NULL DEFAULT 0,
                height           INTEGER NOT NULL DEFAULT 0,
                cache_path       TEXT    NOT NULL,
                created_at       TEXT    NOT NULL,
                updated_at       TEXT    NOT NULL
            );
            """);
        // Supports listing the variants of one parent media within an event.
        Execute(connection, tx, """
            CREATE INDEX IF NOT EXISTS ix_variant_media_event_parent
                ON variant_media(event_id, parent_media_id);
            """);
        // Supports newest-first listing of variants per event, following the same pattern as
        // ix_upload_queue_event_created.
        Execute(connection, tx, """
            CREATE INDEX IF NOT EXISTS ix_variant_media_event_created
                ON variant_media(event_id, created_at DESC);
            """);

        // Per-event sync cursor for variant polling.
        Execute(connection, tx, """
            CREATE TABLE IF NOT EXISTS variant_sync_state (
                event_id   TEXT PRIMARY KEY,
                cursor     TEXT NULL,
                updated_at TEXT NOT NULL
            );
            """);
    }

    /// <summary>
    /// Creates the print subsystem tables. print_queue repeats upload_queue's status, attempts and
    /// next_attempt_at columns.
    /// </summary>
    private static void ApplyV10(SqliteConnection connection, SqliteTransaction tx)
    {
        // Printing subsystem. Two new tables:
        //   print_queue     — job stream paralleling upload_queue. `printer_config_id` is
        //                     nullable.
        //   printer_configs — one row per configured printer. `is_strip_config` and `enabled`
        //                     are 0/1 INTEGERs; `paper_size` and `fit_mode` are checked TEXT.
        Execute(connection, tx, """
            CREATE TABLE IF NOT EXISTS print_queue (
                id                INTEGER PRIMARY KEY,
                event_id          TEXT    NOT NULL,
                local_media_key   TEXT    NOT NULL,
                copies            INTEGER NOT NULL CHECK (copies > 0),
                status            TEXT    NOT NULL CHECK (status IN ('queued','printing','done','failed')),
                attempts          INTEGER NOT NULL DEFAULT 0,
                next_attempt_at   TEXT    NOT NULL,
                printer_config_id INTEGER NULL,
                requested_class   TEXT    NOT NULL CHECK (requested_class IN ('standard','strip')),
                created_at        TEXT    NOT NULL,
                updated_at        TEXT    NOT NULL,
                last_error        TEXT    NULL
            );
            """);
        // Uses the same (event_id, status, next_attempt_at) layout as the upload and share drain
        // indexes.
        Execute(connection, tx, """
            CREATE INDEX IF NOT EXISTS ix_print_queue_drain
                ON print_queue(event_id, status, next_attempt_at);
            """);

        // paper_size accepts only the three listed sizes, and fit_mode accepts only 'fit' or
        // 'fill'. enabled defaults to 1, so a new printer row is on unless it is set otherwise.
        Execute(connection, tx, """
            CREATE TABLE IF NOT EXISTS printer_configs (
                id                   INTEGER PRIMARY KEY,
                name                 TEXT    NOT NULL,
                windows_printer_name TEXT    NOT NULL,
                paper_size           TEXT    NOT NULL CHECK (paper_size IN ('4x6','5x7','6x8')),
                is_strip_config      INTEGER NOT NULL DEFAULT 0,
                fit_mode             TEXT    NOT NULL CHECK (fit_mode IN ('fit','fill')),
                offset_x             INTEGER NOT NULL DEFAULT 0,
                offset_y             INTEGER NOT NULL DEFAULT 0,
                bleed_px             INTEGER NOT NULL DEFAULT 0,
                enabled              INTEGER NOT NULL DEFAULT 1,
                created_at           TEXT    NOT NULL,
                updated_at           TEXT    NOT NULL
            );
            """);
    }

    /// <summary>
    /// Adds print_config_ids to event_session as nullable TEXT, so a selection of several printers
    /// is stored in one column value.
    /// </summary>
    private static void ApplyV11(SqliteConnection connection, SqliteTransaction tx)
    {
        // Persist the operator's printer selection for the event.
        Execute(connection, tx,
            "ALTER TABLE event_session ADD COLUMN print_config_ids TEXT NULL;");
    }

    /// <summary>
    /// Adds two nullable TEXT columns to event_session for carryover data.
    /// </summary>
    private static void ApplyV12(SqliteConnection connection, SqliteTransaction tx)
    {
        // Carryover of unprocessed queue items and variant state to the next event.
        Execute(connection, tx, "ALTER TABLE event_session ADD COLUMN carryover_queues TEXT NULL;");
        Execute(connection, tx, "ALTER TABLE event_session ADD COLUMN carryover_state TEXT NULL;");
    }

    /// <summary>
    /// Adds driver_settings as a nullable BLOB. Existing printers have none stored.
    /// </summary>
    private static void ApplyV13(SqliteConnection connection, SqliteTransaction tx)
    {
        // Persist each printer's driver settings as an opaque BLOB.
        Execute(connection, tx, "ALTER TABLE printer_configs ADD COLUMN driver_settings BLOB NULL;");
    }

    /// <summary>
    /// Adds the three auto-print switches. Existing printers come out with auto_print 0,
    /// auto_print_originals 1 and auto_print_transforms 0. The index is built from concatenated
    /// strings; the \n only formats the SQL text.
    /// </summary>
    private static void ApplyV14(SqliteConnection connection, SqliteTransaction tx)
    {
        // Per-printer auto-print switches.
        //
        //   auto_print            — per-printer switch.
        //   auto_print_originals  — print original captures to this printer. Default ON.
        //   auto_print_transforms — default OFF.
        Execute(connection, tx,
            "ALTER TABLE printer_configs ADD COLUMN auto_print INTEGER NOT NULL DEFAULT 0;");
        Execute(connection, tx,
            "ALTER TABLE printer_configs ADD COLUMN auto_print_originals INTEGER NOT NULL DEFAULT 1;");
        Execute(connection, tx,
            "ALTER TABLE printer_configs ADD COLUMN auto_print_transforms INTEGER NOT NULL DEFAULT 0;");
        // Lookup index on the (event_id, local_media_key) column pair.
        Execute(connection, tx,
            "CREATE INDEX IF NOT EXISTS ix_print_queue_event_key\n"
          + "    ON print_queue(event_id, local_media_key);");
    }

    /// <summary>
    /// Adds two nullable columns so variant rows in upload_queue can point back to a parent key and
    /// carry a type. Original captures leave them NULL.
    /// </summary>
    private static void ApplyV15(SqliteConnection connection, SqliteTransaction tx)
    {
        // Link AI variant upload rows to their parent media key and variant type.
        Execute(connection, tx, "ALTER TABLE upload_queue ADD COLUMN parent_local_media_key TEXT NULL;");
        Execute(connection, tx, "ALTER TABLE upload_queue ADD COLUMN variant_type TEXT NULL;");
    }

    /// <summary>
    /// The three ColumnExists checks make each ALTER a no-op if its column is already present.
    /// Because of these checks, this step can run on a table that already has some of these columns
    /// without failing on a duplicate column.
    /// </summary>
    private static void ApplyV16(SqliteConnection connection, SqliteTransaction tx)
    {
        // Camera capture flow. Two new tables:
        //   capture_session – one row per capture run.
        //   capture_output  – per-file index of finalized outputs.
        // Three ADD COLUMN ops are wrapped in a runtime check so the migration is safely
        // re-runnable if a partial migration left one of the columns behind. The CREATE
        // TABLE ops use IF NOT EXISTS already.
        Execute(connection, tx, """
            CREATE TABLE IF NOT EXISTS capture_session (
                session_id       TEXT    PRIMARY KEY,
                event_id         TEXT    NOT NULL,
                mode             TEXT    NOT NULL,
                status           TEXT    NOT NULL CHECK (status IN ('active','finished','cancelled')),
                shots_taken      INTEGER NOT NULL DEFAULT 0,
                originals_folder TEXT    NOT NULL,
                started_at       TEXT    NOT NULL,
                finished_at      TEXT    NULL
            );
            """);
        // Supports newest-first listing of capture sessions per event.
        Execute(connection, tx, """
            CREATE INDEX IF NOT EXISTS ix_capture_session_event_started
                ON capture_session(event_id, started_at DESC);
            """);
        // Keyed by path, so each file path is recorded at most once, under one role and session.
        Execute(connection, tx, """
            CREATE TABLE IF NOT EXISTS capture_output (
                path       TEXT PRIMARY KEY,
                role       TEXT NOT NULL,
                session_id TEXT NOT NULL,
                event_id   TEXT NOT NULL,
                created_at TEXT NOT NULL
            );
            """);
        // auto_print_prints defaults to 1 and auto_print_photos defaults to 0, so existing
        // printers are opted in to prints and opted out of photos.
        if (!ColumnExists(connection, tx, "upload_queue", "capture_kind"))
        {
            Execute(connection, tx, "ALTER TABLE upload_queue ADD COLUMN capture_kind TEXT NULL;");
        }
        if (!ColumnExists(connection, tx, "printer_configs", "auto_print_prints"))
        {
            Execute(connection, tx,
                "ALTER TABLE printer_configs ADD COLUMN auto_print_prints INTEGER NOT NULL DEFAULT 1;");
        }
        if (!ColumnExists(connection, tx, "printer_configs", "auto_print_photos"))
        {
            Execute(connection, tx,
                "ALTER TABLE printer_configs ADD COLUMN auto_print_photos INTEGER NOT NULL DEFAULT 0;");
        }
    }

    /// <summary>
    /// Both changes are guarded by ColumnExists. The rebuild is skipped when share_queue already
    /// has ai_call, and the ALTER is skipped when upload_queue already has succeeded_at.
    /// </summary>
    private static void ApplyV17(SqliteConnection connection, SqliteTransaction tx)
    {
        // Two changes:
        //   1. share_queue gains a 'waiting_ai' status plus ai_call / send_now flags. SQLite
        //      can't alter a CHECK constraint, so the table is rebuilt with the
        //      "create-new + copy + drop + rename" pattern.
        //   2. upload_queue gains a nullable succeeded_at timestamp.
        if (!ColumnExists(connection, tx, "share_queue", "ai_call"))
        {
            // The new table repeats every column and default that V1 and V3 gave share_queue. It
            // adds 'waiting_ai' to the status CHECK and adds ai_call and send_now, both defaulting
            // to 0.
            Execute(connection, tx, """
                CREATE TABLE share_queue_v17 (
                    id               INTEGER PRIMARY KEY,
                    type             TEXT    NOT NULL CHECK (type IN ('sms','email')),
                    recipient        TEXT    NOT NULL,
                    local_media_keys TEXT    NOT NULL,
                    event_id         TEXT    NOT NULL,
                    status           TEXT    NOT NULL CHECK (status IN ('queued','waiting_upload','waiting_ai','sending','sent','failed')),
                    attempts         INTEGER NOT NULL DEFAULT 0,
                    created_at       TEXT    NOT NULL,
                    sent_at          TEXT    NULL,
                    last_error       TEXT    NULL,
                    cloud_log_ids    TEXT    NULL,
                    consent_given    INTEGER NOT NULL DEFAULT 0,
                    consent_text     TEXT    NOT NULL DEFAULT '(not collected)',
                    next_attempt_at  TEXT    NOT NULL DEFAULT '1970-01-01T00:00:00.0000000+00:00',
                    updated_at       TEXT    NOT NULL DEFAULT '1970-01-01T00:00:00.0000000+00:00',
                    ai_call          INTEGER NOT NULL DEFAULT 0,
                    send_now         INTEGER NOT NULL DEFAULT 0
                );
                """);
            // Copies the rows with their original id values, so any id a row had before the
            // rebuild is kept. ai_call and send_now are left out of the column list, so every
            // copied row takes their default of 0.
            Execute(connection, tx, """
                INSERT INTO share_queue_v17
                    (id, type, recipient, local_media_keys, event_id, status, attempts,
                     created_at, sent_at, last_error, cloud_log_ids, consent_given,
                     consent_text, next_attempt_at, updated_at)
                SELECT id, type, recipient, local_media_keys, event_id, status, attempts,
                       created_at, sent_at, last_error, cloud_log_ids, consent_given,
                       consent_text, next_attempt_at, updated_at
                FROM share_queue;
                """);
            // The old table is dropped only after the copy has run in the same transaction, so a
            // failure here rolls back to the original table with its data.
            Execute(connection, tx, "DROP TABLE share_queue;");
            Execute(connection, tx, "ALTER TABLE share_queue_v17 RENAME TO share_queue;");
            // Dropping share_queue removed both of its indexes, so they are recreated by their
            // original names on the renamed table.
            Execute(connection, tx,
                "CREATE INDEX ix_share_queue_status ON share_queue(status);");
            Execute(connection, tx, """
                CREATE INDEX ix_share_queue_drain
                    ON share_queue(event_id, status, next_attempt_at);
                """);
        }

        // Adds succeeded_at to upload_queue, left NULL on existing rows.
        if (!ColumnExists(connection, tx, "upload_queue", "succeeded_at"))
        {
            Execute(connection, tx,
                "ALTER TABLE upload_queue ADD COLUMN succeeded_at TEXT NULL;");
        }
    }

    /// <summary>
    /// Adds a nullable upload_url_media_id to upload_queue when it is not already present.
    /// </summary>
    private static void ApplyV18(SqliteConnection connection, SqliteTransaction tx)
    {
        // Nullable upload_url_media_id on upload_queue. Additive ALTER.
        if (!ColumnExists(connection, tx, "upload_queue", "upload_url_media_id"))
        {
            Execute(connection, tx,
                "ALTER TABLE upload_queue ADD COLUMN upload_url_media_id TEXT NULL;");
        }
    }

    /// <summary>
    /// Each printer's auto-print copy count defaults to 1.
    /// </summary>
    private static void ApplyV19(SqliteConnection connection, SqliteTransaction tx)
    {
        // printer_configs.auto_print_copies — copies per auto-printed job. Defaults to 1.
        if (!ColumnExists(connection, tx, "printer_configs", "auto_print_copies"))
        {
            Execute(connection, tx,
                "ALTER TABLE printer_configs ADD COLUMN auto_print_copies INTEGER NOT NULL DEFAULT 1;");
        }

        // print_queue.auto_queued — 1 on rows that came from auto-print. Existing rows are
        // backfilled as auto-queued.
        if (!ColumnExists(connection, tx, "print_queue", "auto_queued"))
        {
            Execute(connection, tx,
                "ALTER TABLE print_queue ADD COLUMN auto_queued INTEGER NOT NULL DEFAULT 0;");
            Execute(connection, tx, "UPDATE print_queue SET auto_queued = 1;");
        }
    }

    /// <summary>
    /// A single timestamp is taken before either backfill, so both new columns receive exactly the
    /// same value in one run of this step.
    /// </summary>
    private static void ApplyV20(SqliteConnection connection, SqliteTransaction tx)
    {
        // Persist when each auto-print route was enabled, as a UTC ISO-8601 timestamp
        // alongside the bool.
        var nowIso = System.DateTimeOffset.UtcNow.ToString("o", CultureInfo.InvariantCulture);
        // Each _since column is added and backfilled together, so the UPDATE never runs against a
        // column that was already present.
        if (!ColumnExists(connection, tx, "printer_configs", "auto_print_prints_since"))
        {
            Execute(connection, tx,
                "ALTER TABLE printer_configs ADD COLUMN auto_print_prints_since TEXT NULL;");
            // Backfill: printers already enabled for the route are stamped with the
            // migration time.
            Execute(connection, tx,
                $"UPDATE printer_configs SET auto_print_prints_since = $nowIso\n" +
                $" WHERE auto_print = 1 AND auto_print_prints = 1;",
                nowIso);
        }
        if (!ColumnExists(connection, tx, "printer_configs", "auto_print_photos_since"))
        {
            Execute(connection, tx,
                "ALTER TABLE printer_configs ADD COLUMN auto_print_photos_since TEXT NULL;");
            // Same backfill as above, gated on auto_print_photos = 1.
            Execute(connection, tx,
                $"UPDATE printer_configs SET auto_print_photos_since = $nowIso\n" +
                $" WHERE auto_print = 1 AND auto_print_photos = 1;",
                nowIso);
        }
    }

    /// <summary>
    /// Adds a nullable print_source_url to variant_media, plus the AI Print enable flag and its
    /// since-timestamp to printer_configs.
    /// </summary>
    private static void ApplyV21(SqliteConnection connection, SqliteTransaction tx)
    {
        // AI Print. All changes are additive.

        // variant_media.print_source_url — nullable source URL for a variant.
        if (!ColumnExists(connection, tx, "variant_media", "print_source_url"))
        {
            Execute(connection, tx,
                "ALTER TABLE variant_media ADD COLUMN print_source_url TEXT NULL;");
        }

        // printer_configs per-printer AI Print auto-print opt-in: auto_print_ai_print is
        // the enable flag; auto_print_ai_print_since is the on-enable timestamp (mirrors
        // the auto_print_prints_since convention).
        if (!ColumnExists(connection, tx, "printer_configs", "auto_print_ai_print"))
        {
            // The enable flag defaults to 0. Unlike V20, no _since backfill is done here, so
            // existing printers keep a NULL timestamp.
            Execute(connection, tx,
                "ALTER TABLE printer_configs ADD COLUMN auto_print_ai_print INTEGER NOT NULL DEFAULT 0;");
        }
        if (!ColumnExists(connection, tx, "printer_configs", "auto_print_ai_print_since"))
        {
            Execute(connection, tx,
                "ALTER TABLE printer_configs ADD COLUMN auto_print_ai_print_since TEXT NULL;");
        }

        // capture_ai_print — one row per AI Print session with its status.
        Execute(connection, tx, """
            CREATE TABLE IF NOT EXISTS capture_ai_print (
                session_id     TEXT    PRIMARY KEY,
                event_id       TEXT    NOT NULL,
                kept_at        TEXT    NOT NULL,
                ai_kind        TEXT    NOT NULL,
                sources        TEXT    NOT NULL,
                status         TEXT    NOT NULL,
                reason         TEXT    NULL,
                sheet_path     TEXT    NULL,
                print_queue_id INTEGER NULL,
                updated_at     TEXT    NOT NULL
            );
            """);
        // Indexes capture_ai_print on (event_id, status) so rows can be looked up by status within
        // an event.
        Execute(connection, tx, """
            CREATE INDEX IF NOT EXISTS ix_capture_ai_print_event_status
                ON capture_ai_print(event_id, status);
            """);
    }

    /// <summary>
    /// Adds two nullable TEXT columns to event_session, each guarded by ColumnExists.
    /// </summary>
    private static void ApplyV22(SqliteConnection connection, SqliteTransaction tx)
    {
        // Event-level auto-print snapshot columns. Additive ALTERs.
        if (!ColumnExists(connection, tx, "event_session", "auto_print"))
        {
            Execute(connection, tx,
                "ALTER TABLE event_session ADD COLUMN auto_print TEXT NULL;");
        }
        if (!ColumnExists(connection, tx, "event_session", "auto_print_synced"))
        {
            Execute(connection, tx,
                "ALTER TABLE event_session ADD COLUMN auto_print_synced TEXT NULL;");
        }
    }

    /// <summary>
    /// Adds prints_reported to event_session as a nullable INTEGER. Existing rows stay NULL.
    /// </summary>
    private static void ApplyV23(SqliteConnection connection, SqliteTransaction tx)
    {
        // Event-level "prints reported" flag (0/1/null). Additive ALTER.
        if (!ColumnExists(connection, tx, "event_session", "prints_reported"))
        {
            Execute(connection, tx,
                "ALTER TABLE event_session ADD COLUMN prints_reported INTEGER NULL;");
        }
    }

    /// <summary>
    /// Adds a nullable company_id TEXT column to event_session.
    /// </summary>
    private static void ApplyV24(SqliteConnection connection, SqliteTransaction tx)
    {
        // Company id behind the event. Additive ALTER.
        if (!ColumnExists(connection, tx, "event_session", "company_id"))
        {
            Execute(connection, tx,
                "ALTER TABLE event_session ADD COLUMN company_id TEXT NULL;");
        }
    }

    /// <summary>
    /// The composite primary key allows each (event_id, local_media_key) pair to appear once.
    /// WITHOUT ROWID stores the rows in that key's order instead of by a hidden rowid.
    /// </summary>
    private static void ApplyV25(SqliteConnection connection, SqliteTransaction tx)
    {
        Execute(connection, tx, """
            CREATE TABLE IF NOT EXISTS removed_media (
                event_id        TEXT NOT NULL,
                local_media_key TEXT NOT NULL,
                removed_at      TEXT NOT NULL,
                PRIMARY KEY (event_id, local_media_key)
            ) WITHOUT ROWID;
            """);
    }

    /// <summary>
    /// Adds sent_to_ai to upload_queue as a nullable INTEGER. Existing rows stay NULL.
    /// </summary>
    private static void ApplyV26(SqliteConnection connection, SqliteTransaction tx)
    {
        // upload_queue.sent_to_ai — nullable per-file flag; NULL = unknown.
        if (!ColumnExists(connection, tx, "upload_queue", "sent_to_ai"))
        {
            Execute(connection, tx,
                "ALTER TABLE upload_queue ADD COLUMN sent_to_ai INTEGER NULL;");
        }
    }

    /// <summary>
    /// Adds ai_style as nullable TEXT to both capture_session and upload_queue, each guarded
    /// separately.
    /// </summary>
    private static void ApplyV27(SqliteConnection connection, SqliteTransaction tx)
    {
        // ai_style on capture sessions and uploads; NULL on earlier rows.
        if (!ColumnExists(connection, tx, "capture_session", "ai_style"))
        {
            Execute(connection, tx,
                "ALTER TABLE capture_session ADD COLUMN ai_style TEXT NULL;");
        }
        if (!ColumnExists(connection, tx, "upload_queue", "ai_style"))
        {
            Execute(connection, tx,
                "ALTER TABLE upload_queue ADD COLUMN ai_style TEXT NULL;");
        }
    }

    /// <summary>
    /// SQLite unique indexes treat NULLs as distinct. Any number of older rows can therefore keep
    /// share_request_id NULL, while two rows with the same non-null id are rejected.
    /// </summary>
    private static void ApplyV28(SqliteConnection connection, SqliteTransaction tx)
    {
        // Share retry idempotency: each share row carries a share_request_id, with a unique
        // index so two rows can't claim the same id. NULL on earlier rows.
        if (!ColumnExists(connection, tx, "share_queue", "share_request_id"))
        {
            Execute(connection, tx,
                "ALTER TABLE share_queue ADD COLUMN share_request_id TEXT NULL;");
        }
        // The index is created outside the guard with IF NOT EXISTS, so it is still ensured when
        // the column already existed.
        Execute(connection, tx,
            "CREATE UNIQUE INDEX IF NOT EXISTS ux_share_queue_request_id ON share_queue(share_request_id);");
    }

    /// <summary>
    /// The capture_session and upload_queue columns are nullable TEXT. The share_queue column is an
    /// INTEGER defaulting to 0, so existing shares read as 0.
    /// </summary>
    private static void ApplyV29(SqliteConnection connection, SqliteTransaction tx)
    {
        // AI video columns on capture sessions, uploads and shares.
        if (!ColumnExists(connection, tx, "capture_session", "ai_video"))
        {
            Execute(connection, tx,
                "ALTER TABLE capture_session ADD COLUMN ai_video TEXT NULL;");
        }
        if (!ColumnExists(connection, tx, "upload_queue", "ai_video"))
        {
            Execute(connection, tx,
                "ALTER TABLE upload_queue ADD COLUMN ai_video TEXT NULL;");
        }
        if (!ColumnExists(connection, tx, "share_queue", "ai_video"))
        {
            Execute(connection, tx,
                "ALTER TABLE share_queue ADD COLUMN ai_video INTEGER NOT NULL DEFAULT 0;");
        }
    }

    /// <summary>
    /// Adds nullable ai_consent TEXT columns. This is the last case in ApplyMigration and equals
    /// HeadVersion.
    /// </summary>
    private static void ApplyV30(SqliteConnection connection, SqliteTransaction tx)
    {
        // AI consent results on capture sessions and uploads; NULL on earlier rows.
        if (!ColumnExists(connection, tx, "capture_session", "ai_consent"))
        {
            Execute(connection, tx,
                "ALTER TABLE capture_session ADD COLUMN ai_consent TEXT NULL;");
        }
        if (!ColumnExists(connection, tx, "upload_queue", "ai_consent"))
        {
            Execute(connection, tx,
                "ALTER TABLE upload_queue ADD COLUMN ai_consent TEXT NULL;");
        }
    }

    // ---------- helpers --------------------------------------------------

    private static bool ColumnExists(SqliteConnection connection, SqliteTransaction tx, string table, string column)
    {
        using var cmd = connection.CreateCommand();
        // The query is enlisted in the step's transaction, so it sees columns added earlier in the
        // same uncommitted step.
        cmd.Transaction = tx;
        cmd.CommandText = "SELECT COUNT(*) FROM pragma_table_info($table) WHERE name = $column;";
        cmd.Parameters.AddWithValue("$table", table);
        cmd.Parameters.AddWithValue("$column", column);
        var result = cmd.ExecuteScalar();
        // COUNT(*) comes back as long; any other result is treated as the column not existing.
        return result is long count && count > 0;
    }

    /// <summary>
    /// Runs one statement with no parameters in the given transaction. Each call creates and
    /// disposes its own command.
    /// </summary>
    private static void Execute(SqliteConnection connection, SqliteTransaction tx, string sql)
    {
        using var cmd = connection.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Overload that binds a <c>$nowIso</c> parameter supplied by the caller.
    /// </summary>
    private static void Execute(SqliteConnection connection, SqliteTransaction tx, string sql, string nowIso)
    {
        using var cmd = connection.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = sql;
        cmd.Parameters.AddWithValue("$nowIso", nowIso);
        cmd.ExecuteNonQuery();
    }
}
