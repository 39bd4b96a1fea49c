/*
 * Keeps a per-event print queue in the device database's SQLite table print_queue, where each row
 * is one print job that moves from queued to printing and then to done or failed, or back to
 * queued for a retry. Every public method opens its own connection from the injected database,
 * runs parameterised SQL and disposes everything before returning. Only ClaimDue,
 * CancelQueuedForKeys and EnqueueWithinLimit run several statements inside one IMMEDIATE
 * transaction. A claimed row gets a printer via MarkSpooled, and the later transitions that carry
 * a status = 'printing' predicate do nothing once another write has moved the row on. Failed rows
 * whose last_error is 'operator_cancel' or 'event_limit' are left out of the retry counts and of
 * rearming. All timestamps are stored as fixed-width UTC ISO-8601 strings, so the SQL compares
 * them as text.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace SysaVan.Booth.Services.Storage;

/// <summary>
/// <see cref="IPrintQueueRepository"/> over the device database's <c>print_queue</c>, in plain ADO.NET.
/// </summary>
public sealed class PrintQueueRepository : IPrintQueueRepository
{
    /// <summary>
    /// Source of connections; every method opens a fresh connection from it, and no connection or
    /// command is kept between calls.
    /// </summary>
    private readonly IDeviceDatabase _db;

    /// <summary>Creates the repository over <paramref name="db"/>'s <c>print_queue</c>.</summary>
    public PrintQueueRepository(IDeviceDatabase db) => _db = db;

    /// <inheritdoc />
    public int CountActive(string eventId)
    {
        // The using declarations dispose the command first and then the connection when the method
        // returns, so no connection outlives the call.
        using var connection = _db.OpenConnection();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = """
            SELECT COUNT(*) FROM print_queue
            WHERE event_id = $eventId
              AND status IN ('queued','printing');
            """;
        cmd.Parameters.AddWithValue("$eventId", eventId);
        // SQLite returns COUNT(*) as a 64-bit integer, which arrives as a long; any other result
        // maps to 0, and the long is narrowed to int.
        return cmd.ExecuteScalar() is long n ? (int)n : 0;
    }

    /// <inheritdoc />
    public long Enqueue(string eventId, string localMediaKey, int copies,
                        string requestedClass, System.DateTimeOffset now, bool autoQueued = false)
    {
        using var connection = _db.OpenConnection();
        using var cmd = connection.CreateCommand();
        // The new row starts with attempts 0 and next_attempt_at equal to now, so the next
        // ClaimDue at or after now sees it as due. The second statement returns its rowid on the
        // same connection.
        cmd.CommandText = """
            INSERT INTO print_queue
                (event_id, local_media_key, copies, status, attempts,
                 next_attempt_at, requested_class, created_at, updated_at, auto_queued)
            VALUES
                ($eventId, $localMediaKey, $copies, 'queued', 0,
                 $nowIso, $requestedClass, $nowIso, $nowIso, $autoQueued);
            SELECT last_insert_rowid();
            """;
        cmd.Parameters.AddWithValue("$eventId", eventId);
        cmd.Parameters.AddWithValue("$localMediaKey", localMediaKey);
        cmd.Parameters.AddWithValue("$copies", copies);
        cmd.Parameters.AddWithValue("$requestedClass", requestedClass);
        cmd.Parameters.AddWithValue("$nowIso", ToIso(now));
        // The flag is stored as the integer 0 or 1.
        cmd.Parameters.AddWithValue("$autoQueued", autoQueued ? 1 : 0);
        // Returns the new row id, or 0 if the scalar is not a long.
        return cmd.ExecuteScalar() is long id ? id : 0;
    }

    /// <inheritdoc />
    /// Read + status flip happen in one IMMEDIATE transaction to prevent a
    /// double-claim between two overlapping poller sweeps.
    public IReadOnlyList<PrintQueueRow> ClaimDue(string eventId, int max, System.DateTimeOffset now,
                                                 IReadOnlyCollection<string>? classes = null)
    {
        // A null classes means no class filter, while a non-null empty collection can match
        // nothing. Both that case and a non-positive max return an empty list without opening a
        // connection.
        if (max <= 0 || classes is { Count: 0 }) return System.Array.Empty<PrintQueueRow>();
        using var connection = _db.OpenConnection();
        // deferred: false begins an IMMEDIATE transaction, which takes the write lock up front. A
        // second sweep therefore waits until this one commits, and by then the claimed rows are no
        // longer 'queued'.
        using var tx = connection.BeginTransaction(deferred: false);

        // Claim by id inside the IMMEDIATE transaction so two overlapping sweeps can
        // never claim the same row.
        var ids = new List<long>(max);
        {
            using var cmd = connection.CreateCommand();
            cmd.Transaction = tx;
            // Builds one placeholder per class, so classes {"A","B"} give "AND requested_class IN
            // ($class0,$class1)". The loop below binds values in the same enumeration order, which
            // keeps each index paired with its value.
            var classFilter = classes == null ? string.Empty :
                "AND requested_class IN (" + string.Join(',', classes.Select((_, i) => $"$class{i}")) + ")";
            // next_attempt_at is compared as ISO text against now. ORDER BY id with LIMIT picks
            // the oldest due rows first, up to max.
            cmd.CommandText = $"""
                SELECT id FROM print_queue
                WHERE event_id = $eventId
                  AND status = 'queued'
                  AND next_attempt_at <= $nowIso
                  {classFilter}
                ORDER BY id ASC
                LIMIT $max;
                """;
            cmd.Parameters.AddWithValue("$eventId", eventId);
            cmd.Parameters.AddWithValue("$nowIso", ToIso(now));
            cmd.Parameters.AddWithValue("$max", max);
            var ci = 0;
            // With classes null this loop binds nothing, matching the empty classFilter.
            foreach (var cls in classes ?? System.Array.Empty<string>())
                cmd.Parameters.AddWithValue($"$class{ci++}", cls);
            using var reader = cmd.ExecuteReader();
            while (reader.Read()) ids.Add(reader.GetInt64(0));
        }
        // The transaction is still committed when nothing is due, so the write lock is released
        // explicitly before returning.
        if (ids.Count == 0)
        {
            tx.Commit();
            return System.Array.Empty<PrintQueueRow>();
        }

        var nowIso = ToIso(now);
        // The ids are longs read from the table, formatted with the invariant culture and inlined.
        // For example, ids 4 and 7 give "IN (4,7)".
        var inClause = string.Join(',', ids.Select(i => i.ToString(CultureInfo.InvariantCulture)));
        using (var upd = connection.CreateCommand())
        {
            upd.Transaction = tx;
            upd.CommandText = $"""
                UPDATE print_queue
                   SET status = 'printing',
                       updated_at = $nowIso
                 WHERE id IN ({inClause});
                """;
            upd.Parameters.AddWithValue("$nowIso", nowIso);
            // Every selected id is flipped to 'printing' inside the same transaction that read it.
            upd.ExecuteNonQuery();
        }

        // Read the claimed rows back in id order.
        var claimed = new List<PrintQueueRow>(ids.Count);
        // Reading the rows back means the returned rows already show status 'printing' and the new
        // updated_at.
        using (var sel = connection.CreateCommand())
        {
            sel.Transaction = tx;
            sel.CommandText = $"""
                SELECT id, event_id, local_media_key, copies, status, attempts,
                       next_attempt_at, printer_config_id, requested_class,
                       created_at, updated_at, last_error
                FROM print_queue WHERE id IN ({inClause}) ORDER BY id ASC;
                """;
            using var reader = sel.ExecuteReader();
            while (reader.Read()) claimed.Add(MapRow(reader));
        }
        // Committing makes the claim visible and releases the lock; the rows are mapped before the
        // commit.
        tx.Commit();
        return claimed;
    }

    /// <inheritdoc />
    /// Guarded by <c>status = 'printing'</c> so a stale handle can never resurrect a
    /// row that a concurrent cancel already terminalized.
    public void MarkSpooled(long id, long printerConfigId, System.DateTimeOffset now)
    {
        using var connection = _db.OpenConnection();
        using var cmd = connection.CreateCommand();
        // Setting printer_config_id marks the row as handed to a printer. From then on
        // SweepInterruptedToQueued and the cancel methods skip it, and ListSpooled returns it. If
        // the row is no longer 'printing', zero rows change and nothing is reported.
        cmd.CommandText = """
            UPDATE print_queue
               SET printer_config_id = $configId,
                   last_error = NULL,
                   updated_at = $nowIso
             WHERE id = $id
               AND status = 'printing';
            """;
        cmd.Parameters.AddWithValue("$configId", printerConfigId);
        cmd.Parameters.AddWithValue("$nowIso", ToIso(now));
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    /// <inheritdoc />
    public void MarkDone(long id, System.DateTimeOffset now)
    {
        using var connection = _db.OpenConnection();
        using var cmd = connection.CreateCommand();
        // This update matches by id alone, with no status predicate, so the row becomes 'done'
        // from any status and its last_error is cleared.
        cmd.CommandText = """
            UPDATE print_queue
               SET status = 'done',
                   last_error = NULL,
                   updated_at = $nowIso
             WHERE id = $id;
            """;
        cmd.Parameters.AddWithValue("$nowIso", ToIso(now));
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    /// <inheritdoc />
    /// Guarded by <c>status = 'printing'</c> so a concurrent cancel's terminal
    /// <c>'failed'</c>/<c>'operator_cancel'</c> write is never clobbered back to
    /// a retryable <c>'failed'</c> by a late reject callback.
    public void MarkFailed(long id, string reason, System.DateTimeOffset now)
    {
        using var connection = _db.OpenConnection();
        using var cmd = connection.CreateCommand();
        // The row stays retryable through RearmAllFailed unless reason is 'operator_cancel' or
        // 'event_limit'.
        cmd.CommandText = """
            UPDATE print_queue
               SET status = 'failed',
                   last_error = $reason,
                   updated_at = $nowIso
             WHERE id = $id
               AND status = 'printing';
            """;
        cmd.Parameters.AddWithValue("$reason", reason);
        cmd.Parameters.AddWithValue("$nowIso", ToIso(now));
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    /// <inheritdoc />
    public void RearmForRetry(long id, int attempts, System.DateTimeOffset nextAttemptAt,
                              string reason, System.DateTimeOffset now)
    {
        using var connection = _db.OpenConnection();
        using var cmd = connection.CreateCommand();
        // The caller computes the new attempts count and back-off time. Clearing printer_config_id
        // makes the row untargeted again, and ClaimDue ignores it until next_attempt_at <= now.
        cmd.CommandText = """
            UPDATE print_queue
               SET status = 'queued',
                   attempts = $attempts,
                   next_attempt_at = $next,
                   last_error = $reason,
                   printer_config_id = NULL,
                   updated_at = $nowIso
             WHERE id = $id
               AND status = 'printing';
            """;
        cmd.Parameters.AddWithValue("$attempts", attempts);
        cmd.Parameters.AddWithValue("$next", ToIso(nextAttemptAt));
        cmd.Parameters.AddWithValue("$reason", reason);
        cmd.Parameters.AddWithValue("$nowIso", ToIso(now));
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    /// <inheritdoc />
    public void RearmWithoutPenalty(long id, System.DateTimeOffset nextAttemptAt, string? reason,
                                    System.DateTimeOffset now)
    {
        using var connection = _db.OpenConnection();
        using var cmd = connection.CreateCommand();
        // Same transition as RearmForRetry, but attempts is left as it was.
        cmd.CommandText = """
            UPDATE print_queue
               SET status = 'queued',
                   next_attempt_at = $next,
                   last_error = $reason,
                   printer_config_id = NULL,
                   updated_at = $nowIso
             WHERE id = $id
               AND status = 'printing';
            """;
        cmd.Parameters.AddWithValue("$next", ToIso(nextAttemptAt));
        // A null reason is stored as SQL NULL, so the row reads back with LastError null.
        cmd.Parameters.AddWithValue("$reason", (object?)reason ?? System.DBNull.Value);
        cmd.Parameters.AddWithValue("$nowIso", ToIso(now));
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    /// <inheritdoc />
    /// Only untargeted rows (<c>printer_config_id IS NULL</c>) are swept.
    public int SweepInterruptedToQueued(string eventId, IReadOnlyCollection<long> excludeIds, System.DateTimeOffset now)
    {
        using var connection = _db.OpenConnection();
        using var cmd = connection.CreateCommand();
        // With no exclusions the NOT IN clause is omitted entirely rather than rendered as an
        // empty list.
        if (excludeIds.Count == 0)
        {
            cmd.CommandText = """
                UPDATE print_queue
                   SET status = 'queued',
                       updated_at = $nowIso
                 WHERE event_id = $eventId
                   AND status = 'printing'
                   AND printer_config_id IS NULL;
                """;
        }
        else
        {
            // For example, excludeIds {3, 9} produce "AND id NOT IN (3,9)". The ids are longs,
            // formatted with the invariant culture.
            var inClause = string.Join(',', excludeIds.Select(i => i.ToString(CultureInfo.InvariantCulture)));
            cmd.CommandText = $"""
                UPDATE print_queue
                   SET status = 'queued',
                       updated_at = $nowIso
                 WHERE event_id = $eventId
                   AND status = 'printing'
                   AND printer_config_id IS NULL
                   AND id NOT IN ({inClause});
                """;
        }
        cmd.Parameters.AddWithValue("$nowIso", ToIso(now));
        cmd.Parameters.AddWithValue("$eventId", eventId);
        // Returns how many claimed but untargeted rows were put back to 'queued'; attempts and
        // next_attempt_at are left unchanged.
        return cmd.ExecuteNonQuery();
    }

    /// <inheritdoc />
    /// Idempotency relies on the guard predicate: terminal rows are not
    /// re-matched, so a second click cancels nothing.
    public int CancelQueued(string eventId, System.DateTimeOffset now)
    {
        using var connection = _db.OpenConnection();
        using var cmd = connection.CreateCommand();
        // Cancelling writes a terminal 'failed' with last_error 'operator_cancel'. Rows already
        // given a printer_config_id are not matched, so jobs handed to a printer are left to
        // finish.
        cmd.CommandText = """
            UPDATE print_queue
               SET status = 'failed',
                   last_error = 'operator_cancel',
                   updated_at = $nowIso
             WHERE event_id = $eventId
              AND (status = 'queued'
                   OR (status = 'printing' AND printer_config_id IS NULL));
            """;
        cmd.Parameters.AddWithValue("$nowIso", ToIso(now));
        cmd.Parameters.AddWithValue("$eventId", eventId);
        // Returns the number of rows cancelled, which is 0 on a repeat call.
        return cmd.ExecuteNonQuery();
    }

    /// <inheritdoc />
    /// The same guard as <see cref="CancelQueued"/>, scoped to the given keys.
    /// Binds one reused parameter across a single transaction-wrapped loop so
    /// the whole batch is one fsync, not one per key.
    public int CancelQueuedForKeys(string eventId, IReadOnlyCollection<string> localMediaKeys, System.DateTimeOffset now)
    {
        using var connection = _db.OpenConnection();
        // An IMMEDIATE transaction makes all per-key updates commit together, or none if one
        // throws before the commit.
        using var tx = connection.BeginTransaction(deferred: false);
        using var cmd = connection.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = """
            UPDATE print_queue
               SET status = 'failed',
                   last_error = 'operator_cancel',
                   updated_at = $nowIso
             WHERE event_id = $eventId
              AND (status = 'queued'
                   OR (status = 'printing' AND printer_config_id IS NULL))
               AND local_media_key = $key;
            """;
        cmd.Parameters.AddWithValue("$nowIso", ToIso(now));
        cmd.Parameters.AddWithValue("$eventId", eventId);
        // The key parameter is added once with a text type, and only its value changes per
        // iteration.
        var keyParam = cmd.Parameters.Add("$key", SqliteType.Text);
        var changed = 0;
        // A duplicate key matches nothing the second time, because its rows are already 'failed',
        // so changed is not double counted. An empty collection commits and returns 0.
        foreach (var key in localMediaKeys)
        {
            keyParam.Value = key;
            changed += cmd.ExecuteNonQuery();
        }
        tx.Commit();
        return changed;
    }

    /// <inheritdoc />
    /// Same guard as <see cref="CancelQueued"/> but read-only, so the operator
    /// cancel flow can gate its confirmation dialog without mutating anything.
    public int CountCancellable(string eventId)
    {
        using var connection = _db.OpenConnection();
        using var cmd = connection.CreateCommand();
        // Uses the same predicate as CancelQueued, so the count matches what a CancelQueued issued
        // at the same moment would change.
        cmd.CommandText = """
            SELECT COUNT(*) FROM print_queue
            WHERE event_id = $eventId
              AND (status = 'queued'
                   OR (status = 'printing' AND printer_config_id IS NULL));
            """;
        cmd.Parameters.AddWithValue("$eventId", eventId);
        return cmd.ExecuteScalar() is long n ? (int)n : 0;
    }

    /// <inheritdoc />
    public int ClearUnresolved(string eventId, System.DateTimeOffset now)
    {
        using var connection = _db.OpenConnection();
        using var cmd = connection.CreateCommand();
        // Cancels queued rows and retryable failed rows, turning them into 'operator_cancel'. Rows
        // in 'printing' are not touched. Rows already marked 'operator_cancel' or 'event_limit'
        // stay as they are, so a repeat call returns 0.
        cmd.CommandText = """
            UPDATE print_queue
               SET status = 'failed',
                   last_error = 'operator_cancel',
                   updated_at = $nowIso
             WHERE event_id = $eventId
               AND (status = 'queued'
                    OR (status = 'failed'
                        AND (last_error IS NULL OR last_error NOT IN ('operator_cancel','event_limit'))));
            """;
        cmd.Parameters.AddWithValue("$nowIso", ToIso(now));
        cmd.Parameters.AddWithValue("$eventId", eventId);
        return cmd.ExecuteNonQuery();
    }

    /// <inheritdoc />
    public int CountFailed(string eventId)
    {
        using var connection = _db.OpenConnection();
        using var cmd = connection.CreateCommand();
        // Only limit skips are excluded, so operator cancels are counted here, unlike in
        // CountRetryableFailed.
        cmd.CommandText = """
            SELECT COUNT(*) FROM print_queue
            WHERE event_id = $eventId AND status = 'failed'
              AND (last_error IS NULL OR last_error != 'event_limit');
            """;
        cmd.Parameters.AddWithValue("$eventId", eventId);
        return cmd.ExecuteScalar() is long n ? (int)n : 0;
    }

    /// <inheritdoc />
    public int CountRetryableFailed(string eventId)
    {
        using var connection = _db.OpenConnection();
        using var cmd = connection.CreateCommand();
        // Counts exactly the rows that RearmAllFailed and ClearUnresolved would act on among
        // failed rows.
        cmd.CommandText = """
            SELECT COUNT(*) FROM print_queue
            WHERE event_id = $eventId
              AND status = 'failed'
              AND (last_error IS NULL OR last_error NOT IN ('operator_cancel','event_limit'));
            """;
        cmd.Parameters.AddWithValue("$eventId", eventId);
        return cmd.ExecuteScalar() is long n ? (int)n : 0;
    }

    /// <inheritdoc />
    public int RearmAllFailed(string eventId, System.DateTimeOffset now)
    {
        using var connection = _db.OpenConnection();
        using var cmd = connection.CreateCommand();
        // Retryable failed rows restart from scratch: attempts goes to 0, they are due at now, and
        // their error and printer are cleared.
        cmd.CommandText = """
            UPDATE print_queue
               SET status = 'queued',
                   attempts = 0,
                   next_attempt_at = $nowIso,
                   last_error = NULL,
                   printer_config_id = NULL,
                   updated_at = $nowIso
             WHERE event_id = $eventId
               AND status = 'failed'
               AND (last_error IS NULL OR last_error NOT IN ('operator_cancel','event_limit'));
            """;
        cmd.Parameters.AddWithValue("$nowIso", ToIso(now));
        cmd.Parameters.AddWithValue("$eventId", eventId);
        return cmd.ExecuteNonQuery();
    }

    /// <inheritdoc />
    public IReadOnlyList<PrintQueueRow> ListSpooled(string eventId)
    {
        using var connection = _db.OpenConnection();
        using var cmd = connection.CreateCommand();
        // Rows that are 'printing' and already have a printer config, oldest first; these are the
        // rows MarkSpooled has handed to a printer.
        cmd.CommandText = """
            SELECT id, event_id, local_media_key, copies, status, attempts,
                   next_attempt_at, printer_config_id, requested_class,
                   created_at, updated_at, last_error
            FROM print_queue
            WHERE event_id = $eventId
              AND status = 'printing'
              AND printer_config_id IS NOT NULL
            ORDER BY id ASC;
            """;
        cmd.Parameters.AddWithValue("$eventId", eventId);
        return ReadAll(cmd);
    }

    /// <inheritdoc />
    public int CountDoneCopiesSince(string eventId, System.DateTimeOffset since)
    {
        using var connection = _db.OpenConnection();
        using var cmd = connection.CreateCommand();
        // COALESCE turns the NULL that SUM gives over zero rows into 0. updated_at is compared as
        // ISO text, and for a done row it is the time the last write (normally MarkDone) set.
        cmd.CommandText = """
            SELECT COALESCE(SUM(copies), 0) FROM print_queue
            WHERE event_id = $eventId
              AND status = 'done'
              AND updated_at >= $sinceIso;
            """;
        cmd.Parameters.AddWithValue("$eventId", eventId);
        cmd.Parameters.AddWithValue("$sinceIso", ToIso(since));
        return cmd.ExecuteScalar() is long n ? (int)n : 0;
    }

    /// <inheritdoc />
    /// One aggregated query over all done rows of the event.
    public IReadOnlyDictionary<string, int> CountDoneCopiesByKey(string eventId)
    {
        using var connection = _db.OpenConnection();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = """
            SELECT local_media_key, SUM(copies) FROM print_queue
            WHERE event_id = $eventId
              AND status = 'done'
            GROUP BY local_media_key;
            """;
        cmd.Parameters.AddWithValue("$eventId", eventId);
        // Keys are compared ordinally. A key with no done rows is absent from the dictionary
        // rather than present with 0.
        var counts = new Dictionary<string, int>(System.StringComparer.Ordinal);
        using var reader = cmd.ExecuteReader();
        while (reader.Read()) counts[reader.GetString(0)] = (int)reader.GetInt64(1);
        return counts;
    }

    /// <inheritdoc />
    public IReadOnlyList<PrintQueueRow> ListActive(string eventId)
    {
        using var connection = _db.OpenConnection();
        using var cmd = connection.CreateCommand();
        // Returns the same set of rows that CountActive counts, in id order.
        cmd.CommandText = """
            SELECT id, event_id, local_media_key, copies, status, attempts,
                   next_attempt_at, printer_config_id, requested_class,
                   created_at, updated_at, last_error
            FROM print_queue
            WHERE event_id = $eventId
              AND status IN ('queued','printing')
            ORDER BY id ASC;
            """;
        cmd.Parameters.AddWithValue("$eventId", eventId);
        return ReadAll(cmd);
    }

    /// <inheritdoc />
    public IReadOnlyList<PrintQueueRow> ListRecentDoneOrFailed(string eventId, int limit)
    {
        // A non-positive limit returns an empty list without querying.
        if (limit <= 0) return System.Array.Empty<PrintQueueRow>();
        using var connection = _db.OpenConnection();
        using var cmd = connection.CreateCommand();
        // Newest first by updated_at, with id descending as the tie-breaker when two rows share a
        // timestamp; event-limit skips are left out.
        cmd.CommandText = """
            SELECT id, event_id, local_media_key, copies, status, attempts,
                   next_attempt_at, printer_config_id, requested_class,
                   created_at, updated_at, last_error
            FROM print_queue
            WHERE event_id = $eventId
              AND status IN ('done','failed')
              AND (last_error IS NULL OR last_error != 'event_limit')
            ORDER BY updated_at DESC, id DESC
            LIMIT $limit;
            """;
        cmd.Parameters.AddWithValue("$eventId", eventId);
        cmd.Parameters.AddWithValue("$limit", limit);
        return ReadAll(cmd);
    }

    /// <summary>
    /// Runs a command on a connection the caller owns and maps every row; the reader is disposed
    /// before the list is returned.
    /// </summary>
    private static IReadOnlyList<PrintQueueRow> ReadAll(SqliteCommand cmd)
    {
        var rows = new List<PrintQueueRow>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read()) rows.Add(MapRow(reader));
        return rows;
    }

    /// <inheritdoc />
    public PrintQueueRow? GetById(long id)
    {
        using var connection = _db.OpenConnection();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = """
            SELECT id, event_id, local_media_key, copies, status, attempts,
                   next_attempt_at, printer_config_id, requested_class,
                   created_at, updated_at, last_error
            FROM print_queue WHERE id = $id;
            """;
        cmd.Parameters.AddWithValue("$id", id);
        using var reader = cmd.ExecuteReader();
        // Returns null when no row has this id.
        return reader.Read() ? MapRow(reader) : null;
    }

    // ---------------------------------------------------------------- row mapping

    private static PrintQueueRow MapRow(SqliteDataReader reader) => new(
        Id: reader.GetInt64(0),
        EventId: reader.GetString(1),
        LocalMediaKey: reader.GetString(2),
        Copies: reader.GetInt32(3),
        Status: PrintQueueStatusWire.FromWire(reader.GetString(4)),
        Attempts: reader.GetInt32(5),
        NextAttemptAt: ParseIso(reader.GetString(6)),
        PrinterConfigId: reader.IsDBNull(7) ? null : reader.GetInt64(7),
        RequestedClass: reader.GetString(8),
        CreatedAt: ParseIso(reader.GetString(9)),
        UpdatedAt: ParseIso(reader.GetString(10)),
        LastError: reader.IsDBNull(11) ? null : reader.GetString(11));

    /// <summary>
    /// ToUniversalTime gives offset zero, and the "o" format writes seven fractional digits and
    /// "+00:00". Every stored value therefore has the same width and layout, and text comparison in
    /// SQL orders them chronologically.
    /// </summary>
    private static string ToIso(System.DateTimeOffset value)
        => value.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);

    /// <summary>
    /// AssumeUniversal treats a string without an offset as UTC, and AdjustToUniversal returns the
    /// value at offset zero.
    /// </summary>
    private static System.DateTimeOffset ParseIso(string value)
        => System.DateTimeOffset.Parse(value, CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);

    /// <summary>
    /// The guard shared by the cancel queries: queued rows, and claimed rows not yet
    /// handed to a printer.
    /// </summary>
    private const string CancellablePredicate = """
        event_id = $eventId
          AND (status = 'queued'
               OR (status = 'printing' AND printer_config_id IS NULL))
        """;

    private const string SelectAllColumns = """
        SELECT id, event_id, local_media_key, copies, status, attempts,
               next_attempt_at, printer_config_id, requested_class,
               created_at, updated_at, last_error
        FROM print_queue
        """;

    /// <summary>
    /// Rows whose error is neither an operator cancel nor an event-limit skip,
    /// i.e. the failed rows that may be retried.
    /// </summary>
    private const string RetryableReason = """
        (last_error IS NULL OR last_error NOT IN ('operator_cancel','event_limit'))
        """;

    /// <summary>
    /// Rows that are not an event-limit skip.
    /// </summary>
    private const string NotALimitSkip = """
        (last_error IS NULL OR last_error != 'event_limit')
        """;

    /// <summary>
    /// SQL summing the copies that count toward the event's print limit: every
    /// <c>queued</c>, <c>printing</c> and <c>done</c> row of the event given by
    /// <paramref name="eventIdSql"/>.
    /// </summary>
    internal static string CountedCopiesOf(string eventIdSql) => $"""
        SELECT COALESCE(SUM(copies), 0) FROM print_queue
        WHERE event_id = {eventIdSql}
          AND status IN ('queued','printing','done')
        """;

    /// <inheritdoc />
    public int SumCountedCopies(string eventId)
    {
        // Reads outside any transaction, so the sum can change as soon as it returns;
        // EnqueueWithinLimit reads it inside its own transaction instead.
        using var connection = _db.OpenConnection();
        return ReadCountedCopies(connection, transaction: null, eventId);
    }

    /// <inheritdoc />
    public int CountLimitSkips(string eventId)
    {
        using var connection = _db.OpenConnection();
        using var cmd = connection.CreateCommand();
        // Counts only the failed rows EnqueueWithinLimit recorded as limit skips.
        cmd.CommandText = """
            SELECT COUNT(*) FROM print_queue
            WHERE event_id = $eventId
              AND status = 'failed'
              AND last_error = 'event_limit';
            """;
        cmd.Parameters.AddWithValue("$eventId", eventId);
        return cmd.ExecuteScalar() is long n ? (int)n : 0;
    }

    /// <inheritdoc />
    /// Read and writes share one IMMEDIATE transaction, so no other enqueue or
    /// <see cref="RearmWithoutPenalty"/> can land between the count and its write.
    public PrintQueueWrite EnqueueWithinLimit(string eventId, IReadOnlyList<PrintQueueRequest> rows,
                                              int? limit, bool recordSkip, System.DateTimeOffset now)
    {
        // The count, every insert and the commit share one connection and one IMMEDIATE
        // transaction.
        using var connection = _db.OpenConnection();
        using var tx = connection.BeginTransaction(deferred: false);

        // counted covers queued, printing and done copies. Rows skipped with 'event_limit' are
        // 'failed', so they never count toward the limit.
        var counted = ReadCountedCopies(connection, tx, eventId);
        // A null limit means no cap. If counted already exceeds the cap, Max clamps available to
        // 0. For example, limit 10 and counted 7 give available 3.
        var available = limit is { } cap ? System.Math.Max(0, cap - counted) : int.MaxValue;

        var queued = new List<long>(rows.Count);
        var queuedCopies = 0;
        var limitSkipped = false;
        // Continuing that example with rows A(2 copies), B(3) and C(1): A takes 2, leaving 1; B
        // takes 1, leaving 0; C takes 0 and goes to the skip branch.
        foreach (var row in rows)
        {
            // A partially-available row is queued for its available prints only.
            var take = System.Math.Min(row.Copies, available);
            // A row with any grant continues here, so B's two ungranted copies are neither queued
            // nor recorded as a skip.
            if (take > 0)
            {
                // The granted prints are split into one row per piece group.
                foreach (var pieceCopies in PrintPieces.SplitCopies(take, row.Pieces))
                {
                    queued.Add(Insert(connection, tx, eventId, row, pieceCopies, "queued", lastError: null, now));
                }
                // Both totals advance by take, not by the values SplitCopies yields.
                available -= take;
                queuedCopies += take;
                continue;
            }
            if (recordSkip)
            {
                // The skip row keeps the full requested copies with last_error 'event_limit'. Its
                // id is not added to queued, and with recordSkip false the row is dropped without
                // a trace.
                Insert(connection, tx, eventId, row, row.Copies, "failed", "event_limit", now);
                limitSkipped = true;
            }
        }
        tx.Commit();
        // counted is the total before this batch, so counted plus queuedCopies is the new counted
        // total.
        return new PrintQueueWrite(queued, queuedCopies, counted, limitSkipped);
    }

    /// <summary>Sum of <see cref="CountedCopiesOf"/> bound to the given event.</summary>
    private static int ReadCountedCopies(SqliteConnection connection, SqliteTransaction? transaction, string eventId)
    {
        using var cmd = connection.CreateCommand();
        // A null transaction lets SumCountedCopies read on its own, while EnqueueWithinLimit
        // passes its open transaction so the read happens under its lock.
        cmd.Transaction = transaction;
        cmd.CommandText = CountedCopiesOf("$eventId") + ";";
        cmd.Parameters.AddWithValue("$eventId", eventId);
        // Narrows the SQLite integer sum to int; a non-long result gives 0.
        return cmd.ExecuteScalar() is long n ? (int)n : 0;
    }

    /// <summary>Inserts one row inside a transaction and returns its new id.</summary>
    private static long Insert(SqliteConnection connection, SqliteTransaction transaction,
                               string eventId, PrintQueueRequest row, int copies,
                               string status, string? lastError, System.DateTimeOffset now)
    {
        using var cmd = connection.CreateCommand();
        cmd.Transaction = transaction;
        // Unlike Enqueue, status and last_error are parameters here, so the same statement writes
        // both queued rows and 'event_limit' skip rows. Each row starts with attempts 0 and is due
        // at now.
        cmd.CommandText = """
            INSERT INTO print_queue
                (event_id, local_media_key, copies, status, attempts,
                 next_attempt_at, requested_class, created_at, updated_at, auto_queued, last_error)
            VALUES
                ($eventId, $localMediaKey, $copies, $status, 0,
                 $nowIso, $requestedClass, $nowIso, $nowIso, $autoQueued, $lastError);
            SELECT last_insert_rowid();
            """;
        cmd.Parameters.AddWithValue("$eventId", eventId);
        cmd.Parameters.AddWithValue("$localMediaKey", row.LocalMediaKey);
        cmd.Parameters.AddWithValue("$copies", copies);
        cmd.Parameters.AddWithValue("$status", status);
        cmd.Parameters.AddWithValue("$requestedClass", row.RequestedClass);
        cmd.Parameters.AddWithValue("$nowIso", ToIso(now));
        cmd.Parameters.AddWithValue("$autoQueued", row.AutoQueued ? 1 : 0);
        // A null lastError is stored as SQL NULL.
        cmd.Parameters.AddWithValue("$lastError", (object?)lastError ?? System.DBNull.Value);
        // Returns the new rowid, or 0 if the scalar is not a long.
        return cmd.ExecuteScalar() is long id ? id : 0;
    }
}
