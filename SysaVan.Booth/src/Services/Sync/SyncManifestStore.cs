using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using SysaVan.Booth.Models;

namespace SysaVan.Booth.Services.Sync;

/// <summary>
/// The event folders the sync service commits: <c>&lt;data&gt;/sync/events/&lt;id&gt;/manifest.json</c>
/// plus the assets it names.
/// </summary>
public sealed class SyncManifestStore : ISyncManifestStore
{
    public const string ManifestFileName = "manifest.json";

    private readonly IAppPaths _paths;
    private readonly ILogger<SyncManifestStore> _log;
    private readonly ConcurrentDictionary<string, bool> _readFailed = new(StringComparer.Ordinal);

    public SyncManifestStore(IAppPaths paths, ILogger<SyncManifestStore> log)
    {
        _paths = paths;
        _log = log;
    }

    public string GetEventDirectory(string eventId) =>
        Path.Combine(_paths.DataDirectory, "sync", "events", eventId);

    public async Task<SyncManifest?> ReadAsync(string eventId, CancellationToken cancellationToken)
    {
        var path = Path.Combine(GetEventDirectory(eventId), ManifestFileName);
        try
        {
            SyncManifest? manifest = null;
            if (File.Exists(path))
            {
                await using var stream = File.OpenRead(path);
                manifest = await JsonSerializer.DeserializeAsync<SyncManifest>(stream, SyncJsonOptions.Default, cancellationToken)
                    .ConfigureAwait(false);
            }
            _readFailed[eventId] = false;
            return manifest;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            _log.LogWarning(ex, "Saved sync of event {EventId} is unreadable", eventId);
            _readFailed[eventId] = true;
            return null;
        }
    }

    public bool ReadFailed(string eventId) => _readFailed.TryGetValue(eventId, out var failed) && failed;

    public DateTimeOffset? LastSyncedAt(string eventId)
    {
        try
        {
            var path = Path.Combine(GetEventDirectory(eventId), ManifestFileName);
            if (!File.Exists(path)) return null;
            return JsonSerializer.Deserialize<SyncManifest>(File.ReadAllBytes(path), SyncJsonOptions.Default)?.SyncedAt;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
