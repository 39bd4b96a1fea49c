/*
 * Stores event sessions as rows of the SQLite table event_session, one row per event_id, and opens
 * a fresh connection from the injected database for every call. A session goes from active (Start)
 * to stopped (MarkStopped). A stopped row then carries a carryover decision: SetCarryoverContinue
 * records which queues continue, RemoveCarryoverKind strips them one by one, and DismissCarryover
 * closes the decision. GetUndecidedStoppedBacklog finds stopped rows that have no decision yet.
 * Timestamps are written as UTC round-trip strings by ToIso and read back by ParseIso. The
 * account-scoped queries bind an empty company id as NULL.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace SysaVan.Booth.Services.Storage;

public sealed class EventSessionRepository : IEventSessionRepository
{
    /// <summary>
    /// Source of connections. Each method opens its own connection and disposes it before
    /// returning, so no connection or transaction is shared between calls.
    /// </summary>
    private readonly IDeviceDatabase _db;
    // Store rows whose company_id is unset (a signed-out Booth) or matches
    // the current account.
    private const string ThisAccount = "(company_id IS NULL OR company_id = $companyId)";

    public EventSessionRepository(IDeviceDatabase db)
    {
        _db = db;
    }

    /// <summary>
    /// Returns true when it inserted a row or reactivated one. Returns false when the exact same
    /// event, folder and run session is already active, which makes a repeated start harmless.
    /// Throws when any other session is active.
    /// </summary>
    public bool Start(
        string eventId, string watchFolder, string runSessionId, DateTimeOffset now,
        string? printConfigIds = null, string? companyId = null)
    {
        using var conn = _db.OpenConnection();
        // With deferred set to false, Microsoft.Data.Sqlite begins an immediate transaction, which
        // takes the write lock up front. No other connection can then insert an active row between
        // the probe below and the upsert.
        using var txn = conn.BeginTransaction(deferred: false);

        // Only one event can be active at a time. Reject if a different one is.
        using (var probe = conn.CreateCommand())
        {
            probe.Transaction = txn;
            probe.CommandText = """
                SELECT event_id, watch_folder, run_session_id FROM event_session
                WHERE status = 'active' LIMIT 1;
                """;
            using var reader = probe.ExecuteReader();
            if (reader.Read())
            {
                var activeEventId = reader.GetString(0);
                var activeFolder = reader.GetString(1);
                var activeRunSessionId = reader.IsDBNull(2) ? null : reader.GetString(2);

                // All three values must match by ordinal comparison. For example, the same event
                // restarted with a different watch folder throws instead of being updated in
                // place.
                if (string.Equals(activeEventId, eventId, StringComparison.Ordinal) &&
                    string.Equals(activeFolder, watchFolder, StringComparison.Ordinal) &&
                    string.Equals(activeRunSessionId, runSessionId, StringComparison.Ordinal))
                {
                    // Nothing was written here; committing simply ends the immediate transaction
                    // and releases its lock before returning.
                    txn.Commit();
                    return false;
                }

                throw new InvalidOperationException(
                    $"Cannot start event '{eventId}' while event '{activeEventId}' is still active. " +
                    "Stop the active session first.");
            }
        }

        using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = txn;
            // Restarting an event that stopped earlier reuses its row. The update clears
            // stopped_at and both carryover columns. It keeps the stored print_config_ids when
            // none is passed and keeps the stored company_id when the account is null. auto_print
            // and prints_reported are not in the update list, so they survive a restart.
            cmd.CommandText = """
                INSERT INTO event_session (event_id, watch_folder, run_session_id, status, started_at, stopped_at, print_config_ids, company_id)
                VALUES ($eventId, $watchFolder, $runSessionId, 'active', $startedAt, NULL, $printConfigIds, $companyId)
                ON CONFLICT(event_id) DO UPDATE SET
                    watch_folder = excluded.watch_folder,
                    run_session_id = excluded.run_session_id,
                    status = 'active',
                    started_at = excluded.started_at,
                    stopped_at = NULL,
                    carryover_state = NULL,
                    carryover_queues = NULL,
                    print_config_ids = CASE
                        WHEN $printConfigIds IS NULL THEN event_session.print_config_ids
                        ELSE $printConfigIds
                    END,
                    company_id = COALESCE($companyId, event_session.company_id);
                """;
            cmd.Parameters.AddWithValue("$eventId", eventId);
            cmd.Parameters.AddWithValue("$watchFolder", watchFolder);
            cmd.Parameters.AddWithValue("$runSessionId", runSessionId);
            cmd.Parameters.AddWithValue("$startedAt", ToIso(now));
            cmd.Parameters.AddWithValue("$printConfigIds", (object?)printConfigIds ?? DBNull.Value);
            // Account turns an empty company id into NULL, so a signed-out start stores no owner.
            cmd.Parameters.AddWithValue("$companyId", (object?)Account(companyId) ?? DBNull.Value);
            cmd.ExecuteNonQuery();
        }

        txn.Commit();
        return true;
    }

    /// <summary>
    /// Stops whichever row is active. When none is active, zero rows change and no error is raised.
    /// carryover_state is not touched, so it stays NULL after Start cleared it, and the stopped row
    /// then shows up in GetUndecidedStoppedBacklog.
    /// </summary>
    public void MarkStopped(DateTimeOffset now)
    {
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            UPDATE event_session
               SET status = 'stopped',
                   stopped_at = $stoppedAt
             WHERE status = 'active';
            """;
        cmd.Parameters.AddWithValue("$stoppedAt", ToIso(now));
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns null when no row is active. Otherwise the row is mapped column by column, and the
    /// status text is converted through EventSessionStatusWire.
    /// </summary>
    public EventSessionRow? GetActive()
    {
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT event_id, watch_folder, run_session_id, status, started_at, stopped_at, print_config_ids
              FROM event_session
             WHERE status = 'active'
             LIMIT 1;
            """;
        using var reader = cmd.ExecuteReader();
        if (!reader.Read()) return null;

        var eventId = reader.GetString(0);
        var watchFolder = reader.GetString(1);
        var runSessionId = reader.IsDBNull(2) ? null : reader.GetString(2);
        var status = EventSessionStatusWire.FromWire(reader.GetString(3));
        var startedAt = ParseIso(reader.GetString(4));
        var stoppedAt = reader.IsDBNull(5) ? (DateTimeOffset?)null : ParseIso(reader.GetString(5));
        var printConfigIds = reader.IsDBNull(6) ? null : reader.GetString(6);

        return new EventSessionRow(eventId, watchFolder, runSessionId, status, startedAt, stoppedAt, printConfigIds);
    }

    /// <summary>
    /// Searches every event regardless of status or account, skipping NULL and empty values.
    /// Ordering by started_at as text works because ToIso always writes UTC in the fixed-width "o"
    /// format, so string order matches time order.
    /// </summary>
    public string? GetLastPrintConfigIds()
    {
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT print_config_ids FROM event_session
             WHERE print_config_ids IS NOT NULL AND print_config_ids != ''
             ORDER BY started_at DESC
             LIMIT 1;
            """;
        // ExecuteScalar yields null when no row matches and DBNull when the column is NULL. The as
        // string cast maps both cases to null.
        return cmd.ExecuteScalar() as string;
    }

    public string? GetPrintConfigIds(string eventId)
    {
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT print_config_ids FROM event_session
             WHERE event_id = $eventId
             LIMIT 1;
            """;
        cmd.Parameters.AddWithValue("$eventId", eventId);
        return cmd.ExecuteScalar() as string;
    }

    /// <summary>
    /// Returns null when the event has no row.
    /// </summary>
    public string? GetWatchFolder(string eventId)
    {
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT watch_folder FROM event_session
             WHERE event_id = $eventId
             LIMIT 1;
            """;
        cmd.Parameters.AddWithValue("$eventId", eventId);
        return cmd.ExecuteScalar() as string;
    }

    /// <summary>
    /// When no row exists for eventId, nothing is updated and no error is reported.
    /// </summary>
    public void SetPrintConfigIds(string eventId, string printConfigIds)
    {
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            UPDATE event_session
               SET print_config_ids = $ids
             WHERE event_id = $eventId;
            """;
        cmd.Parameters.AddWithValue("$eventId", eventId);
        cmd.Parameters.AddWithValue("$ids", printConfigIds);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Only touches the active row. Unlike SetPrintConfigIds, it treats zero updated rows as a
    /// caller error.
    /// </summary>
    public void AttachRunSessionId(string runSessionId)
    {
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            UPDATE event_session
               SET run_session_id = $runSessionId
             WHERE status = 'active';
            """;
        cmd.Parameters.AddWithValue("$runSessionId", runSessionId);

        // Callers must check GetActive() first. This guard makes that
        // precondition explicit instead of silently updating zero rows.
        if (cmd.ExecuteNonQuery() == 0)
            throw new InvalidOperationException(
                "AttachRunSessionId called with no active event_session row. " +
                "Callers must check GetActive first.");
    }

    /// <summary>
    /// An empty collection still marks the event as 'continue' but stores NULL queues. Two kinds
    /// are stored as their two wire values joined by one comma, with no spaces.
    /// </summary>
    public void SetCarryoverContinue(string eventId, IReadOnlyCollection<CarryoverKind> kinds)
    {
        var csv = kinds.Count == 0
            ? null
            : string.Join(',', kinds.Select(CarryoverKindWire.ToWire));

        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            UPDATE event_session
               SET carryover_state = 'continue',
                   carryover_queues = $queues
             WHERE event_id = $eventId;
            """;
        cmd.Parameters.AddWithValue("$eventId", eventId);
        cmd.Parameters.AddWithValue("$queues", (object?)csv ?? DBNull.Value);
        cmd.ExecuteNonQuery();
    }

    public void DismissCarryover(string eventId)
    {
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            UPDATE event_session
               SET carryover_state = 'dismissed',
                   carryover_queues = NULL
             WHERE event_id = $eventId;
            """;
        cmd.Parameters.AddWithValue("$eventId", eventId);
        cmd.ExecuteNonQuery();
    }

    public void RemoveCarryoverKind(string eventId, CarryoverKind kind)
    {
        // Strip one queue from the persisted CSV. `carryover_queues` may
        // legitimately contain any subset of the kinds (or be NULL once
        // nothing's left); idempotent — removing a kind that isn't there
        // is a no-op.
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        // Trace with queues "x,y,z" and kind y: wrapping gives ",x,y,z,", replacing ",y," with ","
        // gives ",x,z,", and trimming the commas leaves "x,z". Removing the last kind from "z"
        // leaves an empty string, which NULLIF turns into NULL. carryover_state keeps the value
        // 'continue' either way.
        cmd.CommandText = """
            UPDATE event_session
               SET carryover_queues = NULLIF(
                       TRIM(
                           REPLACE(',' || carryover_queues || ',', ',' || $kind || ',', ','),
                           ','),
                       '')
             WHERE event_id = $eventId
               AND carryover_queues IS NOT NULL;
            """;
        cmd.Parameters.AddWithValue("$eventId", eventId);
        cmd.Parameters.AddWithValue("$kind", CarryoverKindWire.ToWire(kind));
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Only stopped rows are searched, and there is no ORDER BY, so the order of the returned ids
    /// is whatever SQLite yields. An empty company id is bound as NULL and then matches only rows
    /// with no owner.
    /// </summary>
    public IReadOnlyList<string> ListCarryoverEvents(CarryoverKind kind, string? companyId)
    {
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        // Match the kind wire value as a whole CSV token: wrapping
        // `carryover_queues` in commas keeps one value from matching
        // another that merely contains it.
        // The `company_id` predicate mirrors the per-account event isolation
        // used everywhere else in this repository (`ThisAccount` above), so
        // carried-over work of another account's stopped event is not listed.
        cmd.CommandText = """
            SELECT event_id
              FROM event_session
             WHERE status = 'stopped'
               AND carryover_queues IS NOT NULL
               AND (',' || carryover_queues || ',') LIKE ('%,' || $kind || ',%')
               AND (company_id IS NULL OR company_id = $companyId);
            """;
        cmd.Parameters.AddWithValue("$kind", CarryoverKindWire.ToWire(kind));
        cmd.Parameters.AddWithValue("$companyId", (object?)Account(companyId) ?? DBNull.Value);

        var ids = new List<string>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
            ids.Add(reader.GetString(0));
        return ids;
    }

    /// <summary>
    /// Returns null both for an unknown event and for an event with no decision yet.
    /// </summary>
    public string? GetCarryoverState(string eventId)
    {
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT carryover_state FROM event_session
             WHERE event_id = $eventId
             LIMIT 1;
            """;
        cmd.Parameters.AddWithValue("$eventId", eventId);
        return cmd.ExecuteScalar() as string;
    }

    /// <summary>
    /// A missing event, a NULL value and an empty value all give an empty list. Tokens are trimmed,
    /// empty tokens are dropped, and tokens that TryFromWire rejects are skipped silently. The
    /// remaining kinds keep their stored order.
    /// </summary>
    public IReadOnlyList<CarryoverKind> GetCarryoverKinds(string eventId)
    {
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT carryover_queues FROM event_session
             WHERE event_id = $eventId
             LIMIT 1;
            """;
        cmd.Parameters.AddWithValue("$eventId", eventId);
        var csv = cmd.ExecuteScalar() as string;

        if (string.IsNullOrEmpty(csv))
            return Array.Empty<CarryoverKind>();

        var parsed = new List<CarryoverKind>();
        foreach (var token in csv.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (CarryoverKindWire.TryFromWire(token, out var kind))
                parsed.Add(kind);
        }
        return parsed;
    }

    public IReadOnlyList<EventSessionRow> ListPastEvents(int max, string? companyId)
    {
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        // Start rejects a second active event, so at most one row is ever
        // 'active' — the historical list is the stopped ones. `stopped_at`
        // is the natural sort key (most recently finished first), and the
        // account bound mirrors the ListCarryoverEvents query.
        cmd.CommandText = """
            SELECT event_id, watch_folder, run_session_id, status, started_at, stopped_at, print_config_ids
              FROM event_session
             WHERE status = 'stopped'
               AND (company_id IS NULL OR company_id = $companyId)
             ORDER BY stopped_at DESC
             LIMIT $max;
            """;
        // In SQLite, a negative LIMIT means no limit, so any negative max returns every stopped
        // row for the account.
        cmd.Parameters.AddWithValue("$max", max);
        cmd.Parameters.AddWithValue("$companyId", (object?)Account(companyId) ?? DBNull.Value);

        var rows = new List<EventSessionRow>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            rows.Add(new EventSessionRow(
                EventId: reader.GetString(0),
                WatchFolder: reader.GetString(1),
                RunSessionId: reader.IsDBNull(2) ? null : reader.GetString(2),
                Status: EventSessionStatusWire.FromWire(reader.GetString(3)),
                StartedAt: ParseIso(reader.GetString(4)),
                StoppedAt: reader.IsDBNull(5) ? null : ParseIso(reader.GetString(5)),
                PrintConfigIds: reader.IsDBNull(6) ? null : reader.GetString(6)));
        }
        return rows;
    }

    /// <summary>
    /// Uses the same filter and ordering as ListPastEvents but returns only the event ids.
    /// </summary>
    public IReadOnlyList<string> ListStoppedEvents(int max, string? companyId)
    {
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT event_id FROM event_session
             WHERE status = 'stopped'
               AND (company_id IS NULL OR company_id = $companyId)
             ORDER BY stopped_at DESC
             LIMIT $max;
            """;
        cmd.Parameters.AddWithValue("$max", max);
        cmd.Parameters.AddWithValue("$companyId", (object?)Account(companyId) ?? DBNull.Value);

        var ids = new List<string>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
            ids.Add(reader.GetString(0));
        return ids;
    }

    /// <summary>
    /// Returns the most recently stopped event whose carryover is still undecided. Start resets
    /// carryover_state to NULL, so an event that is restarted and stopped again becomes undecided
    /// again.
    /// </summary>
    public EventSessionRow? GetUndecidedStoppedBacklog(string? companyId)
    {
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT event_id, watch_folder, run_session_id, status, started_at, stopped_at, print_config_ids
              FROM event_session
             WHERE status = 'stopped'
               AND carryover_state IS NULL
               AND (company_id IS NULL OR company_id = $companyId)
             ORDER BY stopped_at DESC
             LIMIT 1;
            """;
        cmd.Parameters.AddWithValue("$companyId", (object?)Account(companyId) ?? DBNull.Value);

        using var reader = cmd.ExecuteReader();
        if (!reader.Read())
            return null;

        return new EventSessionRow(
            EventId: reader.GetString(0),
            WatchFolder: reader.GetString(1),
            RunSessionId: reader.IsDBNull(2) ? null : reader.GetString(2),
            Status: EventSessionStatusWire.FromWire(reader.GetString(3)),
            StartedAt: ParseIso(reader.GetString(4)),
            StoppedAt: reader.IsDBNull(5) ? null : ParseIso(reader.GetString(5)),
            PrintConfigIds: reader.IsDBNull(6) ? null : reader.GetString(6));
    }

    /// <summary>
    /// Returns null only when the event has no row. A row whose two columns are both NULL gives a
    /// record with two nulls, which keeps "no event" apart from "not set".
    /// </summary>
    public EventAutoPrint? GetAutoPrint(string eventId)
    {
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT auto_print, auto_print_synced FROM event_session
             WHERE event_id = $eventId
             LIMIT 1;
            """;
        cmd.Parameters.AddWithValue("$eventId", eventId);
        using var reader = cmd.ExecuteReader();
        if (!reader.Read())
            return null;

        return new EventAutoPrint(
            AutoPrint: reader.IsDBNull(0) ? null : reader.GetString(0),
            AutoPrintSynced: reader.IsDBNull(1) ? null : reader.GetString(1));
    }

    /// <summary>
    /// Passing null clears the matching column. Returns false when no row has this eventId.
    /// </summary>
    public bool SetAutoPrint(string eventId, string? autoPrint, string? autoPrintSynced)
    {
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            UPDATE event_session
               SET auto_print = $autoPrint,
                   auto_print_synced = $autoPrintSynced
             WHERE event_id = $eventId;
            """;
        cmd.Parameters.AddWithValue("$eventId", eventId);
        cmd.Parameters.AddWithValue("$autoPrint", (object?)autoPrint ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$autoPrintSynced", (object?)autoPrintSynced ?? DBNull.Value);
        return cmd.ExecuteNonQuery() > 0;
    }

    /// <summary>
    /// Records the count last sent for the event. ListPrintCountsToReport stops listing the event
    /// once this value equals the derived count.
    /// </summary>
    public void MarkPrintsReported(string eventId, int printed)
    {
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            UPDATE event_session
               SET prints_reported = $printed
             WHERE event_id = $eventId;
            """;
        cmd.Parameters.AddWithValue("$eventId", eventId);
        cmd.Parameters.AddWithValue("$printed", printed);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Trace: an event with auto_print set, a derived count of 5 and prints_reported NULL gives 5
    /// != 0, so it is listed. After MarkPrintsReported stores 5, it drops out until the derived
    /// count changes again. The inner select exists so that the computed printed alias can be
    /// filtered in the outer WHERE. Ordering by started_at and then event_id lists the oldest
    /// events first and breaks ties in a stable order.
    /// </summary>
    public IReadOnlyList<EventPrintCount> ListPrintCountsToReport(int max, string? companyId)
    {
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        // Counted prints are derived from the print queue rather than a counter
        // bumped at print time, so a print lost in a crash cannot leave the
        // server permanently short — the derived total just catches up.
        cmd.CommandText = $"""
            SELECT event_id, printed FROM (
                SELECT es.event_id, es.started_at, es.prints_reported,
                       ({PrintQueueRepository.CountedCopiesOf("es.event_id")}) AS printed
                  FROM event_session es
                 WHERE es.auto_print IS NOT NULL
                   AND {ThisAccount})
             WHERE printed != COALESCE(prints_reported, 0)
             ORDER BY started_at, event_id
             LIMIT $max;
            """;
        cmd.Parameters.AddWithValue("$max", max);
        cmd.Parameters.AddWithValue("$companyId", (object?)Account(companyId) ?? DBNull.Value);

        var rows = new List<EventPrintCount>();
        using var reader = cmd.ExecuteReader();
        // The second column is read as a 32-bit integer and becomes Printed in the record.
        while (reader.Read())
            rows.Add(new EventPrintCount(reader.GetString(0), reader.GetInt32(1)));
        return rows;
    }

    /// <summary>
    /// Treats null and "" the same way, so each account filter sees NULL for a signed-out caller.
    /// </summary>
    private static string? Account(string? companyId)
        => string.IsNullOrEmpty(companyId) ? null : companyId;

    /// <summary>
    /// Converting to UTC first makes every stored value carry a zero offset, which the text
    /// ordering in the queries above relies on.
    /// </summary>
    private static string ToIso(DateTimeOffset value)
        => value.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);

    /// <summary>
    /// AssumeUniversal applies only when the text has no offset. AdjustToUniversal returns the
    /// result with a zero offset.
    /// </summary>
    private static DateTimeOffset ParseIso(string value)
        => DateTimeOffset.Parse(
            value,
            CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
}

/// <summary>
/// The printed count an event's session closure must eventually report.
/// </summary>
public sealed record EventPrintCount(string EventId, int Printed);
