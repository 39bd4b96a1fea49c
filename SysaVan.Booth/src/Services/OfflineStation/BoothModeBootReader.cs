using System.IO;
using System.Text.Json;

using SysaVan.Booth.Models;

using Serilog;

namespace SysaVan.Booth.Services.OfflineStation;

/// <summary>
/// Reads <see cref="BoothSettings.Mode"/> straight from settings.json at boot,
/// before the settings store is available. Uses File.OpenRead + JsonSerializer
/// only. The default mode (Online) is the fail-safe on any read error: a
/// corrupted settings.json must NOT silently flip the booth into offline mode
/// at next boot.
/// </summary>
internal static class BoothModeBootReader
{
    /// <summary>
    /// Never throws: a missing file, bad JSON or a null document all yield the default mode.
    /// </summary>
    public static BoothMode ReadFromSettingsFile(IAppPaths paths)
    {
        try
        {
            if (!File.Exists(paths.SettingsBlobPath)) return BoothSettings.Defaults.Mode;
            using var stream = File.OpenRead(paths.SettingsBlobPath);
            // Reuses the settings store's read options so enum converters such as
            // BoothModeJsonConverter apply here exactly as at normal load.
            var parsed = JsonSerializer.Deserialize<BoothSettings>(stream, JsonFileSettingsStore._readOptions);
            return parsed?.Mode ?? BoothSettings.Defaults.Mode;
        }
        catch (Exception ex)
        {
            // Uses the static Serilog logger because at boot no injected logger exists yet.
            Log.ForContext(typeof(BoothModeBootReader))
                .Warning(ex, "Failed to read BoothMode from settings.json at {Path}; defaulting to Online", paths.SettingsBlobPath);
            return BoothSettings.Defaults.Mode;
        }
    }
}
