/*
 * Reads two facts from the device database for a share decision: the upload ledger rows for a set
 * of local media keys, and which camera originals already have an AI variant. Each query opens its
 * own connection, limits rows to one event and builds an IN list with one bound parameter per
 * distinct value. A key with no ledger row is simply missing from the result. An empty input
 * returns an empty result without opening a connection.
 */
using System.Data;
using System.Globalization;
using Microsoft.Data.Sqlite;
using SysaVan.Booth.Services.Storage;

namespace SysaVan.Booth.Services.Capture.Share;

/// <summary>
/// Reads the upload ledger for <see cref="CaptureShareUpload"/> and the AI versions recorded
/// for camera originals. The confirmation instant is only read for a <c>succeeded</c> row.
/// </summary>
public sealed class CaptureShareLookup : ICaptureShareLookup
{
    private readonly IDeviceDatabase _db;

    public CaptureShareLookup(IDeviceDatabase db) => _db = db;

    public IReadOnlyList<CaptureShareUpload> UploadsForKeys(
        string eventId,
        IReadOnlyCollection<string> localMediaKeys
    )
    {
        ArgumentNullException.ThrowIfNull(localMediaKeys);
        if (localMediaKeys.Count == 0)
        {
            return Array.Empty<CaptureShareUpload>();
        }

        using var connection = _db.OpenConnection();
        using var cmd = connection.CreateCommand();
        // InList runs while this string is built, so its parameters are already on the command
        // when the text is assigned. The fifth column is NULL unless the status is succeeded, so
        // only succeeded rows get a confirmation instant, taken from succeeded_at or, failing
        // that, updated_at.
        cmd.CommandText = $"""
            SELECT local_media_key, capture_kind, status, cloud_media_id,
                   CASE WHEN status = 'succeeded' THEN COALESCE(succeeded_at, updated_at) END
            FROM upload_queue
            WHERE event_id = $eventId
              AND local_media_key IN ({InList(cmd, "$key", localMediaKeys)});
            """;
        cmd.Parameters.AddWithValue("$eventId", eventId);

        var uploads = new List<CaptureShareUpload>(localMediaKeys.Count);
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            // Capture kind, cloud id and the confirmation instant may be NULL in the row and
            // become null here.
            uploads.Add(
                new CaptureShareUpload(
                    reader.GetString(0),
                    reader.IsDBNull(1) ? null : reader.GetString(1),
                    UploadQueueStatusWire.FromWire(reader.GetString(2)),
                    reader.IsDBNull(3) ? null : reader.GetString(3),
                    reader.IsDBNull(4) ? null : ParseIso(reader.GetString(4))
                )
            );
        }

        return uploads;
    }

    public IReadOnlySet<string> ParentsWithAiVersion(
        string eventId,
        IReadOnlyCollection<string> parentCloudIds
    )
    {
        ArgumentNullException.ThrowIfNull(parentCloudIds);
        var parents = new HashSet<string>(StringComparer.Ordinal);
        if (parentCloudIds.Count == 0)
        {
            return parents;
        }

        using var connection = _db.OpenConnection();
        using var cmd = connection.CreateCommand();

        cmd.CommandText = $"""
            SELECT DISTINCT parent_media_id
            FROM variant_media
            WHERE event_id = $eventId
              AND parent_media_id IN ({InList(cmd, "$parent", parentCloudIds)});
            """;
        cmd.Parameters.AddWithValue("$eventId", eventId);

        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            parents.Add(reader.GetString(0));
        }

        return parents;
    }

    // Binds each distinct value as its own parameter and returns the placeholder list.
    private static string InList(SqliteCommand cmd, string prefix, IReadOnlyCollection<string> values)
    {
        var names = new List<string>(values.Count);
        foreach (var value in values.Distinct(StringComparer.Ordinal))
        {
            // Names are the prefix plus a running index; keys a, b, a give $key0 bound to a and
            // $key1 bound to b.
            var name = prefix + names.Count.ToString(CultureInfo.InvariantCulture);
            cmd.Parameters.AddWithValue(name, value);
            names.Add(name);
        }

        return string.Join(", ", names);
    }

    /// <summary>
    /// A timestamp with no offset is read as UTC, and one with an offset is converted to UTC.
    /// </summary>
    private static DateTimeOffset ParseIso(string value) =>
        DateTimeOffset.Parse(
            value,
            CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal
        );
}
