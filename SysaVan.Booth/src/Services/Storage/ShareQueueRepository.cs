using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace SysaVan.Booth.Services.Storage;

/// <summary>
/// SQLite-backed persistence for the <c>share_queue</c> table.
///
/// Implementation notes
/// ─────────────────────
/// • All timestamps are stored as ISO-8601 strings (invariant-culture,
///   "o" round-trip format) so they read cleanly in a SQLite browser.
/// • <c>local_media_keys</c> is stored as passed in; <c>cloud_log_ids</c>
///   is comma-joined — no external ORM or serializer needed.
/// • Claim step is transactional so two concurrent drain ticks can't
///   both claim the same row.
/// • <see cref="System.IDisposable"/> SqliteCommand / SqliteTransaction are
///   always in using blocks — no connection pool leaks.
/// </summary>
public sealed class ShareQueueRepository : IShareQueueRepository
{
    private readonly IDeviceDatabase _db;

    /// <summary>Column list shared by SELECT queries — keeps mapping consistent.</summary>
    private const string SelectAllColumns =
        "SELECT id, event_id, type, recipient, local_media_keys, status,\r\n" +
        "       attempts, next_attempt_at, created_at, sent_at, last_error,\r\n" +
        "       cloud_log_ids, consent_given, consent_text, updated_at,\r\n" +
        "       ai_call, send_now, share_request_id, ai_video\r\n" +
        "FROM share_queue";

    public ShareQueueRepository(IDeviceDatabase db)
    {
        _db = db;
    }

    /// <summary>
    /// The same four statuses are treated as active in ListActive, ListUnsentAi and CountUnsentAi.
    /// Keep these lists in step.
    /// </summary>
    public int CountActive(string eventId)
    {
        using var s = _db.OpenConnection();
        using var c = s.CreateCommand();
        // 'waiting_upload' counts as active: a row parked waiting on album
        // finalization still holds a slot when the queue is checked for
        // saturation.
        c.CommandText = """
            SELECT COUNT(*) FROM share_queue
            WHERE event_id = $eventId
              AND status IN ('queued','waiting_upload','waiting_ai','sending');
            """;
        c.Parameters.AddWithValue("$eventId", eventId);
        var raw = c.ExecuteScalar();
        // COUNT(*) comes back from SQLite as a long and is narrowed to int here. Any other result
        // type yields 0.
        return raw is long n ? (int)n : 0;
    }

    public bool HasSent(string eventId)
    {
        // 1.1.31: `SELECT EXISTS(...)` — the v1 query
        // materialized the full set of sent rows and walked them
        // comparing `Status`, which on a 1,000-row event is enough
        // overhead that it lights up in any allocation profile. The
        // EXISTS form lets SQLite stop at the first match.
        using var s = _db.OpenConnection();
        using var c = s.CreateCommand();
        c.CommandText = """
            SELECT EXISTS (
                SELECT 1 FROM share_queue
                WHERE event_id = $eventId AND status = 'sent');
            """;
        c.Parameters.AddWithValue("$eventId", eventId);
        var raw = c.ExecuteScalar();
        // EXISTS returns 0 or 1 as a long, so any non-zero value means at least one sent row
        // exists.
        return raw is long n && n != 0;
    }

    public int CountSent(string eventId)
    {
        using var s = _db.OpenConnection();
        using var c = s.CreateCommand();
        c.CommandText = """
            SELECT COUNT(*) FROM share_queue
            WHERE event_id = $eventId AND status = 'sent';
            """;
        c.Parameters.AddWithValue("$eventId", eventId);
        var raw = c.ExecuteScalar();
        return raw is long n ? (int)n : 0;
    }

    public long Enqueue(
        string eventId,
        ShareQueueType type,
        string recipient,
        string localMediaKeys,
        bool consentGiven,
        string consentText,
        System.DateTimeOffset now,
        bool aiCall = false,
        bool aiVideo = false)
    {
        using var s = _db.OpenConnection();
        using var c = s.CreateCommand();
        // One $nowIso fills created_at, next_attempt_at and updated_at, so a new row is due
        // immediately and becomes claimable on the next drain tick.
        c.CommandText = """
            INSERT INTO share_queue
                (type, recipient, local_media_keys, event_id, status,
                 attempts, created_at, next_attempt_at, updated_at,
                 consent_given, consent_text, ai_call, ai_video)
            VALUES
                ($type, $recipient, $localMediaKeys, $eventId, 'queued',
                 0, $nowIso, $nowIso, $nowIso,
                 $consentGiven, $consentText, $aiCall, $aiVideo);
            SELECT last_insert_rowid();
            """;
        c.Parameters.AddWithValue("$type", ShareQueueTypeWire.ToWire(type));
        c.Parameters.AddWithValue("$recipient", recipient);
        c.Parameters.AddWithValue("$localMediaKeys", localMediaKeys);
        c.Parameters.AddWithValue("$eventId", eventId);
        c.Parameters.AddWithValue("$nowIso", ToIso(now));
        c.Parameters.AddWithValue("$consentGiven", consentGiven ? 1 : 0);
        c.Parameters.AddWithValue("$consentText", consentText);
        c.Parameters.AddWithValue("$aiCall", aiCall ? 1 : 0);
        c.Parameters.AddWithValue("$aiVideo", aiVideo ? 1 : 0);
        var raw = c.ExecuteScalar();
        // This returns the new rowid, or 0 if the scalar is not a long.
        return raw is long n ? n : 0;
    }

