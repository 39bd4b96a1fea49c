namespace SysaVan.Booth.Services.Storage;

/// <summary>The offline station's Wi-Fi password; see <see cref="OfflineWifiPasswordStore"/>.</summary>
public interface IOfflineWifiPasswordStore
{
    /// <summary>True when a password file is saved.</summary>
    bool IsSet { get; }
    Task<string?> LoadAsync(CancellationToken ct = default);
    Task SaveAsync(string password, CancellationToken ct = default);
    Task ClearAsync(CancellationToken ct = default);
}
