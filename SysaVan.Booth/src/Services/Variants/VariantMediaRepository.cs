/*
 * Stores variant media rows and a per-event sync cursor in the device SQLite database, and each
 * public method opens and disposes its own connection. Upsert writes a row keyed by
 * local_media_key and then reads back created_at to tell an insert from an update. The list
 * queries use ROW_NUMBER partitioned by parent_media_id to keep the newest variant per parent, and
 * drop rows that fail the RemovedMediaRepository.NotRemoved fragment. Two of them also restrict
 * parents to upload_queue entries whose file_path starts with a watch-folder prefix. Timestamps
 * are stored as round-trip "o" strings in UTC and parsed back as UTC.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Data.Sqlite;
using SysaVan.Booth.Services.Storage;

namespace SysaVan.Booth.Services.Variants;

/// <summary>
/// Default <see cref="IVariantMediaRepository"/> backed by the device database.
/// Upsert returns true on INSERT, false on UPDATE (the same upsert SQL serves both,
/// so the boolean is reconstructed by a created_at == now check after the upsert).
/// ListLatestPerParentByEvent uses a window function (ROW_NUMBER OVER PARTITION BY) so SQLite
/// does the "newest per group" selection in one pass.
/// All event_id + local_media_key writes funnel through the parameterized commands below.
/// </summary>
public sealed class VariantMediaRepository : IVariantMediaRepository
{
    /// <summary>
    /// Only a source of connections: the class keeps no connection or transaction state between
    /// calls.
    /// </summary>
    private readonly IDeviceDatabase _db;

    /// <summary>
    /// MapRow reads columns by ordinal 0 to 12, so this order must match it, and so must the lists
    /// spelled inline in the windowed queries.
    /// </summary>
    private const string SelectAllColumns =
@"SELECT local_media_key, media_id, parent_media_id, event_id, variant_type,
       file_name, content_type, width, height, cache_path, created_at, updated_at,
       print_source_url
FROM variant_media";

    public VariantMediaRepository(IDeviceDatabase db)
    {
        _db = db;
    }

    public bool Upsert(
        string localMediaKey,
        string mediaId,
        string parentMediaId,
        string eventId,
        string variantType,
        string fileName,
        string contentType,
        int width,
        int height,
        string cachePath,
        DateTimeOffset now,
        string? printSourceUrl = null)
    {
        // Both commands share this connection, so the read-back below sees the row the upsert just
        // wrote.
        using var connection = _db.OpenConnection();
        // Formatted once and bound to created_at, updated_at and the later comparison, so an
        // insert's stored created_at equals nowIso exactly under ordinal comparison.
        string nowIso = ToIso(now);

        using (var cmd = connection.CreateCommand())
        {
            // On conflict, parent_media_id, event_id, variant_type and created_at keep their first
            // values, while COALESCE keeps the stored print_source_url whenever the new one is
            // NULL.
            cmd.CommandText =
@"INSERT INTO variant_media
    (local_media_key, media_id, parent_media_id, event_id, variant_type,
     file_name, content_type, width, height, cache_path, created_at, updated_at,
     print_source_url)
VALUES
    ($localMediaKey, $mediaId, $parentMediaId, $eventId, $variantType,
     $fileName, $contentType, $width, $height, $cachePath, $nowIso, $nowIso,
     $printSourceUrl)
ON CONFLICT(local_media_key) DO UPDATE SET
    media_id         = excluded.media_id,
    file_name        = excluded.file_name,
    content_type     = excluded.content_type,
    width            = excluded.width,
    height           = excluded.height,
    cache_path       = excluded.cache_path,
    updated_at       = excluded.updated_at,
    print_source_url = COALESCE(excluded.print_source_url, print_source_url);";
            cmd.Parameters.AddWithValue("$localMediaKey", localMediaKey);
            cmd.Parameters.AddWithValue("$mediaId", mediaId);
            cmd.Parameters.AddWithValue("$parentMediaId", parentMediaId);
            cmd.Parameters.AddWithValue("$eventId", eventId);
            cmd.Parameters.AddWithValue("$variantType", variantType);
            cmd.Parameters.AddWithValue("$fileName", fileName);
            cmd.Parameters.AddWithValue("$contentType", contentType);
            cmd.Parameters.AddWithValue("$width", width);
            cmd.Parameters.AddWithValue("$height", height);
            cmd.Parameters.AddWithValue("$cachePath", cachePath);
            cmd.Parameters.AddWithValue("$nowIso", nowIso);
            // A null URL is bound as SQL NULL, which the COALESCE above turns into "keep the
            // existing URL" on update.
            cmd.Parameters.AddWithValue("$printSourceUrl", (object?)printSourceUrl ?? DBNull.Value);
            cmd.ExecuteNonQuery();
        }

        // Post-upsert: re-read created_at to disambiguate "INSERT" (created == now) from
        // "UPDATE" (created kept from the earlier insert). The upsert path is identical for both.
        using (var cmd = connection.CreateCommand())
        {
            cmd.CommandText = "SELECT created_at FROM variant_media WHERE local_media_key = $localMediaKey;";
            cmd.Parameters.AddWithValue("$localMediaKey", localMediaKey);
            // An update whose now formats to the same string as the stored created_at also returns
            // true, since only the strings are compared.
            string? createdAt = cmd.ExecuteScalar() as string;
            return createdAt is not null && string.Equals(createdAt, nowIso, StringComparison.Ordinal);
        }
    }

    public VariantMediaRow? TryGetByKey(string eventId, string localMediaKey)
    {
        using var connection = _db.OpenConnection();
        using var cmd = connection.CreateCommand();
        // Both event_id and local_media_key must match, so a key stored under a different event
        // yields null.
        cmd.CommandText = SelectAllColumns +
@"
 WHERE event_id = $eventId
   AND local_media_key = $localMediaKey
 LIMIT 1;";
        cmd.Parameters.AddWithValue("$eventId", eventId);
        cmd.Parameters.AddWithValue("$localMediaKey", localMediaKey);

        using var reader = cmd.ExecuteReader();
        return reader.Read() ? MapRow(reader) : null;
    }

    public IReadOnlyList<VariantMediaRow> ListLatestPerParentByEvent(string eventId)
    {
        using var connection = _db.OpenConnection();
        using var cmd = connection.CreateCommand();
        // The fixed-width UTC "o" strings sort lexically in time order, and rowid breaks ties in
        // favour of the later-inserted row. For example, parent P with variants created at t1 < t2
        // gets rn = 1 on the t2 row only. Upsert keeps created_at, so an updated variant keeps its
        // original place. The outer query lists newest first, with ties ordered by parent_media_id
        // descending.
        cmd.CommandText =
@"SELECT local_media_key, media_id, parent_media_id, event_id, variant_type,
       file_name, content_type, width, height, cache_path, created_at, updated_at,
       print_source_url
FROM (
    SELECT local_media_key, media_id, parent_media_id, event_id, variant_type,
           file_name, content_type, width, height, cache_path, created_at, updated_at,
           print_source_url,
           ROW_NUMBER() OVER (
               PARTITION BY parent_media_id
               ORDER BY created_at DESC, rowid DESC
           ) AS rn
    FROM variant_media
    WHERE event_id = $eventId
      AND " + RemovedMediaRepository.NotRemoved("variant_media.event_id", "variant_media.local_media_key") + @"
)
WHERE rn = 1
ORDER BY created_at DESC, parent_media_id DESC;";
        cmd.Parameters.AddWithValue("$eventId", eventId);

        // 32 is only a starting capacity; the list grows for larger events.
        var rows = new List<VariantMediaRow>(32);
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            rows.Add(MapRow(reader));
        }
        return rows;
    }

    public IReadOnlyList<VariantMediaRow> ListLatestPerParentByEventScopedToWatchFolder(
        string eventId, string watchFolder)
    {
        // The SQL lowercases only the file_path side, so a prefix with capital letters can match
        // no rows; matching therefore depends on the form NormalizePrefix returns.
        string prefix = Storage.UploadQueueRepository.NormalizePrefix(watchFolder);

        using var connection = _db.OpenConnection();
        using var cmd = connection.CreateCommand();
        // Only the NotRemoved fragments are interpolated, while eventId and prefix stay bound
        // parameters. The parent filter runs before the window function, so rn = 1 is the newest
        // variant among parents that have a matching upload_queue row.
        cmd.CommandText =
@$"SELECT local_media_key, media_id, parent_media_id, event_id, variant_type,
       file_name, content_type, width, height, cache_path, created_at, updated_at,
       print_source_url
FROM (
    SELECT local_media_key, media_id, parent_media_id, event_id, variant_type,
           file_name, content_type, width, height, cache_path, created_at, updated_at,
           print_source_url,
           ROW_NUMBER() OVER (
               PARTITION BY parent_media_id
               ORDER BY created_at DESC, rowid DESC
           ) AS rn
    FROM variant_media
    WHERE event_id = $eventId
      AND {RemovedMediaRepository.NotRemoved("variant_media.event_id", "variant_media.local_media_key")}
      AND parent_media_id IN (
          SELECT cloud_media_id FROM upload_queue
           WHERE event_id = $eventId
             AND cloud_media_id IS NOT NULL
             AND lower(substr(file_path, 1, length($prefix))) = $prefix
             AND {RemovedMediaRepository.NotRemoved("upload_queue.event_id", "upload_queue.local_media_key")})
)
WHERE rn = 1
ORDER BY created_at DESC, parent_media_id DESC;";
        cmd.Parameters.AddWithValue("$eventId", eventId);
        cmd.Parameters.AddWithValue("$prefix", prefix);

        var rows = new List<VariantMediaRow>(32);
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            rows.Add(MapRow(reader));
        }
        return rows;
    }

    public IReadOnlyList<VariantMediaRow> ListLatestPerParentUnprintedInWatchFolder(
        string eventId, string watchFolder)
    {
        string prefix = Storage.UploadQueueRepository.NormalizePrefix(watchFolder);

        // The print_queue check runs after rn = 1 is chosen, so a parent whose newest variant is
        // already queued yields nothing, even if an older variant of it is unprinted.
        using var connection = _db.OpenConnection();
        using var cmd = connection.CreateCommand();
        // The window function picks the newest variant per parent; rows already in
        // print_queue are dropped and the outer query sorts oldest first.
        cmd.CommandText =
@$"SELECT local_media_key, media_id, parent_media_id, event_id, variant_type,
       file_name, content_type, width, height, cache_path, created_at, updated_at,
       print_source_url
FROM (
    SELECT local_media_key, media_id, parent_media_id, event_id, variant_type,
           file_name, content_type, width, height, cache_path, created_at, updated_at,
           print_source_url,
           ROW_NUMBER() OVER (
               PARTITION BY parent_media_id
               ORDER BY created_at DESC, rowid DESC
           ) AS rn
    FROM variant_media
    WHERE event_id = $eventId
      AND {RemovedMediaRepository.NotRemoved("variant_media.event_id", "variant_media.local_media_key")}
      AND parent_media_id IN (
          SELECT cloud_media_id FROM upload_queue
           WHERE event_id = $eventId
             AND cloud_media_id IS NOT NULL
             AND lower(substr(file_path, 1, length($prefix))) = $prefix
             AND {RemovedMediaRepository.NotRemoved("upload_queue.event_id", "upload_queue.local_media_key")})
) v
WHERE rn = 1
  AND NOT EXISTS (
      SELECT 1 FROM print_queue p
       WHERE p.event_id = v.event_id
         AND p.local_media_key = v.local_media_key)
ORDER BY created_at ASC, parent_media_id ASC;";
        cmd.Parameters.AddWithValue("$eventId", eventId);
        cmd.Parameters.AddWithValue("$prefix", prefix);

        var rows = new List<VariantMediaRow>(32);
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            rows.Add(MapRow(reader));
        }
        return rows;
    }

    /// <summary>
    /// Any upload_queue row for the parent under the prefix gives true; unlike the list queries, no
    /// NotRemoved filter is applied here.
    /// </summary>
    public bool IsParentInWatchFolder(string eventId, string parentMediaId, string watchFolder)
    {
        string prefix = Storage.UploadQueueRepository.NormalizePrefix(watchFolder);
        using var connection = _db.OpenConnection();
        using var cmd = connection.CreateCommand();
        cmd.CommandText =
@"SELECT 1 FROM upload_queue
 WHERE event_id = $eventId
   AND cloud_media_id = $parent
   AND lower(substr(file_path, 1, length($prefix))) = $prefix
 LIMIT 1;";
        cmd.Parameters.AddWithValue("$eventId", eventId);
        cmd.Parameters.AddWithValue("$parent", parentMediaId);
        cmd.Parameters.AddWithValue("$prefix", prefix);
        // ExecuteScalar yields null when no row matches, which gives false.
        return cmd.ExecuteScalar() is not null;
    }

    public string? GetCursor(string eventId)
    {
        using var connection = _db.OpenConnection();
        using var cmd = connection.CreateCommand();
        cmd.CommandText =
@"SELECT cursor FROM variant_sync_state WHERE event_id = $eventId LIMIT 1;";
        cmd.Parameters.AddWithValue("$eventId", eventId);
        // Returns null both when the event has no state row and when its stored cursor is NULL.
        return cmd.ExecuteScalar() as string;
    }

    public void SetCursor(string eventId, string? cursor, DateTimeOffset now)
    {
        using var connection = _db.OpenConnection();
        using var cmd = connection.CreateCommand();
        cmd.CommandText =
@"INSERT INTO variant_sync_state (event_id, cursor, updated_at)
VALUES ($eventId, $cursor, $nowIso)
ON CONFLICT(event_id) DO UPDATE SET
    cursor     = excluded.cursor,
    updated_at = excluded.updated_at;";
        cmd.Parameters.AddWithValue("$eventId", eventId);
        // A null cursor is stored as NULL, so GetCursor afterwards returns null, the same as for
        // an event that was never synced.
        cmd.Parameters.AddWithValue("$cursor", (object?)cursor ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$nowIso", ToIso(now));
        cmd.ExecuteNonQuery();
    }

    private static VariantMediaRow MapRow(SqliteDataReader reader)
    {
        // GetString throws on NULL, so only print_source_url (ordinal 12) is checked with
        // IsDBNull; the other columns must be non-null in every row read.
        return new VariantMediaRow(
            LocalMediaKey: reader.GetString(0),
            MediaId: reader.GetString(1),
            ParentMediaId: reader.GetString(2),
            EventId: reader.GetString(3),
            VariantType: reader.GetString(4),
            FileName: reader.GetString(5),
            ContentType: reader.GetString(6),
            Width: reader.GetInt32(7),
            Height: reader.GetInt32(8),
            CachePath: reader.GetString(9),
            CreatedAt: ParseIso(reader.GetString(10)),
            UpdatedAt: ParseIso(reader.GetString(11)),
            PrintSourceUrl: reader.IsDBNull(12) ? null : reader.GetString(12));
    }

    /// <summary>
    /// A UTC value formats with seven fractional digits and a "+00:00" offset, giving the
    /// fixed-width strings that the ordinal and ORDER BY comparisons rely on.
    /// </summary>
    private static string ToIso(DateTimeOffset value)
        => value.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);

    /// <summary>
    /// AssumeUniversal treats a string without an offset as UTC, and AdjustToUniversal returns the
    /// value with a zero offset.
    /// </summary>
    private static DateTimeOffset ParseIso(string value)
        => DateTimeOffset.Parse(
            value,
            CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
}
