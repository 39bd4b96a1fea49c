using System.Globalization;
using SysaVan.Booth.Services.Storage;

namespace SysaVan.Booth.Services.Capture;

/// <summary>
/// capture_output in SQLite. Paths are keyed by <see cref="CaptureOutputPaths.Normalize"/>, which
/// the upload queue's joins on <c>lower(file_path)</c> rely on.
/// </summary>
public sealed class CaptureOutputRepository : ICaptureOutputRepository
{
    private readonly IDeviceDatabase _db;

    public CaptureOutputRepository(IDeviceDatabase db) => _db = db;

    public void Register(string path, string role, string sessionId, string eventId, DateTimeOffset at)
    {
        using var connection = _db.OpenConnection();
        using var command = connection.CreateCommand();
        // A file registered again (a keep retried after a crash) keeps its first row.
        command.CommandText = """
            INSERT OR IGNORE INTO capture_output (path, role, session_id, event_id, created_at)
            VALUES ($path, $role, $sessionId, $eventId, $createdAt);
            """;
        command.Parameters.AddWithValue("$path", CaptureOutputPaths.Normalize(path));
        command.Parameters.AddWithValue("$role", role);
        command.Parameters.AddWithValue("$sessionId", sessionId);
        command.Parameters.AddWithValue("$eventId", eventId);
        command.Parameters.AddWithValue("$createdAt", at.UtcDateTime.ToString("O", CultureInfo.InvariantCulture));
        command.ExecuteNonQuery();
    }

    public CaptureOutputEntry? FindOutput(string path)
    {
        using var connection = _db.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT co.role, co.session_id, co.event_id, cs.ai_style, cs.ai_video, cs.ai_consent
            FROM capture_output co
            LEFT JOIN capture_session cs ON cs.session_id = co.session_id
            WHERE co.path = $path;
            """;
        command.Parameters.AddWithValue("$path", CaptureOutputPaths.Normalize(path));
        using var reader = command.ExecuteReader();
        if (!reader.Read()) return null;
        return new CaptureOutputEntry(reader.GetString(0), reader.GetString(1), reader.GetString(2),
            reader.IsDBNull(3) ? null : reader.GetString(3),
            reader.IsDBNull(4) ? null : reader.GetString(4),
            reader.IsDBNull(5) ? null : reader.GetString(5));
    }
}
