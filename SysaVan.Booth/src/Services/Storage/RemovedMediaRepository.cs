/*
 * Tracks which local media keys have been marked removed for an event in the SQLite table
 * removed_media. Record stores keys in one transaction and returns only those it newly inserted.
 * AnyRemoved checks the keys one at a time. NotRemoved builds an SQL condition that other queries
 * can embed to leave out removed rows.
 */
using System.Globalization;

namespace SysaVan.Booth.Services.Storage;

public sealed class RemovedMediaRepository : IRemovedMediaRepository
{
    private readonly IDeviceDatabase _db;

    public RemovedMediaRepository(IDeviceDatabase db)
    {
        _db = db;
    }

    /// <summary>
    /// The column names are pasted into the SQL text rather than bound as parameters, so callers
    /// pass column expressions from their own query.
    /// </summary>
    public static string NotRemoved(string eventIdColumn, string localMediaKeyColumn) => $"NOT EXISTS (\r\n    SELECT 1 FROM removed_media r\r\n     WHERE r.event_id = {eventIdColumn}\r\n       AND r.local_media_key = {localMediaKeyColumn})";

    public IReadOnlyList<string> Record(
        string eventId,
        IEnumerable<string> localMediaKeys,
        DateTimeOffset now)
    {
        using var conn = _db.OpenConnection();
        using var transaction = conn.BeginTransaction();
        using var cmd = conn.CreateCommand();
        cmd.Transaction = transaction;
        cmd.CommandText = """
            INSERT OR IGNORE INTO removed_media (event_id, local_media_key, removed_at)
            VALUES ($eventId, $key, $removedAt);
            """;
        cmd.Parameters.AddWithValue("$eventId", eventId);
        var keyParameter = cmd.Parameters.Add("$key", Microsoft.Data.Sqlite.SqliteType.Text);
        cmd.Parameters.AddWithValue(
            "$removedAt",
            now.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture));

        var addedKeys = new List<string>();
        foreach (var key in localMediaKeys.Distinct(StringComparer.Ordinal))
        {
            keyParameter.Value = key;
            // An ignored insert affects zero rows. For keys a, a, b with b already stored, the
            // distinct pass sees a and b, and only a is returned.
            if (cmd.ExecuteNonQuery() > 0)
            {
                addedKeys.Add(key);
            }
        }

        // If an exception is thrown before this commit, disposing the transaction rolls back every
        // insert.
        transaction.Commit();
        return addedKeys;
    }

    public bool AnyRemoved(string eventId, IEnumerable<string> localMediaKeys)
    {
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT 1 FROM removed_media
             WHERE event_id = $eventId AND local_media_key = $key;
            """;
        cmd.Parameters.AddWithValue("$eventId", eventId);
        var keyParameter = cmd.Parameters.Add("$key", Microsoft.Data.Sqlite.SqliteType.Text);

        // Returns at the first stored key. An empty sequence yields false.
        foreach (var key in localMediaKeys)
        {
            keyParameter.Value = key;
            if (cmd.ExecuteScalar() is not null)
            {
                return true;
            }
        }

        return false;
    }
}
