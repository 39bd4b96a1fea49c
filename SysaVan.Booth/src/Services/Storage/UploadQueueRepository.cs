/*
 * Persists the device's upload queue in SQLite. Rows enter as 'queued' through an insert that
 * ignores repeats, are claimed in batches and flipped to 'uploading', then end as 'succeeded' or
 * 'failed', or go back to 'queued' with a new due time. Every public method opens and disposes its
 * own connection from the shared database, so no state is held between calls; only the claim spans
 * several statements in one transaction. All times are written by ToIso in one fixed-width UTC
 * form, which lets SQL compare and order them as plain strings. Watch-folder queries filter by a
 * case-folded path prefix and leave out removed media.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace SysaVan.Booth.Services.Storage;

/// <summary>
/// SQLite-backed persistence for the <c>upload_queue</c> table, in the manner of
/// <see cref="ShareQueueRepository"/>: ISO-8601 "o" timestamps, a transactional claim, and
/// commands in using blocks.
///
/// Watch-folder scoping compares <c>lower(file_path)</c> with <see cref="NormalizePrefix"/>:
/// SQLite's lower() folds ASCII only, so paths are folded with <see cref="FoldAsciiCase"/>
/// on this side too.
/// </summary>
public sealed class UploadQueueRepository : IUploadQueueRepository
{
    /// <summary>
    /// Source of connections only; each method opens one and disposes it before returning.
    /// </summary>
    private readonly IDeviceDatabase _db;

    /// <summary>
    /// Column order here is the ordinal contract MapRow reads, 0 to 24; adding or moving a column
    /// means changing both together.
    /// </summary>
    private const string SelectAllColumns =
        "SELECT id, event_id, local_media_key, file_path, file_size_bytes, content_type,\n" +
        "       cloud_media_id, status, attempts, next_attempt_at, last_error, created_at,\n" +
        "       updated_at, width, height, blurhash, parent_local_media_key, variant_type,\n" +
        "       capture_kind, succeeded_at, upload_url_media_id, sent_to_ai, ai_style,\n" +
        "       ai_video, ai_consent\n" +
        "FROM upload_queue";

    /// <summary>
    /// Failure reasons no retry can mend: the media was removed, or its file is gone. Such rows
    /// neither count as retryable nor come back with a bulk re-arm.
    /// </summary>
    private const string PermanentReasons = "'operator_cleared','file_missing','file_gone_before_put'";

    public UploadQueueRepository(IDeviceDatabase db)
    {
        _db = db;
    }

    /// <summary>
    /// Returns true only when a new row was written, and false when INSERT OR IGNORE skipped an
    /// existing (event, key) pair. The row has no parent key and no variant type.
    /// </summary>
    public bool TryEnqueue(string eventId, string localMediaKey, string filePath, long fileSizeBytes, string contentType,
        int width, int height, string? blurhash, string? captureKind, DateTimeOffset now,
        string? aiStyle = null, string? aiVideo = null, string? aiConsent = null)
        => Insert(eventId, localMediaKey, filePath, fileSizeBytes, contentType, width, height, blurhash,
            captureKind, null, null, now, aiStyle, aiVideo, aiConsent);

    /// <summary>
    /// Enqueues an edit tied to its parent's key, with the guest-edit variant type and no blurhash,
    /// capture kind or AI fields.
    /// </summary>
    public bool TryEnqueueEdit(string eventId, string localMediaKey, string filePath, long fileSizeBytes,
        int width, int height, string parentLocalMediaKey, DateTimeOffset now)
        // The station only takes JPEG edits (ShareEditEndpoint checks the bytes).
        => Insert(eventId, localMediaKey, filePath, fileSizeBytes, "image/jpeg", width, height, null,
            null, parentLocalMediaKey, UploadQueueRow.GuestEditVariant, now, null, null, null);

    /// <summary>
    /// Shared writer for both enqueue paths. Every row starts with zero attempts and one timestamp
    /// in created_at, updated_at and next_attempt_at, so a claim with a now at or after it picks
    /// the row up.
    /// </summary>
    private bool Insert(string eventId, string localMediaKey, string filePath, long fileSizeBytes, string contentType,
        int width, int height, string? blurhash, string? captureKind, string? parentKey, string? variantType,
        DateTimeOffset now, string? aiStyle, string? aiVideo, string? aiConsent)
    {
        using var s = _db.OpenConnection();
        using var c = s.CreateCommand();
        // The unique (event_id, local_media_key) index makes a repeat a no-op; a new row is due at
        // once.
        c.CommandText = """
            INSERT OR IGNORE INTO upload_queue
                (event_id, local_media_key, file_path, file_size_bytes, content_type, status,
                 attempts, next_attempt_at, created_at, updated_at, width, height, blurhash,
                 capture_kind, parent_local_media_key, variant_type, ai_style, ai_video, ai_consent)
            VALUES
                ($eventId, $key, $path, $size, $contentType, 'queued',
                 0, $nowIso, $nowIso, $nowIso, $width, $height, $blurhash,
                 $captureKind, $parentKey, $variantType, $aiStyle, $aiVideo, $aiConsent);
            """;
        c.Parameters.AddWithValue("$eventId", eventId);
        c.Parameters.AddWithValue("$key", localMediaKey);
        c.Parameters.AddWithValue("$path", filePath);
        c.Parameters.AddWithValue("$size", fileSizeBytes);
        c.Parameters.AddWithValue("$contentType", contentType);
        // One parameter fills three columns, so the three times are exactly equal strings.
        c.Parameters.AddWithValue("$nowIso", ToIso(now));
        c.Parameters.AddWithValue("$width", width);
        c.Parameters.AddWithValue("$height", height);
        // Nullable fields are bound as DBNull so the column stores SQL NULL.
        c.Parameters.AddWithValue("$blurhash", (object?)blurhash ?? DBNull.Value);
        c.Parameters.AddWithValue("$captureKind", (object?)captureKind ?? DBNull.Value);
        c.Parameters.AddWithValue("$parentKey", (object?)parentKey ?? DBNull.Value);
        c.Parameters.AddWithValue("$variantType", (object?)variantType ?? DBNull.Value);
        c.Parameters.AddWithValue("$aiStyle", (object?)aiStyle ?? DBNull.Value);
        c.Parameters.AddWithValue("$aiVideo", (object?)aiVideo ?? DBNull.Value);
        c.Parameters.AddWithValue("$aiConsent", (object?)aiConsent ?? DBNull.Value);
        // ExecuteNonQuery reports the rows changed: 1 for an insert, 0 when the repeat was
        // ignored.
        return c.ExecuteNonQuery() == 1;
    }

    /// <summary>
    /// Size of the oldest row with that path in the event, or null when none matches; the path is
    /// compared ASCII-case-insensitively through TryGetByEventAndPath.
    /// </summary>
    public long? TryGetEnqueuedSize(string eventId, string filePath)
        => TryGetByEventAndPath(eventId, filePath)?.FileSizeBytes;

    /// <summary>
    /// QuerySingle returns the first row read, or null when the key is not queued for this event.
    /// </summary>
    public UploadQueueRow? TryGetByEventAndKey(string eventId, string localMediaKey)
        => QuerySingle($"{SelectAllColumns} WHERE event_id = $eventId AND local_media_key = $key;",
            ("$eventId", eventId), ("$key", localMediaKey));

    /// <summary>
    /// The column is lowered by SQLite and the argument by FoldAsciiCase, so "C:\Booth\IMG.JPG"
    /// matches a stored "c:\booth\img.jpg". ORDER BY id LIMIT 1 picks the oldest row when several
    /// share a path.
    /// </summary>
    public UploadQueueRow? TryGetByEventAndPath(string eventId, string filePath)
        => QuerySingle($"{SelectAllColumns} WHERE event_id = $eventId AND lower(file_path) = $path ORDER BY id LIMIT 1;",
            ("$eventId", eventId), ("$path", FoldAsciiCase(filePath)));

    /// <summary>
    /// Hands out up to <paramref name="max"/> due queued rows, earliest due first, flipped to
    /// 'uploading' in one transaction so two ticks never claim the same row.
    /// </summary>
    public IReadOnlyList<UploadQueueRow> ClaimReadyRows(string eventId, int max, DateTimeOffset now)
    {
        // Zero or a negative max returns at once, without opening a connection or a transaction.
        if (max <= 0) return Array.Empty<UploadQueueRow>();

        using var c = _db.OpenConnection();
        // Select, update and reread run in one transaction, so the ids chosen are already
        // 'uploading' once any other claim can read them.
        using var tx = c.BeginTransaction();
        var ids = new List<long>(max);
        using (var sel = c.CreateCommand())
        {
            sel.Transaction = tx;
            // Due means next_attempt_at <= now compared as strings. This holds only because both
            // sides come from ToIso in the same fixed-width UTC form.
            sel.CommandText = """
                SELECT id FROM upload_queue
                WHERE event_id = $eventId
                  AND status = 'queued'
                  AND next_attempt_at <= $nowIso
                ORDER BY next_attempt_at ASC, id ASC
                LIMIT $max;
                """;
            sel.Parameters.AddWithValue("$eventId", eventId);
            sel.Parameters.AddWithValue("$nowIso", ToIso(now));
            sel.Parameters.AddWithValue("$max", max);
            using var r = sel.ExecuteReader();
            while (r.Read()) ids.Add(r.GetInt64(0));
        }
        // The empty case still commits to close the transaction before returning, and skips the
        // update.
        if (ids.Count == 0)
        {
            tx.Commit();
            return Array.Empty<UploadQueueRow>();
        }

        // IdArgs names one parameter per id: ids [7, 9] give "$id0,$id1" for the IN list, with the
        // values bound rather than spliced into the SQL.
        var idArgs = IdArgs(ids);
        var inList = string.Join(',', idArgs.Select(a => a.Name));
        // $nowIso is added after the id parameters; the same names serve the reread below.
        using (var upd = Command(c, $"UPDATE upload_queue SET status = 'uploading', updated_at = $nowIso WHERE id IN ({inList});",
            [.. idArgs, ("$nowIso", ToIso(now))]))
        {
            upd.Transaction = tx;
            upd.ExecuteNonQuery();
        }

        var rows = new List<UploadQueueRow>(ids.Count);
        // The reread returns rows already showing 'uploading' and the new updated_at. It uses the
        // select's order, so the caller gets the earliest due first.
        using (var read = Command(c, $"{SelectAllColumns} WHERE id IN ({inList}) ORDER BY next_attempt_at ASC, id ASC;", idArgs))
        {
            read.Transaction = tx;
            using var r = read.ExecuteReader();
            while (r.Read()) rows.Add(MapRow(r));
        }
        tx.Commit();
        return rows;
    }

    /// <summary>
    /// There is no status guard, so any row with this id becomes 'succeeded'. sentToAi is stored as
    /// 1, 0 or NULL when unknown, and the error is cleared. succeeded_at feeds GetLastSucceededAt
    /// and MapRow's ConfirmedAt.
    /// </summary>
    public void MarkSucceeded(long id, string cloudMediaId, DateTimeOffset now, bool? sentToAi)
        => Execute("""
            UPDATE upload_queue
               SET status = 'succeeded', cloud_media_id = $cloudId, succeeded_at = $nowIso,
                   sent_to_ai = $sentToAi, last_error = NULL, updated_at = $nowIso
             WHERE id = $id;
            """, ("$id", id), ("$cloudId", cloudMediaId), ("$nowIso", ToIso(now)),
            ("$sentToAi", sentToAi is { } b ? (b ? 1 : 0) : null));

    /// <summary>
    /// Leaves attempts and next_attempt_at unchanged. A failed row is never claimed, because claims
    /// take only 'queued', until RearmFailedRow or RearmAllFailed moves it back.
    /// </summary>
    public void MarkFailed(long id, string reason, DateTimeOffset now)
        => Execute("UPDATE upload_queue SET status = 'failed', last_error = $reason, updated_at = $nowIso WHERE id = $id;",
            ("$id", id), ("$reason", reason), ("$nowIso", ToIso(now)));

    /// <summary>
    /// The caller supplies the new attempt count and due time. No backoff is computed here, and the
    /// reason stays in last_error while the row waits.
    /// </summary>
    public void RearmForRetry(long id, int attempts, DateTimeOffset nextAttemptAt, string reason, DateTimeOffset now)
        => Execute("""
            UPDATE upload_queue
               SET status = 'queued', attempts = $attempts, next_attempt_at = $nextIso,
                   last_error = $reason, updated_at = $nowIso
             WHERE id = $id;
            """, ("$id", id), ("$attempts", attempts), ("$nextIso", ToIso(nextAttemptAt)),
            ("$reason", reason), ("$nowIso", ToIso(now)));

    /// <summary>Back to 'queued' at <paramref name="nextAttemptAt"/>; attempts stay as they are.</summary>
    public void RearmWithoutPenalty(long id, DateTimeOffset nextAttemptAt, string? reason, DateTimeOffset now)
        => Execute("""
            UPDATE upload_queue
               SET status = 'queued', next_attempt_at = $nextIso, last_error = $reason, updated_at = $nowIso
             WHERE id = $id;
            """, ("$id", id), ("$nextIso", ToIso(nextAttemptAt)), ("$reason", reason), ("$nowIso", ToIso(now)));

    /// <summary>Rows a dead process left 'uploading' go back to 'queued', except those in flight here.</summary>
    public int SweepInterruptedToQueued(string eventId, IReadOnlyCollection<long> excludeIds, DateTimeOffset now)
    {
        // The ids still in flight in this process. An empty set adds no NOT IN clause at all; {3,
        // 8} gives " AND id NOT IN ($id0,$id1)". Swept rows are due at once, and their attempts
        // are unchanged.
        var idArgs = IdArgs(excludeIds);
        var notIn = idArgs.Length == 0 ? string.Empty : $" AND id NOT IN ({string.Join(',', idArgs.Select(a => a.Name))})";
        // Returns how many rows moved back to 'queued'.
        return Execute($"""
            UPDATE upload_queue
               SET status = 'queued', next_attempt_at = $nowIso, updated_at = $nowIso
             WHERE event_id = $eventId AND status = 'uploading'{notIn};
            """, [.. idArgs, ("$eventId", eventId), ("$nowIso", ToIso(now))]);
    }

    /// <summary>The operator's retry of one failed row: attempts restart from zero.</summary>
    public bool RearmFailedRow(long rowId, DateTimeOffset now)
        => Execute("""
            UPDATE upload_queue
               SET status = 'queued', attempts = 0, next_attempt_at = $nowIso, last_error = NULL, updated_at = $nowIso
             WHERE id = $id AND status = 'failed';
            """, ("$id", rowId), ("$nowIso", ToIso(now))) == 1;

    /// <summary>
    /// Moves only the event's retryable failures back to the queue, due now with attempts reset.
    /// The explicit IS NULL is needed because NOT IN on a NULL last_error yields NULL in SQL, which
    /// would skip the row.
    /// </summary>
    public int RearmAllFailed(string eventId, DateTimeOffset now)
        => Execute($"""
            UPDATE upload_queue
               SET status = 'queued', attempts = 0, next_attempt_at = $nowIso, last_error = NULL, updated_at = $nowIso
             WHERE event_id = $eventId AND status = 'failed'
               AND (last_error IS NULL OR last_error NOT IN ({PermanentReasons}));
            """, ("$eventId", eventId), ("$nowIso", ToIso(now)));

    /// <summary>Removed media stops uploading: its queued and failed rows end as operator-cleared.</summary>
    public int ClearRemoved(string eventId, IReadOnlyCollection<string> localMediaKeys, DateTimeOffset now)
    {
        // One UPDATE per key, each on its own connection and outside any transaction, so a failure
        // partway leaves earlier keys cleared. Uploading and succeeded rows are untouched. An
        // already-cleared failed row matches again and is counted again.
        var cleared = 0;
        foreach (var key in localMediaKeys)
        {
            cleared += Execute("""
                UPDATE upload_queue
                   SET status = 'failed', last_error = 'operator_cleared', updated_at = $nowIso
                 WHERE event_id = $eventId AND local_media_key = $key AND status IN ('queued','failed');
                """, ("$eventId", eventId), ("$key", key), ("$nowIso", ToIso(now)));
        }
        return cleared;
    }

    /// <summary>
    /// Active means waiting or in flight, so 'queued' plus 'uploading'.
    /// </summary>
    public int CountActive(string eventId)
        => Count("SELECT COUNT(*) FROM upload_queue WHERE event_id = $eventId AND status IN ('queued','uploading');",
            ("$eventId", eventId));

    public int CountFailed(string eventId)
        => Count("SELECT COUNT(*) FROM upload_queue WHERE event_id = $eventId AND status = 'failed';", ("$eventId", eventId));

    /// <summary>
    /// Uses the same permanent-reason filter as RearmAllFailed, so the count matches what a bulk
    /// re-arm would move at that moment.
    /// </summary>
    public int CountRetryableFailed(string eventId)
        => Count($"""
            SELECT COUNT(*) FROM upload_queue
            WHERE event_id = $eventId AND status = 'failed'
              AND (last_error IS NULL OR last_error NOT IN ({PermanentReasons}));
            """, ("$eventId", eventId));

    /// <summary>
    /// True when the key can never get a cloud id: the queue doesn't hold it, or its row failed
    /// for a reason no retry mends.
    /// </summary>
    public bool IsKeyPermanentlyUnresolvable(string eventId, string localMediaKey)
        => TryGetByEventAndKey(eventId, localMediaKey) is not { } row
           || (row.Status == UploadQueueStatus.Failed && row.CloudMediaId is null
               && row.LastError is "operator_cleared" or "file_missing" or "file_gone_before_put");

    /// <summary>
    /// MAX over the ISO strings yields the latest time because they all share one format. Scalar
    /// turns an empty result into null, which falls through to null here.
    /// </summary>
    public DateTimeOffset? GetLastSucceededAt(string eventId)
        => Scalar("SELECT MAX(succeeded_at) FROM upload_queue WHERE event_id = $eventId AND status = 'succeeded';",
            ("$eventId", eventId)) is string iso ? ParseIso(iso) : null;

    /// <summary>
    /// Null unless the row has succeeded, even if an early upload-URL id exists.
    /// </summary>
    public string? FindCloudMediaIdForKey(string eventId, string localMediaKey)
        => Scalar("SELECT cloud_media_id FROM upload_queue WHERE event_id = $eventId AND local_media_key = $key AND status = 'succeeded';",
            ("$eventId", eventId), ("$key", localMediaKey)) as string;

    /// <summary>The confirmed cloud id, else the one handed out early with the upload URL.</summary>
    public string? FindUploadUrlMediaId(string eventId, string localMediaKey)
        => Scalar("SELECT COALESCE(cloud_media_id, upload_url_media_id) FROM upload_queue WHERE event_id = $eventId AND local_media_key = $key;",
            ("$eventId", eventId), ("$key", localMediaKey)) as string;

    /// <summary>
    /// Does not touch updated_at or status. FindUploadUrlMediaId falls back to this value while
    /// cloud_media_id is still NULL.
    /// </summary>
    public void SetUploadUrlMediaId(string eventId, string localMediaKey, string mediaId)
        => Execute("UPDATE upload_queue SET upload_url_media_id = $mediaId WHERE event_id = $eventId AND local_media_key = $key;",
            ("$eventId", eventId), ("$key", localMediaKey), ("$mediaId", mediaId));

    /// <summary>
    /// Counts rows whose lowered path starts with the folded prefix; InWatchFolder also drops
    /// removed media.
    /// </summary>
    public int CountByEventScopedToWatchFolder(string eventId, string watchFolder)
        => Count($"SELECT COUNT(*) FROM upload_queue WHERE {InWatchFolder};",
            ("$eventId", eventId), ("$prefix", NormalizePrefix(watchFolder)));

    /// <summary>A page of the watch folder's rows, newest first; removed media is left out.</summary>
    public IReadOnlyList<UploadQueueRow> ListByEventPagedScopedToWatchFolder(string eventId, string watchFolder, int skip, int take)
        => Query($"{SelectAllColumns} WHERE {InWatchFolder} ORDER BY created_at DESC, id DESC LIMIT $take OFFSET $skip;",
            ("$eventId", eventId), ("$prefix", NormalizePrefix(watchFolder)), ("$take", take), ("$skip", skip));

    /// <summary>The watch folder's rows of the kinds <paramref name="filter"/> lets through.</summary>
    public int CountByEventScopedToWatchFolder(string eventId, string watchFolder, Capture.CaptureKindFilter filter)
        => Query($"{SelectAllColumns} WHERE {InWatchFolder};", ("$eventId", eventId), ("$prefix", NormalizePrefix(watchFolder)))
            .Count(row => filter.Allows(row.CaptureKind, row.AiStyle));

    /// <summary>A page of those rows, newest first.</summary>
    public IReadOnlyList<UploadQueueRow> ListByEventPagedScopedToWatchFolder(string eventId, string watchFolder, int skip, int take,
        Capture.CaptureKindFilter filter)
        => Query($"{SelectAllColumns} WHERE {InWatchFolder} ORDER BY created_at DESC, id DESC;",
                ("$eventId", eventId), ("$prefix", NormalizePrefix(watchFolder)))
            .Where(row => filter.Allows(row.CaptureKind, row.AiStyle)).Skip(skip).Take(take).ToList();

    /// <summary>The watch folder's images no print_queue row names yet.</summary>
    public IReadOnlyList<UploadQueueRow> ListUnprintedImagesInWatchFolder(string eventId, string watchFolder)
        => Query($"""
            {SelectAllColumns} WHERE {InWatchFolder}
              AND content_type LIKE 'image/%'
              AND NOT EXISTS (SELECT 1 FROM print_queue p
                               WHERE p.event_id = upload_queue.event_id
                                 AND p.local_media_key = upload_queue.local_media_key);
            """, ("$eventId", eventId), ("$prefix", NormalizePrefix(watchFolder)));

    /// <summary>The capture session mode of each watch-folder file a capture wrote.</summary>
    public IReadOnlyList<CaptureFileSessionMode> ListCaptureSessionModesInWatchFolder(string eventId, string watchFolder)
    {
        // The inner joins drop files with no capture_output row or no matching session, so only
        // capture-written files appear.
        using var s = _db.OpenConnection();
        using var c = s.CreateCommand();
        // capture_output keys files by their folded full path (CaptureOutputPaths.Normalize).
        c.CommandText = $"""
            SELECT upload_queue.local_media_key, upload_queue.cloud_media_id, cs.mode
            FROM upload_queue
            JOIN capture_output co ON co.path = lower(upload_queue.file_path)
            JOIN capture_session cs ON cs.session_id = co.session_id
            WHERE {InWatchFolder};
            """;
        c.Parameters.AddWithValue("$eventId", eventId);
        c.Parameters.AddWithValue("$prefix", NormalizePrefix(watchFolder));
        var rows = new List<CaptureFileSessionMode>();
        using var r = c.ExecuteReader();
        // Columns come back as local key, cloud id and session mode, in the select's order.
        while (r.Read())
            rows.Add(new CaptureFileSessionMode(r.GetString(0), r.IsDBNull(1) ? null! : r.GetString(1), r.GetString(2)));
        return rows;
    }

    /// <summary>
    /// Passing no predicate keeps every succeeded image.
    /// </summary>
    public IReadOnlyList<SucceededImageUpload> ListSucceededImageRows(string eventId)
        => SucceededImageRows(eventId, allows: null);

    /// <summary>The succeeded images of the kinds <paramref name="filter"/> lets through.</summary>
    public IReadOnlyList<SucceededImageUpload> ListSucceededImageRows(string eventId, Capture.CaptureKindFilter filter)
        => SucceededImageRows(eventId, filter.Allows);

    /// <summary>The event's confirmed images, oldest first, those <paramref name="allows"/> keeps (all when null).</summary>
    private List<SucceededImageUpload> SucceededImageRows(string eventId, Func<string?, string?, bool>? allows)
    {
        // SQL narrows the rows to confirmed, non-removed images. The kind filter then runs in C#
        // on capture_kind and ai_style, because it is a delegate and not SQL.
        using var s = _db.OpenConnection();
        using var c = s.CreateCommand();
        c.CommandText = $"""
            SELECT cloud_media_id, file_path, updated_at, capture_kind, ai_style FROM upload_queue
            WHERE event_id = $eventId AND status = 'succeeded' AND cloud_media_id IS NOT NULL
              AND content_type LIKE 'image/%'
              AND {RemovedMediaRepository.NotRemoved("upload_queue.event_id", "upload_queue.local_media_key")}
            ORDER BY updated_at ASC, id ASC;
            """;
        c.Parameters.AddWithValue("$eventId", eventId);
        var rows = new List<SucceededImageUpload>();
        using var r = c.ExecuteReader();
        while (r.Read())
        {
            // Columns 3 and 4 reach the predicate as capture kind and AI style, each null when the
            // column is NULL.
            if (allows is null || allows(r.IsDBNull(3) ? null : r.GetString(3), r.IsDBNull(4) ? null : r.GetString(4)))
                rows.Add(new SucceededImageUpload(r.GetString(0), r.GetString(1), ParseIso(r.GetString(2))));
        }
        return rows;
    }

    /// <summary>Every file of the event, removed ones flagged, for the export plan.</summary>
    public IReadOnlyList<ExportableFile> ListForExport(string eventId)
    {
        // Every status is included. The last column negates the not-removed condition, so a
        // nonzero integer marks removed media, and a NULL capture kind becomes an empty string.
        using var s = _db.OpenConnection();
        using var c = s.CreateCommand();
        c.CommandText = $"""
            SELECT file_path, capture_kind, variant_type,
                   NOT {RemovedMediaRepository.NotRemoved("upload_queue.event_id", "upload_queue.local_media_key")}
            FROM upload_queue WHERE event_id = $eventId ORDER BY created_at ASC, id ASC;
            """;
        c.Parameters.AddWithValue("$eventId", eventId);
        var rows = new List<ExportableFile>();
        using var r = c.ExecuteReader();
        while (r.Read())
            rows.Add(new ExportableFile(r.GetString(0), r.IsDBNull(1) ? string.Empty : r.GetString(1),
                r.IsDBNull(2) ? null : r.GetString(2), r.GetInt64(3) != 0));
        return rows;
    }

    /// <summary>
    /// The watch folder as a <c>lower(file_path)</c> prefix: full path, one trailing separator
    /// (so <c>Event</c> doesn't match <c>Event2</c>), ASCII-folded.
    /// </summary>
    public static string NormalizePrefix(string watchFolder)
    {
        // "C:\Booth\Event\\" becomes "C:\Booth\Event" after trimming, then gets exactly one
        // separator back and is folded, giving "c:\booth\event\". That makes it match
        // "c:\booth\event\a.jpg" but not "c:\booth\event2\a.jpg".
        var full = Path.GetFullPath(watchFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return FoldAsciiCase(full + Path.DirectorySeparatorChar);
    }

    /// <summary>Lower-cases A-Z only, as SQLite's lower() does, so both sides of a path compare alike.</summary>
    public static string FoldAsciiCase(string value)
        => string.Create(value.Length, value, static (span, v) =>
        {
            // Adding 32 maps 'A' to 'a'; every other char, including non-ASCII letters such as
            // 'É', is copied unchanged, so the length never changes.
            for (var i = 0; i < v.Length; i++)
                span[i] = v[i] is >= 'A' and <= 'Z' ? (char)(v[i] + 32) : v[i];
        });

    /// <summary>
    /// Cuts file_path to the prefix's length before lowering and comparing. Every query that embeds
    /// this must bind both $eventId and $prefix.
    /// </summary>
    private static readonly string InWatchFolder =
        "upload_queue.event_id = $eventId AND lower(substr(upload_queue.file_path, 1, length($prefix))) = $prefix AND " +
        RemovedMediaRepository.NotRemoved("upload_queue.event_id", "upload_queue.local_media_key");

    /// <summary>
    /// Ordinals follow SelectAllColumns. The status text goes through
    /// UploadQueueStatusWire.FromWire, sent_to_ai is read as an integer where nonzero means true,
    /// and ConfirmedAt comes from succeeded_at.
    /// </summary>
    private static UploadQueueRow MapRow(SqliteDataReader r) => new(
        Id: r.GetInt64(0),
        EventId: r.GetString(1),
        LocalMediaKey: r.GetString(2),
        FilePath: r.GetString(3),
        FileSizeBytes: r.GetInt64(4),
        ContentType: r.GetString(5),
        CloudMediaId: r.IsDBNull(6) ? null : r.GetString(6),
        Status: UploadQueueStatusWire.FromWire(r.GetString(7)),
        Attempts: r.GetInt32(8),
        NextAttemptAt: ParseIso(r.GetString(9)),
        LastError: r.IsDBNull(10) ? null : r.GetString(10),
        CreatedAt: ParseIso(r.GetString(11)),
        UpdatedAt: ParseIso(r.GetString(12)),
        Width: r.GetInt32(13),
        Height: r.GetInt32(14),
        Blurhash: r.IsDBNull(15) ? null : r.GetString(15),
        ParentLocalMediaKey: r.IsDBNull(16) ? null : r.GetString(16),
        VariantType: r.IsDBNull(17) ? null : r.GetString(17),
        CaptureKind: r.IsDBNull(18) ? null : r.GetString(18),
        ConfirmedAt: r.IsDBNull(19) ? null : ParseIso(r.GetString(19)),
        UploadUrlMediaId: r.IsDBNull(20) ? null : r.GetString(20),
        SentToAi: r.IsDBNull(21) ? null : r.GetInt64(21) != 0,
        AiStyle: r.IsDBNull(22) ? null : r.GetString(22),
        AiVideo: r.IsDBNull(23) ? null : r.GetString(23),
        AiConsent: r.IsDBNull(24) ? null : r.GetString(24));

    /// <summary>
    /// Reads every matching row and keeps the first, so callers rely on their own ORDER BY and
    /// LIMIT to decide which row that is.
    /// </summary>
    private UploadQueueRow? QuerySingle(string sql, params (string Name, object? Value)[] args)
    {
        var rows = Query(sql, args);
        return rows.Count > 0 ? rows[0] : null;
    }

    private List<UploadQueueRow> Query(string sql, params (string Name, object? Value)[] args)
    {
        using var s = _db.OpenConnection();
        using var c = Command(s, sql, args);
        var rows = new List<UploadQueueRow>();
        using var r = c.ExecuteReader();
        while (r.Read()) rows.Add(MapRow(r));
        return rows;
    }

    /// <summary>
    /// The affected-row count feeds the counts returned and the "== 1" checks above.
    /// </summary>
    private int Execute(string sql, params (string Name, object? Value)[] args)
    {
        using var s = _db.OpenConnection();
        using var c = Command(s, sql, args);
        return c.ExecuteNonQuery();
    }

    /// <summary>
    /// SQLite returns COUNT(*) as a long; any other result yields 0.
    /// </summary>
    private int Count(string sql, params (string Name, object? Value)[] args)
        => Scalar(sql, args) is long n ? (int)n : 0;

    private object? Scalar(string sql, params (string Name, object? Value)[] args)
    {
        using var s = _db.OpenConnection();
        using var c = Command(s, sql, args);
        var raw = c.ExecuteScalar();
        // DBNull becomes null, so callers' "is string" and "as string" tests see null for NULL
        // columns and empty aggregates.
        return raw is DBNull ? null : raw;
    }

    /// <summary>One parameter an id, for an IN list.</summary>
    private static (string Name, object? Value)[] IdArgs(IEnumerable<long> ids) =>
        ids.Select((id, i) => ("$id" + i.ToString(CultureInfo.InvariantCulture), (object?)id)).ToArray();

    /// <summary>
    /// The caller owns and disposes the returned command. Null values are bound as DBNull.
    /// </summary>
    private static SqliteCommand Command(SqliteConnection s, string sql, (string Name, object? Value)[] args)
    {
        var c = s.CreateCommand();
        c.CommandText = sql;
        foreach (var (name, value) in args) c.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return c;
    }

    /// <summary>
    /// Converts to UTC before formatting, so every stored time has the same offset and the same
    /// width.
    /// </summary>
    private static string ToIso(DateTimeOffset value)
        => value.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);

    /// <summary>
    /// RoundtripKind keeps the offset written by ToIso.
    /// </summary>
    private static DateTimeOffset ParseIso(string value)
        => DateTimeOffset.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
}