    public IReadOnlyList<ShareQueueRow> ClaimDue(string eventId, int max, System.DateTimeOffset now)
    {
        // A non-positive max returns before any connection or transaction is opened.
        if (max <= 0) return System.Array.Empty<ShareQueueRow>();

        using var c = _db.OpenConnection();
        using var tx = c.BeginTransaction();

        // Step 1: SELECT due rows inside the transaction. SQLite's
        // transaction isolation means no other connection mid-drain
        // sees partially-claimed state.
        //
        // 1.1.5: SELECT id, share_request_id IS NULL so the next UPDATE
        // can decide whether to mint a new per-logical-send marker.
        // share_request_id is nullable specifically because it was added
        // via ALTER TABLE on existing 0.2.x installs (SQLite forbids a
        // PRIMARY KEY in ADD COLUMN). The "NULL means mint once" branch
        // assigns a fresh GUID at the earliest moment a row could be
        // delivered over the cloud; sticky across retries / crashes.
        var ids = new List<long>(max);
        // This holds the subset of ids whose share_request_id was NULL when the SELECT ran. Only
        // those rows get a new marker below, so rows that already have one keep it across
        // re-claims.
        var stampIds = new List<long>(max);
        using (var sel = c.CreateCommand())
        {
            sel.Transaction = tx;
            sel.CommandText = """
                SELECT id, share_request_id IS NULL FROM share_queue
                WHERE event_id = $eventId
                  AND status = 'queued'
                  AND next_attempt_at <= $nowIso
                ORDER BY next_attempt_at ASC
                LIMIT $max;
                """;
            sel.Parameters.AddWithValue("$eventId", eventId);
            sel.Parameters.AddWithValue("$nowIso", ToIso(now));
            sel.Parameters.AddWithValue("$max", max);
            using var r = sel.ExecuteReader();
            while (r.Read())
            {
                ids.Add(r.GetInt64(0));
                if (r.GetInt64(1) != 0) stampIds.Add(r.GetInt64(0));
            }
        }

        // The transaction is committed even when nothing was due, so it is always ended before the
        // early return.
        if (ids.Count == 0)
        {
            tx.Commit();
            return System.Array.Empty<ShareQueueRow>();
        }

        // The status flip and the re-select use one captured timestamp string, so every claimed
        // row gets the same updated_at.
        var nowIsoStr = ToIso(now);

        // Step 2: flip them all to 'sending'. Do this before SELECTing
        // the full row so the returned projections carry status='sending'
        // — callers in the drain loop rely on that to short-circuit.
        using (var upd = c.CreateCommand())
        {
            upd.Transaction = tx;
            // Inline the IDs rather than using a SQLite array parameter —
            // SQLite's parameter binding doesn't play well with IN(...)
            // lists. String.Join with long values is injection-safe
            // because long has no quotes in its string representation.
            var inList = string.Join(',', ids.Select(i => i.ToString(CultureInfo.InvariantCulture)));
            upd.CommandText = $"""
                UPDATE share_queue
                   SET status = 'sending',
                       updated_at = $nowIso
                 WHERE id IN ({inList});
                """;
            upd.Parameters.AddWithValue("$nowIso", nowIsoStr);
            upd.ExecuteNonQuery();
        }

        // 1.1.5 — mint per-logical-send markers for the rows claimed
        // above. Each distinct row (SMS OR email) gets its own fresh
        // share_request_id. The sticky
        // `WHERE share_request_id IS NULL` guard makes the UPDATE a
        // no-op for rows that somehow already carry a marker (defensive
        // — ClaimDue only selects status='queued' rows and the SELECT
        // above captured IS NULL at that instant, so the guard is
        // belt-and-braces).
        if (stampIds.Count > 0)
        {
            using var stamp = c.CreateCommand();
            stamp.Transaction = tx;
            stamp.CommandText = """
                UPDATE share_queue
                   SET share_request_id = $requestId
                 WHERE id = $id
                   AND share_request_id IS NULL;
                """;
            var pRequestId = stamp.Parameters.Add("$requestId", SqliteType.Text);
            var pId = stamp.Parameters.Add("$id", SqliteType.Integer);
            // One command is reused, with only the two parameter values rebound. Each row gets its
            // own GUID in "D" form, so no two rows claimed together share a marker.
            foreach (var rowId in stampIds)
            {
                pRequestId.Value = System.Guid.NewGuid().ToString("D");
                pId.Value = rowId;
                stamp.ExecuteNonQuery();
            }
        }

        // Step 3: re-SELECT the claimed rows so the returned projection
        // reflects the post-UPDATE state (status='sending', updated_at
        // bumped). This also lets the repository project rows in the
        // expected "id ASC" order instead of whatever SQLite chose for
        // the UPDATE scan.
        var claimed = new List<ShareQueueRow>(ids.Count);
        // The rows come back in id order, which can differ from the next_attempt_at order used to
        // pick them.
        using (var sel = c.CreateCommand())
        {
            sel.Transaction = tx;
            var inList = string.Join(',', ids.Select(i => i.ToString(CultureInfo.InvariantCulture)));
            sel.CommandText = $"""
                SELECT id, event_id, type, recipient, local_media_keys, status,
                       attempts, next_attempt_at, created_at, sent_at, last_error,
                       cloud_log_ids, consent_given, consent_text, updated_at,
                       ai_call, send_now, share_request_id, ai_video
                FROM share_queue WHERE id IN ({inList}) ORDER BY id ASC;
                """;
            using var r = sel.ExecuteReader();
            while (r.Read()) claimed.Add(MapRow(r));
        }
        // The select, the status flip, the stamping and the re-select all commit together. If
        // anything throws before this line, the rows stay 'queued' without markers.
        tx.Commit();
        return claimed;
    }

