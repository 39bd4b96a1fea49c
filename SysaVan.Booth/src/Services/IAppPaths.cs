namespace SysaVan.Booth.Services;

/// <summary>Locations of the app's data, log and cache files.</summary>
public interface IAppPaths
{
    string DataDirectory { get; }

    /// <summary>
    /// File holding the cached auth session.
    /// </summary>
    string AuthBlobPath { get; }

    /// <summary>
    /// File holding the device's stored metadata.
    /// </summary>
    string DeviceMetadataPath { get; }

    /// <summary>
    /// File holding the persisted app settings.
    /// </summary>
    string SettingsBlobPath { get; }

    string LogsDirectory { get; }

    /// <summary>Local-thumbnail cache.</summary>
    string ThumbnailsCacheDirectory { get; }

    /// <summary>Cache of downloaded media variants.</summary>
    string MediaVariantsCacheDirectory { get; }

    /// <summary>Working directory for guest-edited artefacts.</summary>
    string GuestEditsDirectory { get; }

    /// <summary>Store for the offline Wi-Fi password.</summary>
    string OfflineWifiPasswordPath { get; }
}
