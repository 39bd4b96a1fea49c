using System.Data.Common;
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using SysaVan.Booth.Services.Storage;

namespace SysaVan.Booth.Services.Capture.AiPrint;

/// <summary>
/// SQLite repository for the auto AI-print list (<c>capture_ai_print</c>). A session
/// lands here when its AI picture is kept; the worker reads it back to decide
/// Wait / Make / Skip, and sessions are skipped or queued from here.
/// </summary>
public sealed class CaptureAiPrintRepository : ICaptureAiPrintRepository
{
    // s.mode is the session's mode from capture_session; null when no session row joins.
    private const string SelectAllColumns =
        """
        SELECT a.session_id, a.event_id, a.kept_at, a.ai_kind, a.sources, a.status, a.reason, a.sheet_path, a.print_queue_id, s.mode
        FROM capture_ai_print a
        LEFT JOIN capture_session s ON s.session_id = a.session_id
        """;

    private readonly IDeviceDatabase _db;

    public CaptureAiPrintRepository(IDeviceDatabase db)
    {
        _db = db;
    }

    /// <summary>Record a session the AI picture was kept on.</summary>
    public void Add(string sessionId, string eventId, DateTimeOffset keptAt,
                    string aiKind, IReadOnlyList<string> sources)
    {
        ArgumentException.ThrowIfNullOrEmpty(sessionId);
        ArgumentException.ThrowIfNullOrEmpty(eventId);
        ArgumentException.ThrowIfNullOrEmpty(aiKind);
        ArgumentNullException.ThrowIfNull(sources);

        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText =
            """
            INSERT INTO capture_ai_print (session_id, event_id, kept_at, ai_kind, sources, status, updated_at)
            VALUES ($sessionId, $eventId, $keptAt, $aiKind, $sources, $status, $keptAt)
            ON CONFLICT(session_id) DO NOTHING;
            """;
        cmd.Parameters.AddWithValue("$sessionId", sessionId);
        cmd.Parameters.AddWithValue("$eventId", eventId);
        cmd.Parameters.AddWithValue("$keptAt", Stamp(keptAt));
        cmd.Parameters.AddWithValue("$aiKind", aiKind);
        cmd.Parameters.AddWithValue("$sources", JsonSerializer.Serialize(sources));
        cmd.Parameters.AddWithValue("$status", "waiting");
        cmd.ExecuteNonQuery();
    }

    /// <summary>Waiting rows for one event, oldest first.</summary>
    public IReadOnlyList<CaptureAiPrintRow> ListWaiting(string eventId)
    {
        ArgumentException.ThrowIfNullOrEmpty(eventId);

        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText =
            $"""
             {SelectAllColumns}
              WHERE a.event_id = $eventId AND a.status = $status
              ORDER BY a.kept_at ASC, a.session_id ASC;
             """;
        cmd.Parameters.AddWithValue("$eventId", eventId);
        cmd.Parameters.AddWithValue("$status", "waiting");

        var rows = new List<CaptureAiPrintRow>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            rows.Add(MapRow(reader));
        }
        return rows;
    }

    /// <summary>The row for one session, or null.</summary>
    public CaptureAiPrintRow? TryGet(string sessionId)
    {
        ArgumentException.ThrowIfNullOrEmpty(sessionId);

        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText =
            $"""
             {SelectAllColumns}
              WHERE a.session_id = $sessionId;
             """;
        cmd.Parameters.AddWithValue("$sessionId", sessionId);
        using var reader = cmd.ExecuteReader();
        return reader.Read() ? MapRow(reader) : null;
    }

    /// <summary>
    /// Mark a waiting row skipped with a reason. A no-op (returns false) on a row that
    /// is no longer waiting.
    /// </summary>
    public bool Skip(string sessionId, string reason, DateTimeOffset now)
    {
        ArgumentException.ThrowIfNullOrEmpty(sessionId);
        ArgumentException.ThrowIfNullOrEmpty(reason);

        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText =
            """
            UPDATE capture_ai_print
               SET status = $skipped, reason = $reason, updated_at = $now
             WHERE session_id = $sessionId AND status = $waiting;
            """;
        cmd.Parameters.AddWithValue("$sessionId", sessionId);
        cmd.Parameters.AddWithValue("$skipped", "skipped");
        cmd.Parameters.AddWithValue("$reason", reason);
        cmd.Parameters.AddWithValue("$now", Stamp(now));
        cmd.Parameters.AddWithValue("$waiting", "waiting");
        return cmd.ExecuteNonQuery() > 0;
    }

    /// <summary>
    /// Mark a waiting row queued. A no-op (returns false) when the row is no longer
    /// waiting.
    /// </summary>
    public bool Queue(string sessionId, string sheetPath, long printQueueId, DateTimeOffset now)
    {
        ArgumentException.ThrowIfNullOrEmpty(sessionId);
        ArgumentException.ThrowIfNullOrEmpty(sheetPath);

        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText =
            """
            UPDATE capture_ai_print
               SET status = $queued, sheet_path = $sheetPath, print_queue_id = $printQueueId, updated_at = $now
             WHERE session_id = $sessionId AND status = $waiting;
            """;
        cmd.Parameters.AddWithValue("$sessionId", sessionId);
        cmd.Parameters.AddWithValue("$queued", "queued");
        cmd.Parameters.AddWithValue("$sheetPath", sheetPath);
        cmd.Parameters.AddWithValue("$printQueueId", printQueueId);
        cmd.Parameters.AddWithValue("$now", Stamp(now));
        cmd.Parameters.AddWithValue("$waiting", "waiting");
        return cmd.ExecuteNonQuery() > 0;
    }

    private static CaptureAiPrintRow MapRow(SqliteDataReader reader)
    {
        var sessionId = reader.GetString(0);
        var eventId = reader.GetString(1);
        var keptAt = DateTimeOffset.Parse(reader.GetString(2),
            CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
        var aiKind = reader.GetString(3);
        var sources = Sources(reader.GetString(4));
        var status = reader.GetString(5);
        var reason = reader.IsDBNull(6) ? null : reader.GetString(6);
        var sheetPath = reader.IsDBNull(7) ? null : reader.GetString(7);
        long? printQueueId = reader.IsDBNull(8) ? (long?)null : reader.GetInt64(8);
        // The session's mode; null when no session row joins.
        var sessionMode = reader.IsDBNull(9) ? null : reader.GetString(9);
        return new CaptureAiPrintRow(sessionId, eventId, keptAt,
            aiKind, sources, status, reason, sheetPath, printQueueId)
        {
            SessionMode = sessionMode,
        };
    }

    /// <summary>
    /// Parse the sources column, defensively: a row with a corrupt JSON column reads as
    /// having no sources rather than throwing out of the read and starving every other
    /// row in the batch.
    /// </summary>
    private static IReadOnlyList<string> Sources(string json)
    {
        try
        {
            return JsonSerializer.Deserialize<List<string>>(json)?
                .Where(path => !string.IsNullOrEmpty(path))
                .ToList() ?? new List<string>();
        }
        catch (JsonException)
        {
            return Array.Empty<string>();
        }
    }

    private static string Stamp(DateTimeOffset at) => at.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);
}