    /// <summary>
    /// Rows come oldest-created first. The list capacity is capped at 32 so a large max does not
    /// pre-allocate a large array.
    /// </summary>
    public IReadOnlyList<ShareQueueRow> ListWaitingUpload(string eventId, int max)
    {
        if (max <= 0) return System.Array.Empty<ShareQueueRow>();
        using var s = _db.OpenConnection();
        using var c = s.CreateCommand();
        c.CommandText = """
            SELECT id, event_id, type, recipient, local_media_keys, status,
                   attempts, next_attempt_at, created_at, sent_at, last_error,
                   cloud_log_ids, consent_given, consent_text, updated_at,
                   ai_call, send_now, share_request_id, ai_video
            FROM share_queue
             WHERE event_id = $eventId
               AND status = 'waiting_upload'
             ORDER BY created_at ASC
             LIMIT $max;
            """;
        c.Parameters.AddWithValue("$eventId", eventId);
        c.Parameters.AddWithValue("$max", max);
        var list = new List<ShareQueueRow>(System.Math.Min(max, 32));
        using var r = c.ExecuteReader();
        while (r.Read()) list.Add(MapRow(r));
        return list;
    }

    public void MarkSent(long id, IReadOnlyList<string> cloudLogIds, System.DateTimeOffset sentAt, System.DateTimeOffset now)
    {
        using var s = _db.OpenConnection();
        using var c = s.CreateCommand();
        // Store IDs as a comma-joined string. Reading back splits on
        // comma. Our IDs are GUIDs / MongoDB ObjectId hex strings,
        // neither of which contains commas — comma-join is safe and
        // avoids pulling in a JSON serializer for one field.
        var logIdsJoined = string.Join(',', cloudLogIds);
        // last_error is cleared on success so a row that failed earlier does not keep reporting
        // its old reason.
        c.CommandText = """
            UPDATE share_queue
               SET status = 'sent',
                   sent_at = $sentIso,
                   cloud_log_ids = $logIds,
                   last_error = NULL,
                   updated_at = $nowIso
             WHERE id = $id;
            """;
        c.Parameters.AddWithValue("$sentIso", ToIso(sentAt));
        c.Parameters.AddWithValue("$logIds", logIdsJoined);
        c.Parameters.AddWithValue("$nowIso", ToIso(now));
        c.Parameters.AddWithValue("$id", id);
        c.ExecuteNonQuery();
    }

    /// <summary>
    /// There is no status guard, so any row becomes 'failed' regardless of its current state.
    /// attempts and share_request_id are left as they were.
    /// </summary>
    public void MarkFailed(long id, string reason, System.DateTimeOffset now)
    {
        using var s = _db.OpenConnection();
        using var c = s.CreateCommand();
        c.CommandText = """
            UPDATE share_queue
               SET status = 'failed',
                   last_error = $reason,
                   updated_at = $nowIso
             WHERE id = $id;
            """;
        c.Parameters.AddWithValue("$reason", reason);
        c.Parameters.AddWithValue("$nowIso", ToIso(now));
        c.Parameters.AddWithValue("$id", id);
        c.ExecuteNonQuery();
    }

    /// <summary>
    /// Only status, reason and updated_at change here. next_attempt_at keeps its old value until
    /// MarkQueuedFromWaiting sets it to now.
    /// </summary>
    public void MarkWaitingUpload(long id, string reason, System.DateTimeOffset now)
    {
        using var s = _db.OpenConnection();
        using var c = s.CreateCommand();
        c.CommandText = """
            UPDATE share_queue
               SET status = 'waiting_upload',
                   last_error = $reason,
                   updated_at = $nowIso
             WHERE id = $id;
            """;
        c.Parameters.AddWithValue("$reason", reason);
        c.Parameters.AddWithValue("$nowIso", ToIso(now));
        c.Parameters.AddWithValue("$id", id);
        c.ExecuteNonQuery();
    }

