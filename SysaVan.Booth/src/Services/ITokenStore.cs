using SysaVan.Booth.Models;

namespace SysaVan.Booth.Services;

/// <summary>The device token the booth was paired with; see <see cref="DpapiTokenStore"/>.</summary>
public interface ITokenStore
{
    /// <summary>The token last loaded or saved; null before a load and after a clear.</summary>
    DeviceTokenInfo? Current { get; }

    Task<DeviceTokenInfo?> LoadAsync(CancellationToken cancellationToken = default);

    Task SaveAsync(DeviceTokenInfo token, CancellationToken cancellationToken = default);

    Task ClearAsync(CancellationToken cancellationToken = default);
}
