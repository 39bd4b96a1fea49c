/*
 * Stores and updates one row per capture session in the capture_session table, keyed by session
 * id. A session is opened by Begin with status active and zero shots, its mode and AI fields may
 * be changed while it runs, and it is closed either by Finish or, for a session left open, by
 * CancelActive. ListActive and CancelActive together let a caller find sessions still marked
 * active and close each one only if it has not been closed meanwhile. Every timestamp goes through
 * Stamp, so the string comparisons in CountFinished and ListActive follow time order. Each call
 * opens and disposes its own connection.
 */
using System.Globalization;
using SysaVan.Booth.Services.Storage;

namespace SysaVan.Booth.Services.Capture.Session;

/// <summary>SQLite-backed <see cref="ICaptureSessionRepository"/> —
/// the <c>capture_session</c> table. Timestamps are ISO-8601 UTC strings,
/// formatted invariant, so rows read back the same wherever a filter runs.</summary>
public sealed class CaptureSessionRepository : ICaptureSessionRepository
{
    /// <summary>
    /// Only a source of connections; no connection or transaction is held between calls, so each
    /// method's statement is independent of the others.
    /// </summary>
    private readonly IDeviceDatabase _db;

    /// <summary>Creates the repository over the device database.</summary>
    /// <param name="db">The device database.</param>
    public CaptureSessionRepository(IDeviceDatabase db) => _db = db;

    /// <inheritdoc/>
    public void Begin(string sessionId, string eventId, string mode,
        string originalsFolder, DateTimeOffset startedAt, string? aiStyle = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(sessionId);
        ArgumentException.ThrowIfNullOrEmpty(eventId);
        ArgumentException.ThrowIfNullOrEmpty(mode);
        ArgumentException.ThrowIfNullOrEmpty(originalsFolder);

        using var connection = _db.OpenConnection();
        using var command = connection.CreateCommand();
        // ON CONFLICT DO NOTHING makes a repeated Begin with an existing session id a no-op: the
        // first row's mode, folder, start time and status are kept, and no error is raised.
        command.CommandText = """
            INSERT INTO capture_session (session_id, event_id, mode, status, shots_taken, originals_folder, started_at, ai_style)
            VALUES ($sessionId, $eventId, $mode, $status, 0, $originalsFolder, $startedAt, $aiStyle)
            ON CONFLICT(session_id) DO NOTHING;
            """;
        command.Parameters.AddWithValue("$sessionId", sessionId);
        command.Parameters.AddWithValue("$eventId", eventId);
        command.Parameters.AddWithValue("$mode", mode);
        command.Parameters.AddWithValue("$status", "active");
        command.Parameters.AddWithValue("$originalsFolder", originalsFolder);
        // Stamp converts to UTC before formatting, so an instant given at +02:00 is stored the
        // same as that instant given in UTC, and all stored stamps share one fixed-width layout.
        command.Parameters.AddWithValue("$startedAt", Stamp(startedAt));
        // A null style is bound as DBNull.Value so the column holds SQL NULL rather than an empty
        // string.
        command.Parameters.AddWithValue("$aiStyle", aiStyle == null ? DBNull.Value : aiStyle);
        command.ExecuteNonQuery();
    }

    /// <inheritdoc/>
    public void SetAiStyle(string sessionId, string? aiStyle)
    {
        ArgumentException.ThrowIfNullOrEmpty(sessionId);

        // Like the other setters, this UPDATE matches by id only and ignores the affected-row
        // count, so an unknown session id changes nothing and reports nothing.
        using var connection = _db.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "UPDATE capture_session SET ai_style = $aiStyle WHERE session_id = $sessionId;";
        command.Parameters.AddWithValue("$sessionId", sessionId);
        command.Parameters.AddWithValue("$aiStyle", aiStyle == null ? DBNull.Value : aiStyle);
        command.ExecuteNonQuery();
    }

    /// <inheritdoc/>
    public void SetAiVideo(string sessionId, string? aiVideo)
    {
        ArgumentException.ThrowIfNullOrEmpty(sessionId);

        using var connection = _db.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "UPDATE capture_session SET ai_video = $aiVideo WHERE session_id = $sessionId;";
        command.Parameters.AddWithValue("$sessionId", sessionId);
        command.Parameters.AddWithValue("$aiVideo", aiVideo == null ? DBNull.Value : aiVideo);
        command.ExecuteNonQuery();
    }

    /// <inheritdoc/>
    public void SetAiConsent(string sessionId, string? aiConsent)
    {
        ArgumentException.ThrowIfNullOrEmpty(sessionId);

        using var connection = _db.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "UPDATE capture_session SET ai_consent = $aiConsent WHERE session_id = $sessionId;";
        command.Parameters.AddWithValue("$sessionId", sessionId);
        command.Parameters.AddWithValue("$aiConsent", aiConsent == null ? DBNull.Value : aiConsent);
        command.ExecuteNonQuery();
    }

