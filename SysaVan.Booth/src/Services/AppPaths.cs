using System.IO;

namespace SysaVan.Booth.Services;

/// <summary>
/// Computes and creates the per-user data + log directories on startup.
/// Token storage path is <c>%LOCALAPPDATA%\SysaVan\auth.bin</c>.
/// </summary>
public sealed class AppPaths : IAppPaths
{
    /// <param name="rootOverride">
    /// When set, every per-user path is rooted under it instead of
    /// <c>%LOCALAPPDATA%\SysaVan</c>.
    /// </param>
    public AppPaths(string? rootOverride = null)
    {
        // Without an override the root is LocalApplicationData\SysaVan; with one, every path
        // below sits under the override directory.
        DataDirectory = rootOverride
            ?? Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
                "SysaVan");
        // Only the data and Logs directories are created here; the cache and edits paths are left
        // for their users to create.
        Directory.CreateDirectory(DataDirectory);

        LogsDirectory = Path.Combine(DataDirectory, "Logs");
        Directory.CreateDirectory(LogsDirectory);

        AuthBlobPath = Path.Combine(DataDirectory, "auth.bin");
        DeviceMetadataPath = Path.Combine(DataDirectory, "device.json");
        SettingsBlobPath = Path.Combine(DataDirectory, "settings.json");
        OfflineWifiPasswordPath = Path.Combine(DataDirectory, "offline-wifi.bin");
        ThumbnailsCacheDirectory = Path.Combine(DataDirectory, "thumbnails");
        MediaVariantsCacheDirectory = Path.Combine(DataDirectory, "variants");
        GuestEditsDirectory = Path.Combine(DataDirectory, "edits");
    }

    public string DataDirectory { get; }
    public string AuthBlobPath { get; }
    public string DeviceMetadataPath { get; }
    public string SettingsBlobPath { get; }
    public string LogsDirectory { get; }
    public string ThumbnailsCacheDirectory { get; }
    public string MediaVariantsCacheDirectory { get; }
    public string GuestEditsDirectory { get; }

    /// <summary>
    /// <c>%LOCALAPPDATA%\SysaVan\offline-wifi.bin</c> — venue WiFi password
    /// sidecar. Lives next to <c>settings.json</c> but is a separate file so
    /// the plain-JSON settings blob never carries the secret.
    /// </summary>
    public string OfflineWifiPasswordPath { get; }
}
