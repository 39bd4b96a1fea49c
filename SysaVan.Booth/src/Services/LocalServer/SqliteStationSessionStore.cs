using System.Globalization;
using Microsoft.Data.Sqlite;
using SysaVan.Booth.Services.Storage;

namespace SysaVan.Booth.Services.LocalServer;

/// <summary>
/// SQLite-backed <see cref="IStationSessionStore"/> (SPEC §5). Pairing tokens live in the
/// <c>station_session</c> table, which is authoritative. An in-memory dictionary is hydrated
/// once at construction so <see cref="Validate"/> stays a constant-time lookup with no disk hop.
/// </summary>
/// <remarks>
/// <para>
/// <strong>Concurrency (SPEC §5.3):</strong> every method holds a single lock for its full
/// duration — SQLite write then cache mutate — so a reader can never observe a half-applied
/// issue/revoke. There is deliberately no reload method: the cache is the only reader, and it is
/// kept authoritative by every write.
/// </para>
/// <para>
/// This store is <em>not</em> the session lifecycle authority (SPEC §5.4):
/// <see cref="IEventSessionService"/> owns whether a session is current. This store only owns
/// which tokens are currently honorable.
/// </para>
/// </remarks>
public sealed class SqliteStationSessionStore : IStationSessionStore
{
    private readonly SysaVan.Booth.Services.Storage.IDeviceDatabase _db;
    private readonly TimeProvider _time;
    /// <summary>
    /// Ordinal keys: tokens match byte for byte, so tokens differing only in case are distinct
    /// entries.
    /// </summary>
    private readonly Dictionary<string, SessionRecord> _cache = new(StringComparer.Ordinal);
    private readonly object _gate = new();

    public SqliteStationSessionStore(SysaVan.Booth.Services.Storage.IDeviceDatabase db, TimeProvider time)
    {
        _db = db;
        _time = time;
        // The cache is filled before the instance is returned, so the first Validate already sees
        // every stored token.
        Hydrate();
    }

    public StationSessionValidation Validate(string? token, string? expectedEventId, string? expectedRunSessionId)
    {
        // An empty or missing token or expectation is treated as Unknown before any lookup, never
        // as a match.
        if (string.IsNullOrEmpty(token)
            || string.IsNullOrEmpty(expectedEventId)
            || string.IsNullOrEmpty(expectedRunSessionId))
        {
            return StationSessionValidation.Unknown;
        }

        lock (_gate)
        {
            if (!_cache.TryGetValue(token, out var record))
            {
                return StationSessionValidation.Unknown;
            }
            // Tokens with NULL event_id/run_session_id are not bound to any run and are not honored.
            if (record.EventId is null || record.RunSessionId is null)
            {
                return StationSessionValidation.Unknown;
            }
            // A known token bound to another event or run yields WrongSession rather than Unknown,
            // so the caller can tell an ended run from a bad token.
            return string.Equals(record.EventId, expectedEventId, StringComparison.Ordinal)
                && string.Equals(record.RunSessionId, expectedRunSessionId, StringComparison.Ordinal)
                ? StationSessionValidation.Valid
                : StationSessionValidation.WrongSession;
        }
    }

    public void Issue(string? token, string eventId, string runSessionId)
    {
        // An empty token is ignored silently, while empty event or run ids throw, because a token
        // with no run binding would never validate.
        if (string.IsNullOrEmpty(token))
        {
            return;
        }
        ArgumentException.ThrowIfNullOrEmpty(eventId);
        ArgumentException.ThrowIfNullOrEmpty(runSessionId);

        // The timestamp is taken outside the lock; it is only written, never compared, so a small
        // skew between callers does not matter.
        var nowIso = ToIso(_time.GetUtcNow());
        lock (_gate)
        {
            using var conn = _db.OpenConnection();
            using var cmd = conn.CreateCommand();
            // Upsert keeps device_label on re-issue while moving the token to the new run and
            // resetting both timestamps.
            cmd.CommandText = """
                INSERT INTO station_session
                    (token, issued_at, last_seen_at, device_label, event_id, run_session_id)
                VALUES
                    ($token, $nowIso, $nowIso, '', $eventId, $runSessionId)
                ON CONFLICT(token) DO UPDATE SET
                    issued_at      = excluded.issued_at,
                    last_seen_at   = excluded.last_seen_at,
                    event_id       = excluded.event_id,
                    run_session_id = excluded.run_session_id;
                """;
            cmd.Parameters.AddWithValue("$token", token);
            cmd.Parameters.AddWithValue("$nowIso", nowIso);
            cmd.Parameters.AddWithValue("$eventId", eventId);
            cmd.Parameters.AddWithValue("$runSessionId", runSessionId);
            cmd.ExecuteNonQuery();

            // The cache is updated only after the write succeeds; if ExecuteNonQuery throws, the
            // cache keeps its previous state.
            _cache[token] = new SessionRecord(eventId, runSessionId);
        }
    }

    public void RevokeForRun(string? runSessionId)
    {
        // An empty run id is a no-op, so it can never delete tokens whose run_session_id is NULL
        // or empty.
        if (string.IsNullOrEmpty(runSessionId))
        {
            return;
        }
        lock (_gate)
        {
            using var conn = _db.OpenConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "DELETE FROM station_session WHERE run_session_id = $runSessionId;";
            cmd.Parameters.AddWithValue("$runSessionId", runSessionId);
            cmd.ExecuteNonQuery();

            // Snapshot the keys first: Dictionary forbids removal during enumeration.
            var stale = new List<string>();
            // Tokens with a NULL run are never equal to a non-empty run id, so they survive here
            // and are removed only by RevokeAll.
            foreach (var (token, record) in _cache)
            {
                if (string.Equals(record.RunSessionId, runSessionId, StringComparison.Ordinal))
                {
                    stale.Add(token);
                }
            }
            for (var i = 0; i < stale.Count; i++)
            {
                _cache.Remove(stale[i]);
            }
        }
    }

    public void RevokeAll()
    {
        lock (_gate)
        {
            using var conn = _db.OpenConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "DELETE FROM station_session;";
            cmd.ExecuteNonQuery();

            _cache.Clear();
        }
    }

    private void Hydrate()
    {
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT token, event_id, run_session_id FROM station_session;";
        using var reader = cmd.ExecuteReader();
        // The reader is opened before the lock; the lock guards only the cache writes.
        lock (_gate)
        {
            while (reader.Read())
            {
                // Duplicate tokens cannot overwrite each other badly since the last row read wins,
                // and token is the upsert conflict key.
                var token = reader.GetString(0);
                var eventId = reader.IsDBNull(1) ? null : reader.GetString(1);
                var runSessionId = reader.IsDBNull(2) ? null : reader.GetString(2);
                _cache[token] = new SessionRecord(eventId, runSessionId);
            }
        }
    }

    /// <summary>
    /// Round-trip "o" format in UTC gives sortable, culture-independent text, for example
    /// 2024-01-02T03:04:05.0000000+00:00.
    /// </summary>
    private static string ToIso(DateTimeOffset value) =>
        value.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);

    private readonly record struct SessionRecord(string? EventId, string? RunSessionId);
}