    public bool MarkQueuedFromWaiting(long id, System.DateTimeOffset now)
    {
        using var s = _db.OpenConnection();
        using var c = s.CreateCommand();
        // The status guard makes this a compare-and-set. It returns false if the row has already
        // left 'waiting_upload' (for example, cleared by an operator) or does not exist.
        c.CommandText = """
            UPDATE share_queue
               SET status = 'queued',
                   next_attempt_at = $nowIso,
                   updated_at = $nowIso
             WHERE id = $id
               AND status = 'waiting_upload';
            """;
        c.Parameters.AddWithValue("$nowIso", ToIso(now));
        c.Parameters.AddWithValue("$id", id);
        return c.ExecuteNonQuery() == 1;
    }

    /// <summary>
    /// The caller supplies the new attempts value; this method does not increment it. There is no
    /// status guard.
    /// </summary>
    public void RearmForRetry(long id, int attempts, System.DateTimeOffset nextAttemptAt, string reason, System.DateTimeOffset now)
    {
        using var s = _db.OpenConnection();
        using var c = s.CreateCommand();
        c.CommandText = """
            UPDATE share_queue
               SET status = 'queued',
                   attempts = $attempts,
                   next_attempt_at = $next,
                   last_error = $reason,
                   updated_at = $nowIso
             WHERE id = $id;
            """;
        c.Parameters.AddWithValue("$attempts", attempts);
        c.Parameters.AddWithValue("$next", ToIso(nextAttemptAt));
        c.Parameters.AddWithValue("$reason", reason);
        c.Parameters.AddWithValue("$nowIso", ToIso(now));
        c.Parameters.AddWithValue("$id", id);
        c.ExecuteNonQuery();
    }

    /// <summary>
    /// attempts is left untouched, so this re-queue does not count toward backoff. A null reason
    /// clears last_error.
    /// </summary>
    public void RearmWithoutPenalty(long id, System.DateTimeOffset nextAttemptAt, string? reason, System.DateTimeOffset now)
    {
        using var s = _db.OpenConnection();
        using var c = s.CreateCommand();
        c.CommandText = """
            UPDATE share_queue
               SET status = 'queued',
                   next_attempt_at = $next,
                   last_error = $reason,
                   updated_at = $nowIso
             WHERE id = $id;
            """;
        c.Parameters.AddWithValue("$next", ToIso(nextAttemptAt));
        c.Parameters.AddWithValue("$reason", (object?)reason ?? System.DBNull.Value);
        c.Parameters.AddWithValue("$nowIso", ToIso(now));
        c.Parameters.AddWithValue("$id", id);
        c.ExecuteNonQuery();
    }

    /// <summary>
    /// Only rows in 'sending' for this event are returned to 'queued'. The ids in excludeIds are
    /// left alone so rows a live drain still holds are not picked up a second time. The return
    /// value is the number of rows moved.
    /// </summary>
    public int SweepInterruptedToQueued(
        string eventId,
        IReadOnlyCollection<long> excludeIds,
        System.DateTimeOffset now)
    {
        // 1.1.17 FIX: previously unconditionally flipped every 'sending'
        // row. In 1.1.16 the per-job state lives in-memory only, so if
        // another overlapping drain (or a leftover job from a crashed
        // previous session) had rows in 'sending' when the sweep ran,
        // those rows would have been bounced back to 'queued' and then
        // re-pulled, producing a duplicate send.
        // The fix is to let callers exclude row IDs they still own.
        // Empty list reproduces the pre-1.1.17 sweeping behaviour,
        // suitable for single-caller cold-start guards.
        using var s = _db.OpenConnection();
        using var c = s.CreateCommand();
        // An empty exclusion set sweeps every 'sending' row of the event.
        if (excludeIds.Count == 0)
        {
            c.CommandText = """
                UPDATE share_queue
                   SET status = 'queued',
                       updated_at = $nowIso
                 WHERE event_id = $eventId
                   AND status = 'sending';
                """;
        }
        else
        {
            var inList = string.Join(',', excludeIds.Select(i => i.ToString(CultureInfo.InvariantCulture)));
            c.CommandText = $"""
                UPDATE share_queue
                   SET status = 'queued',
                       updated_at = $nowIso
                 WHERE event_id = $eventId
                   AND status = 'sending'
                   AND id NOT IN ({inList});
                """;
        }
        c.Parameters.AddWithValue("$nowIso", ToIso(now));
        c.Parameters.AddWithValue("$eventId", eventId);
        return c.ExecuteNonQuery();
    }

