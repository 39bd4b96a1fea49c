using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;

namespace SysaVan.Booth.Services;

/// <summary>
/// Reads / creates the persistent install ID stored in the device metadata file.
/// On first call, generates a fresh lowercase-hyphenated GUID and persists it; subsequent
/// calls return the cached value.
/// </summary>
public sealed class InstallIdProvider : IInstallIdProvider, IDisposable
{
    private readonly IAppPaths _paths;
    private readonly ILogger<InstallIdProvider> _log;
    private readonly SemaphoreSlim _gate = new(initialCount: 1, maxCount: 1);
    private static readonly JsonSerializerOptions _jsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
    };
    private string? _cached;

    /// <summary>Construct.</summary>
    public InstallIdProvider(IAppPaths paths, ILogger<InstallIdProvider> log)
    {
        _paths = paths;
        _log = log;
    }

    /// <inheritdoc />
    public async Task<string> GetOrCreateAsync(CancellationToken cancellationToken = default)
    {
        // Fast path without the gate. Once an ID is cached it never changes, so later callers skip
        // the lock and the disk entirely.
        if (_cached is not null) return _cached;

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Checked again inside the gate, because a caller that waited here may find the ID
            // already set by the one ahead of it, and must not write a second, different ID.
            if (_cached is not null) return _cached;

            // Try to read existing device.json first.
            if (File.Exists(_paths.DeviceMetadataPath))
            {
                try
                {
                    string json = await File
                        .ReadAllTextAsync(_paths.DeviceMetadataPath, cancellationToken)
                        .ConfigureAwait(false);
                    DeviceMetadata? parsed = JsonSerializer.Deserialize<DeviceMetadata>(json, _jsonOptions);
                    // A value that is not a valid GUID is treated like a missing one, so a
                    // hand-edited or truncated file ends with a fresh ID rather than an unusable
                    // one.
                    if (
                        parsed is not null
                        && !string.IsNullOrWhiteSpace(parsed.InstallId)
                        && Guid.TryParse(parsed.InstallId, out _)
                    )
                    {
                        _cached = parsed.InstallId;
                        return _cached;
                    }

                    _log.LogWarning("device.json present but install ID is missing or malformed; regenerating");
                }
                catch (JsonException ex)
                {
                    _log.LogWarning(ex, "device.json is corrupted; regenerating install ID");
                }
            }

            // Generate and persist a fresh ID.
            // "D" is the 36-character hyphenated form with no braces, which is also what the check
            // above accepts.
            string fresh = Guid.NewGuid().ToString("D");
            var meta = new DeviceMetadata { InstallId = fresh };
            string jsonOut = JsonSerializer.Serialize(meta, _jsonOptions);
            await AtomicFile
                .WriteAllTextAsync(_paths.DeviceMetadataPath, jsonOut, cancellationToken)
                .ConfigureAwait(false);
            // The ID is cached only after the write succeeds. If the write throws, the next call
            // tries again rather than returning an ID that was never stored.
            _cached = fresh;

            _log.LogInformation("Generated new install ID");
            return fresh;
        }
        finally
        {
            // Released on every path, including early returns and exceptions, so a failed read
            // cannot leave later callers waiting forever.
            _gate.Release();
        }
    }

    /// <summary>Stored on disk in <c>device.json</c>.</summary>
    private sealed class DeviceMetadata
    {
        [JsonPropertyName("installId")]
        public string InstallId { get; set; } = string.Empty;
    }

    /// <summary>Dispose the in-process serialization gate.</summary>
    public void Dispose() => _gate.Dispose();
}
