using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using SysaVan.Booth.Models;
using SysaVan.Booth.Services.Network.Models;

namespace SysaVan.Booth.Services;

/// <summary>
/// Atomic, JSON-backed implementation of <see cref="ISettingsStore"/>.
/// All access is serialized through a SemaphoreSlim to avoid concurrent writers.
/// </summary>
public sealed class JsonFileSettingsStore : ISettingsStore, IDisposable
{
    private static readonly JsonSerializerOptions _writeOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
    };

    internal static readonly JsonSerializerOptions _readOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };

    private readonly IAppPaths _paths;
    private readonly ILogger<JsonFileSettingsStore> _log;
    private readonly SemaphoreSlim _gate = new(initialCount: 1, maxCount: 1);

    /// <summary>Construct.</summary>
    public JsonFileSettingsStore(IAppPaths paths, ILogger<JsonFileSettingsStore> log)
    {
        _paths = paths;
        _log = log;
    }

    /// <inheritdoc />
    public async Task<BoothSettings> LoadAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Missing file is first-run / never-paired: silently return defaults.
            if (!File.Exists(_paths.SettingsBlobPath))
            {
                _log.LogInformation("settings.json missing; returning defaults");
                // The shared Defaults instance is returned whenever the file cannot be used:
                // missing, unreadable, blank, null or unparseable.
                return BoothSettings.Defaults;
            }

            string json;
            try
            {
                json = await File.ReadAllTextAsync(_paths.SettingsBlobPath, cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (IOException ex)
            {
                // Only IOException is caught here. Other read failures, such as access denied,
                // propagate to the caller.
                _log.LogWarning(ex, "Failed to read settings.json; returning defaults");
                return BoothSettings.Defaults;
            }

            if (string.IsNullOrWhiteSpace(json)) return BoothSettings.Defaults;

            try
            {
                BoothSettings? parsed = JsonSerializer.Deserialize<BoothSettings>(json, _readOptions);
                if (parsed is null)
                {
                    _log.LogWarning("settings.json deserialized to null; returning defaults");
                    return BoothSettings.Defaults;
                }

                // v1 -> v2: pull the legacy defaultWifiSsid out of the raw JSON (the model no
                // longer has that property, so the deserializer would silently drop it) and
                // re-map it into offline.defaultWifi.ssid.
                if (parsed.SchemaVersion == 1)
                {
                    // The raw JSON is passed along because the v1 SSID exists only there, not on
                    // the parsed model.
                    BoothSettings migrated = MigrateFromV1(json, parsed);

                    // Write back at v2 so we only do the migration once; a persist failure is
                    // logged but does not break the load.
                    try
                    {
                        string outJson = JsonSerializer.Serialize(migrated, _writeOptions);
                        await AtomicFile
                            .WriteAllTextAsync(_paths.SettingsBlobPath, outJson, cancellationToken)
                            .ConfigureAwait(false);
                        _log.LogInformation(
                            "Migrated settings.json from schema v{Old} to v{New}",
                            parsed.SchemaVersion,
                            migrated.SchemaVersion
                        );
                    }
                    catch (Exception ex)
                    {
                        // A failed write still returns the migrated settings. The file stays at
                        // v1, so the next load migrates it again unless a save happens first.
                        _log.LogWarning(
                            ex,
                            "Settings migration ran in-memory but failed to persist; will retry on next save"
                        );
                    }

                    return migrated;
                }

                _log.LogInformation("Loaded settings.json (schema version {Version})", parsed.SchemaVersion);
                // Versions other than 1, including unknown newer ones, are returned as they were
                // parsed.
                return parsed;
            }
            catch (JsonException ex)
            {
                // Don't touch the broken file - diagnostics may need it. Returning defaults
                // lets the UI continue; the next SaveAsync will overwrite cleanly.
                _log.LogError(ex, "settings.json failed to parse; returning defaults (file left in place for diagnostics)");
                // The file is not deleted or rewritten here. It stays unchanged until the next
                // SaveAsync replaces it.
                return BoothSettings.Defaults;
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <inheritdoc />
    public async Task SaveAsync(BoothSettings settings, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(settings);

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The gate also serializes saves against loads, so a migration write-back cannot
            // interleave with a save.
            string json = JsonSerializer.Serialize(settings, _writeOptions);
            await AtomicFile
                .WriteAllTextAsync(_paths.SettingsBlobPath, json, cancellationToken)
                .ConfigureAwait(false);
            _log.LogInformation("Saved settings.json");
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Lifts the legacy v1 <c>offline.defaultWifiSsid</c> field (still present in the raw JSON
    /// even though <see cref="OfflineSettings"/> no longer declares it) into the v2
    /// <c>offline.defaultWifi.ssid</c>. The password is not migrated.
    /// Everything else is preserved by C# record-with copies.
    /// </summary>
    private static BoothSettings MigrateFromV1(string rawJson, BoothSettings parsed)
    {
        string legacySsid = TryExtractLegacyWifiSsid(rawJson);

        var newDefault = new OfflineWifiDefaults
        {
            Ssid = legacySsid,
            Security = WifiSecurity.Wpa2,
            SavePassword = false,
        };

        // The with-copies change only DefaultWifi and SchemaVersion, and every other setting
        // carries over as parsed.
        OfflineSettings newOffline = parsed.Offline with { DefaultWifi = newDefault };

        return parsed with
        {
            SchemaVersion = 2,
            Offline = newOffline,
        };
    }

    /// <summary>
    /// Pulls the legacy <c>offline.defaultWifiSsid</c> string out of the raw JSON, or returns
    /// an empty string when the field is missing or not a string. Defensive against parse
    /// errors - if we cannot read it the user just re-enters their SSID.
    /// </summary>
    private static string TryExtractLegacyWifiSsid(string rawJson)
    {
        try
        {
            using JsonDocument doc = JsonDocument.Parse(rawJson);
            // Each shape check returns an empty SSID instead of throwing. A missing or non-string
            // field therefore leaves an empty SSID after the migration.
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return string.Empty;
            if (!doc.RootElement.TryGetProperty("offline", out JsonElement offline)) return string.Empty;
            if (offline.ValueKind != JsonValueKind.Object) return string.Empty;
            if (!offline.TryGetProperty("defaultWifiSsid", out JsonElement ssidEl)) return string.Empty;
            if (ssidEl.ValueKind != JsonValueKind.String) return string.Empty;
            return ssidEl.GetString() ?? string.Empty;
        }
        catch (JsonException)
        {
            return string.Empty;
        }
    }

    /// <summary>Dispose the internal serialization gate.</summary>
    public void Dispose() => _gate.Dispose();
}