    /// <summary>
    /// Rows come most recently touched first, up to max.
    /// </summary>
    public IReadOnlyList<ShareQueueRow> ListActive(string eventId, int max)
    {
        if (max <= 0) return System.Array.Empty<ShareQueueRow>();
        using var s = _db.OpenConnection();
        using var c = s.CreateCommand();
        c.CommandText = """
            SELECT id, event_id, type, recipient, local_media_keys, status,
                   attempts, next_attempt_at, created_at, sent_at, last_error,
                   cloud_log_ids, consent_given, consent_text, updated_at,
                   ai_call, send_now, share_request_id, ai_video
            FROM share_queue
             WHERE event_id = $eventId
               AND status IN ('queued','waiting_upload','waiting_ai','sending')
             ORDER BY updated_at DESC
             LIMIT $max;
            """;
        c.Parameters.AddWithValue("$eventId", eventId);
        c.Parameters.AddWithValue("$max", max);
        var list = new List<ShareQueueRow>(System.Math.Min(max, 32));
        using var r = c.ExecuteReader();
        while (r.Read()) list.Add(MapRow(r));
        return list;
    }

    public IReadOnlyList<ShareQueueRow> ListFailed(string eventId, int max)
    {
        if (max <= 0) return System.Array.Empty<ShareQueueRow>();
        using var s = _db.OpenConnection();
        using var c = s.CreateCommand();
        c.CommandText = """
            SELECT id, event_id, type, recipient, local_media_keys, status,
                   attempts, next_attempt_at, created_at, sent_at, last_error,
                   cloud_log_ids, consent_given, consent_text, updated_at,
                   ai_call, send_now, share_request_id, ai_video
            FROM share_queue
             WHERE event_id = $eventId
               AND status = 'failed'
             ORDER BY updated_at DESC
             LIMIT $max;
            """;
        c.Parameters.AddWithValue("$eventId", eventId);
        c.Parameters.AddWithValue("$max", max);
        var list = new List<ShareQueueRow>(System.Math.Min(max, 32));
        using var r = c.ExecuteReader();
        while (r.Read()) list.Add(MapRow(r));
        return list;
    }

    public int CountFailed(string eventId)
    {
        using var s = _db.OpenConnection();
        using var c = s.CreateCommand();
        c.CommandText = """
            SELECT COUNT(*) FROM share_queue
            WHERE event_id = $eventId AND status = 'failed';
            """;
        c.Parameters.AddWithValue("$eventId", eventId);
        var raw = c.ExecuteScalar();
        return raw is long n ? (int)n : 0;
    }

    /// <summary>
    /// A NULL last_error counts as retryable. These three reasons must match the lists in
    /// ClearUnresolved and, for share_unknown, in RearmAllFailed and RearmFailedRow.
    /// </summary>
    public int CountRetryableFailed(string eventId)
    {
        using var s = _db.OpenConnection();
        using var c = s.CreateCommand();
        // Permanent failures (share_unknown, media_unavailable, operator_cleared)
        // are excluded — only transient network/upload errors are retryable.
        c.CommandText = """
            SELECT COUNT(*) FROM share_queue
            WHERE event_id = $eventId
              AND status = 'failed'
              AND (last_error IS NULL OR last_error NOT IN ('operator_cleared','media_unavailable','share_unknown'));
            """;
        c.Parameters.AddWithValue("$eventId", eventId);
        var raw = c.ExecuteScalar();
        return raw is long n ? (int)n : 0;
    }

    /// <summary>
    /// The CASE reads last_error before the same statement sets it to NULL; SQLite evaluates every
    /// SET expression against the old row values. This returns false when the row is not 'failed'
    /// or does not exist.
    /// </summary>
    public bool RearmFailedRow(long rowId, System.DateTimeOffset now)
    {
        using var s = _db.OpenConnection();
        using var c = s.CreateCommand();
        // attempts=0 restarts the backoff counter. We do NOT reset
        // created_at: ordering by creation stays relative to the
        // original enqueue time.
        //
        // 1.1.5 RECOVERY: share_unknown means the server never returned
        // a parseable success body. We cannot tell if the server stored
        // that request, so the NEXT automatic attempt must mint a new
        // X-Request-Id. We clear share_request_id only for this
        // manual-retry transition from 'failed', keeping the row's
        // consent and other metadata available for local audit.
        c.CommandText = """
            UPDATE share_queue
               SET status = 'queued',
                   attempts = 0,
                   next_attempt_at = $nowIso,
                   share_request_id = CASE WHEN last_error = 'share_unknown' THEN NULL ELSE share_request_id END,
                   last_error = NULL,
                   updated_at = $nowIso
             WHERE id = $id
               AND status = 'failed';
            """;
        c.Parameters.AddWithValue("$nowIso", ToIso(now));
        c.Parameters.AddWithValue("$id", rowId);
        return c.ExecuteNonQuery() == 1;
    }

