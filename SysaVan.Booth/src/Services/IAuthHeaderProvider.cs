namespace SysaVan.Booth.Services;

/// <summary>Supplies the device's bearer token and install id for authenticated requests.</summary>
public interface IAuthHeaderProvider
{
    /// <summary>
    /// Null when the device has no token to send.
    /// </summary>
    string? GetBearerToken();

    /// <summary>
    /// Null when no install id is available.
    /// </summary>
    string? GetInstallId();
}