    /// <inheritdoc/>
    public void SetMode(string sessionId, string mode)
    {
        ArgumentException.ThrowIfNullOrEmpty(sessionId);
        ArgumentException.ThrowIfNullOrEmpty(mode);

        using var connection = _db.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "UPDATE capture_session SET mode = $mode WHERE session_id = $sessionId;";
        command.Parameters.AddWithValue("$sessionId", sessionId);
        command.Parameters.AddWithValue("$mode", mode);
        command.ExecuteNonQuery();
    }

    /// <inheritdoc/>
    public void Finish(string sessionId, string status, int shotsTaken, DateTimeOffset finishedAt)
    {
        ArgumentException.ThrowIfNullOrEmpty(sessionId);
        // Only the two end states are accepted here; "active" or any other text is rejected before
        // the database is touched.
        if (status is not ("finished" or "cancelled"))
            throw new ArgumentException(
                $"A session ends finished or cancelled, not '{status}'",
                nameof(status));
        ArgumentOutOfRangeException.ThrowIfNegative(shotsTaken);

        using var connection = _db.OpenConnection();
        using var command = connection.CreateCommand();
        // Unlike CancelActive, this UPDATE does not check the current status, so it also
        // overwrites a session that was already finished or cancelled.
        command.CommandText = """
            UPDATE capture_session
               SET status = $status, shots_taken = $shotsTaken, finished_at = $finishedAt
             WHERE session_id = $sessionId;
            """;
        command.Parameters.AddWithValue("$sessionId", sessionId);
        command.Parameters.AddWithValue("$status", status);
        command.Parameters.AddWithValue("$shotsTaken", shotsTaken);
        command.Parameters.AddWithValue("$finishedAt", Stamp(finishedAt));
        command.ExecuteNonQuery();
    }

    /// <inheritdoc/>
    public int CountFinished(string eventId, DateTimeOffset from, DateTimeOffset until)
    {
        ArgumentException.ThrowIfNullOrEmpty(eventId);

        using var connection = _db.OpenConnection();
        using var command = connection.CreateCommand();
        // The window is half-open: a session that started exactly at until is left out and one
        // that started exactly at from is counted, so adjacent windows never count a session
        // twice. The comparison is done on the stored strings and matches time order because of
        // the shared stamp format.
        command.CommandText = """
            SELECT COUNT(*) FROM capture_session
             WHERE event_id = $eventId AND started_at >= $from AND started_at < $until AND status = $status;
            """;
        command.Parameters.AddWithValue("$eventId", eventId);
        command.Parameters.AddWithValue("$from", Stamp(from));
        command.Parameters.AddWithValue("$until", Stamp(until));
        command.Parameters.AddWithValue("$status", "finished");
        // SQLite returns COUNT(*) as a 64-bit integer, so it is converted rather than cast.
        return Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    /// <inheritdoc/>
    public IReadOnlyList<ActiveCaptureSession> ListActive(DateTimeOffset startedBefore)
    {
        using var connection = _db.OpenConnection();
        using var command = connection.CreateCommand();
        // Only sessions that started strictly before the cutoff are returned, oldest first, and
        // only the three fields recovery needs are read.
        command.CommandText = """
            SELECT session_id, event_id, originals_folder FROM capture_session
             WHERE status = $status AND started_at < $startedBefore
             ORDER BY started_at;
            """;
        command.Parameters.AddWithValue("$status", "active");
        command.Parameters.AddWithValue("$startedBefore", Stamp(startedBefore));

        // The list is filled completely before the reader and connection are disposed, so callers
        // get a detached snapshot of the rows.
        using var reader = command.ExecuteReader();
        var active = new List<ActiveCaptureSession>();
        while (reader.Read())
            active.Add(new ActiveCaptureSession(
                reader.GetString(0), reader.GetString(1), reader.GetString(2)));
        return active;
    }

    /// <inheritdoc/>
    public bool CancelActive(string sessionId, int shotsTaken, DateTimeOffset finishedAt)
    {
        ArgumentException.ThrowIfNullOrEmpty(sessionId);
        ArgumentOutOfRangeException.ThrowIfNegative(shotsTaken);

        using var connection = _db.OpenConnection();
        using var command = connection.CreateCommand();
        // The status = active condition makes this a check-and-set. If Finish or another cancel
        // closed the session first, no row matches and its recorded end is left unchanged. For
        // example, two callers cancelling the same active session get true once and false once.
        command.CommandText = """
            UPDATE capture_session
               SET status = $cancelled, shots_taken = $shotsTaken, finished_at = $finishedAt
             WHERE session_id = $sessionId AND status = $active;
            """;
        command.Parameters.AddWithValue("$sessionId", sessionId);
        command.Parameters.AddWithValue("$cancelled", "cancelled");
        command.Parameters.AddWithValue("$active", "active");
        command.Parameters.AddWithValue("$shotsTaken", shotsTaken);
        command.Parameters.AddWithValue("$finishedAt", Stamp(finishedAt));
        return command.ExecuteNonQuery() > 0;                  // 0 → it was no longer active
    }

    /// <summary>The sortable, invariant format a timestamp is stored in.</summary>
    private static string Stamp(DateTimeOffset at) =>
        at.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);
}