    /// <summary>
    /// Unlike RearmFailedRow, this also rearms operator_cleared and media_unavailable rows.
    /// share_request_id is left unchanged. The return value is the number of rows rearmed.
    /// </summary>
    public int RearmAllFailed(string eventId, System.DateTimeOffset now)
    {
        using var s = _db.OpenConnection();
        using var c = s.CreateCommand();
        // share_unknown rows are not bulk-rearmed — they must be cleared or
        // retried one by one. This prevents duplicates of shares the server
        // may already have stored.
        c.CommandText = """
            UPDATE share_queue
               SET status = 'queued',
                   attempts = 0,
                   next_attempt_at = $nowIso,
                   last_error = NULL,
                   updated_at = $nowIso
             WHERE event_id = $eventId
               AND status = 'failed'
               AND (last_error IS NULL OR last_error <> 'share_unknown');
            """;
        c.Parameters.AddWithValue("$nowIso", ToIso(now));
        c.Parameters.AddWithValue("$eventId", eventId);
        return c.ExecuteNonQuery();
    }

    /// <summary>
    /// Rows in 'sending' are not cleared, so an in-flight send can still end as sent or failed.
    /// </summary>
    public int ClearUnresolved(string eventId, System.DateTimeOffset now)
    {
        using var s = _db.OpenConnection();
        using var c = s.CreateCommand();
        // Clears pending rows and retryable failed rows. Permanent failures
        // (operator_cleared, media_unavailable, share_unknown) keep their
        // original reason.
        c.CommandText = """
            UPDATE share_queue
               SET status = 'failed',
                   last_error = 'operator_cleared',
                   updated_at = $nowIso
             WHERE event_id = $eventId
               AND (status IN ('queued','waiting_upload','waiting_ai')
                    OR (status = 'failed'
                        AND (last_error IS NULL
                             OR last_error NOT IN ('operator_cleared','media_unavailable','share_unknown'))));
            """;
        c.Parameters.AddWithValue("$nowIso", ToIso(now));
        c.Parameters.AddWithValue("$eventId", eventId);
        return c.ExecuteNonQuery();
    }

    /// <summary>
    /// This returns null when no row has the id.
    /// </summary>
    public ShareQueueRow? GetById(long id)
    {
        using var s = _db.OpenConnection();
        using var c = s.CreateCommand();
        c.CommandText = """
            SELECT id, event_id, type, recipient, local_media_keys, status,
                   attempts, next_attempt_at, created_at, sent_at, last_error,
                   cloud_log_ids, consent_given, consent_text, updated_at,
                   ai_call, send_now, share_request_id, ai_video
            FROM share_queue WHERE id = $id;
            """;
        c.Parameters.AddWithValue("$id", id);
        using var r = c.ExecuteReader();
        return r.Read() ? MapRow(r) : null;
    }

    /// <summary>
    /// The age test uses updated_at, not sent_at or created_at, so any later update to a row
    /// restarts its retention window.
    /// </summary>
    public int PurgeSent(System.DateTimeOffset updatedBefore)
    {
        return PurgeByStatus("sent", updatedBefore);
    }

    public int PurgeFailed(System.DateTimeOffset updatedBefore)
    {
        return PurgeByStatus("failed", updatedBefore);
    }

    /// <summary>
    /// The status and cutoff are bound as parameters. Rows in other statuses are never deleted
    /// here.
    /// </summary>
    private int PurgeByStatus(string status, System.DateTimeOffset updatedBefore)
    {
        using var s = _db.OpenConnection();
        using var c = s.CreateCommand();
        c.CommandText = """
            DELETE FROM share_queue
             WHERE status = $status
               AND updated_at < $cutoffIso;
            """;
        c.Parameters.AddWithValue("$status", status);
        c.Parameters.AddWithValue("$cutoffIso", ToIso(updatedBefore));
        return c.ExecuteNonQuery();
    }

    // ---------------------------------------------------------------- //
    // Internal mapping helpers                                          //
    // ---------------------------------------------------------------- //

    private static ShareQueueRow MapRow(SqliteDataReader reader)
    {
        // Column order must match SELECT constant above.
        long id = reader.GetInt64(0);
        // These indices must match the column order of the SELECTs in this class, which repeat the
        // list in SelectAllColumns. Inserting a column anywhere but the end shifts every later
        // index.
        string evtId = reader.GetString(1);
        var type = ShareQueueTypeWire.FromWire(reader.GetString(2));
        string recipient = reader.GetString(3);
        string keys = reader.GetString(4);
        var status = ShareQueueStatusWire.FromWire(reader.GetString(5));
        int attempts = reader.GetInt32(6);
        var nextAttempt = ParseIso(reader.GetString(7));
        var created = ParseIso(reader.GetString(8));
        // The nullable columns (sent_at, last_error, cloud_log_ids, share_request_id) are checked
        // with IsDBNull first. The others are read directly and throw if NULL.
        System.DateTimeOffset? sent = reader.IsDBNull(9) ? null : ParseIso(reader.GetString(9));
        string? lastErr = reader.IsDBNull(10) ? null : reader.GetString(10);
        string? logIds = reader.IsDBNull(11) ? null : reader.GetString(11);
        // Boolean flags are stored as 0/1 integers and read back as true for any non-zero value.
        bool consent = reader.GetInt64(12) != 0;
        string consentText = reader.GetString(13);
        var updated = ParseIso(reader.GetString(14));
        bool aiCall = reader.GetInt64(15) != 0;
        bool sendNow = reader.GetInt64(16) != 0;
        // 1.1.5 — share_request_id was ALTER TABLE-added, so older rows
        // carry NULL.
        string? shareRequestId = reader.IsDBNull(17) ? null : reader.GetString(17);
        bool aiVideo = reader.GetInt64(18) != 0;

        return new ShareQueueRow(
            Id: id, EventId: evtId, Type: type, Recipient: recipient,
            LocalMediaKeys: keys, Status: status, Attempts: attempts,
            NextAttemptAt: nextAttempt, CreatedAt: created, SentAt: sent,
            LastError: lastErr, CloudLogIds: logIds, ConsentGiven: consent,
            ConsentText: consentText, UpdatedAt: updated, AiCall: aiCall,
            SendNow: sendNow, ShareRequestId: shareRequestId, AiVideo: aiVideo);
    }

    /// <summary>
    /// Video rows are excluded here; ListWaitingAiVideo pages through those by id.
    /// </summary>
    public IReadOnlyList<ShareQueueRow> ListWaitingAi(string eventId, int max)
    {
        if (max <= 0) return System.Array.Empty<ShareQueueRow>();
        using var s = _db.OpenConnection();
        using var c = s.CreateCommand();
        c.CommandText = """
            SELECT id, event_id, type, recipient, local_media_keys, status,
                   attempts, next_attempt_at, created_at, sent_at, last_error,
                   cloud_log_ids, consent_given, consent_text, updated_at,
                   ai_call, send_now, share_request_id, ai_video
            FROM share_queue
             WHERE event_id = $eventId
               AND status = 'waiting_ai'
               AND ai_video = 0
             ORDER BY created_at ASC
             LIMIT $max;
            """;
        c.Parameters.AddWithValue("$eventId", eventId);
        c.Parameters.AddWithValue("$max", max);
        var list = new List<ShareQueueRow>(System.Math.Min(max, 32));
        using var r = c.ExecuteReader();
        while (r.Read()) list.Add(MapRow(r));
        return list;
    }

    /// <summary>
    /// This is keyset paging. Pass the last id from the previous page as afterId to get the next
    /// page, so rows keep a stable order between calls.
    /// </summary>
    public IReadOnlyList<ShareQueueRow> ListWaitingAiVideo(string eventId, long afterId, int max)
    {
        if (max <= 0) return System.Array.Empty<ShareQueueRow>();
        using var s = _db.OpenConnection();
        using var c = s.CreateCommand();
        c.CommandText = """
            SELECT id, event_id, type, recipient, local_media_keys, status,
                   attempts, next_attempt_at, created_at, sent_at, last_error,
                   cloud_log_ids, consent_given, consent_text, updated_at,
                   ai_call, send_now, share_request_id, ai_video
            FROM share_queue
             WHERE event_id = $eventId
               AND status = 'waiting_ai'
               AND ai_video = 1
               AND id > $afterId
             ORDER BY id ASC
             LIMIT $max;
            """;
        c.Parameters.AddWithValue("$eventId", eventId);
        c.Parameters.AddWithValue("$afterId", afterId);
        c.Parameters.AddWithValue("$max", max);
        var list = new List<ShareQueueRow>(System.Math.Min(max, 32));
        using var r = c.ExecuteReader();
        while (r.Read()) list.Add(MapRow(r));
        return list;
    }

    /// <summary>
    /// This returns false if the row does not exist or already has send_now = 1. In that case the
    /// row keeps its current status and does not move to 'waiting_ai'.
    /// </summary>
    public bool MarkWaitingAi(long id, string reason, System.DateTimeOffset now)
    {
        // Rows already released with send_now are not parked again.
        using var s = _db.OpenConnection();
        using var c = s.CreateCommand();
        c.CommandText = """
            UPDATE share_queue
               SET status = 'waiting_ai',
                   last_error = $reason,
                   updated_at = $nowIso
             WHERE id = $id
               AND send_now = 0;
            """;
        c.Parameters.AddWithValue("$reason", reason);
        c.Parameters.AddWithValue("$nowIso", ToIso(now));
        c.Parameters.AddWithValue("$id", id);
        return c.ExecuteNonQuery() == 1;
    }

    public bool MarkQueuedFromWaitingAi(long id, System.DateTimeOffset now)
    {
        using var s = _db.OpenConnection();
        using var c = s.CreateCommand();
        // This is a compare-and-set on 'waiting_ai', so a row that was released or cleared in the
        // meantime is not re-queued.
        c.CommandText = """
            UPDATE share_queue
               SET status = 'queued',
                   next_attempt_at = $nowIso,
                   updated_at = $nowIso
             WHERE id = $id
               AND status = 'waiting_ai';
            """;
        c.Parameters.AddWithValue("$nowIso", ToIso(now));
        c.Parameters.AddWithValue("$id", id);
        return c.ExecuteNonQuery() == 1;
    }

    /// <summary>
    /// Both updates commit in one transaction, so a row cannot be released without being stamped.
    /// The return value counts only rows moved out of 'waiting_ai'; rows that were only stamped are
    /// not counted.
    /// </summary>
    public int SendNow(string eventId, System.DateTimeOffset now)
    {
        using var s = _db.OpenConnection();
        using var tx = s.BeginTransaction();

        // Move non-video rows waiting on AI back to 'queued', due now, so
        // the next drain tick picks them up without a separate flush timer.
        using var upd = s.CreateCommand();
        // Video rows stay parked; only non-video rows are released.
        upd.Transaction = tx;
        upd.CommandText = """
            UPDATE share_queue
               SET status = 'queued',
                   send_now = 1,
                   next_attempt_at = $nowIso,
                   updated_at = $nowIso
             WHERE event_id = $eventId
               AND status = 'waiting_ai'
               AND ai_video = 0;
            """;
        upd.Parameters.AddWithValue("$nowIso", ToIso(now));
        upd.Parameters.AddWithValue("$eventId", eventId);
        int moved = upd.ExecuteNonQuery();

        // Also stamp send_now on AI rows that are still queued, waiting on
        // upload or sending, so they are not parked on AI again afterwards.
        using var stamp = s.CreateCommand();
        // Rows already in 'waiting_ai' were handled by the first update. Video rows still in
        // 'waiting_ai' are left unstamped.
        stamp.Transaction = tx;
        stamp.CommandText = """
            UPDATE share_queue
               SET send_now = 1,
                   updated_at = $nowIso
             WHERE event_id = $eventId
               AND ai_call = 1
               AND send_now = 0
               AND status IN ('queued','waiting_upload','sending');
            """;
        stamp.Parameters.AddWithValue("$nowIso", ToIso(now));
        stamp.Parameters.AddWithValue("$eventId", eventId);
        stamp.ExecuteNonQuery();

        tx.Commit();
        return moved;
    }

    /// <summary>
    /// This covers every AI row not yet sent, failed or purged, in any active status,
    /// oldest-created first.
    /// </summary>
    public IReadOnlyList<ShareQueueRow> ListUnsentAi(string eventId, int max)
    {
        if (max <= 0) return System.Array.Empty<ShareQueueRow>();
        using var s = _db.OpenConnection();
        using var c = s.CreateCommand();
        c.CommandText = """
            SELECT id, event_id, type, recipient, local_media_keys, status,
                   attempts, next_attempt_at, created_at, sent_at, last_error,
                   cloud_log_ids, consent_given, consent_text, updated_at,
                   ai_call, send_now, share_request_id, ai_video
            FROM share_queue
             WHERE event_id = $eventId
               AND ai_call = 1
               AND status IN ('queued','waiting_upload','waiting_ai','sending')
             ORDER BY created_at ASC
             LIMIT $max;
            """;
        c.Parameters.AddWithValue("$eventId", eventId);
        c.Parameters.AddWithValue("$max", max);
        var list = new List<ShareQueueRow>(System.Math.Min(max, 32));
        using var r = c.ExecuteReader();
        while (r.Read()) list.Add(MapRow(r));
        return list;
    }

    public ShareWaitingAiCount CountUnsentAi(string eventId)
    {
        using var s = _db.OpenConnection();
        using var c = s.CreateCommand();
        c.CommandText = """
            SELECT type, COUNT(*) FROM share_queue
            WHERE event_id = $eventId
              AND ai_call = 1
              AND status IN ('queued','waiting_upload','waiting_ai','sending')
            GROUP BY type;
            """;
        c.Parameters.AddWithValue("$eventId", eventId);
        // A type that has no unsent AI rows has no group and stays at 0.
        int sms = 0, email = 0;
        using var r = c.ExecuteReader();
        while (r.Read())
        {
            int count = r.GetInt32(1);
            // Only Sms and Email counts are kept; groups of any other type are not counted.
            switch (ShareQueueTypeWire.FromWire(r.GetString(0)))
            {
                case ShareQueueType.Sms:   sms   = count; break;
                case ShareQueueType.Email: email = count; break;
            }
        }
        return new ShareWaitingAiCount(sms, email);
    }

    /// <summary>
    /// Every timestamp passes through here so all stored strings share one shape: converted to UTC
    /// with a "+00:00" suffix and seven fractional digits. A local 14:30 at +02:00 is stored as
    /// 12:30 UTC. Because the shape is fixed, the plain string comparisons on next_attempt_at and
    /// updated_at in the SQL order the values correctly in time.
    /// </summary>
    private static string ToIso(System.DateTimeOffset value)
    {
        return value.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// AssumeUniversal treats a stored string without an offset as UTC, and AdjustToUniversal
    /// returns the value with a zero offset. This matches what ToIso writes.
    /// </summary>
    private static System.DateTimeOffset ParseIso(string value)
    {
        return System.DateTimeOffset.Parse(
            value,
            CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AdjustToUniversal |
            System.Globalization.DateTimeStyles.AssumeUniversal);
    }
}
