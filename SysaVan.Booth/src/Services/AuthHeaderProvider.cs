
namespace SysaVan.Booth.Services;

/// <summary>
/// Bridge between SysaVan.Booth's encrypted token store / persistent installId
/// and SysaVan.CameraWorker's <see cref="IAuthHeaderProvider"/> abstraction.
/// </summary>
public sealed class AuthHeaderProvider : IAuthHeaderProvider
{
    private readonly ITokenStore _tokenStore;
    private readonly Func<string?> _installIdAccessor;

    public AuthHeaderProvider(ITokenStore tokenStore, Func<string?> installIdAccessor)
    {
        _tokenStore = tokenStore;
        _installIdAccessor = installIdAccessor;
    }

    /// <summary>
    /// Returns null when no token is loaded, which callers take as signed out.
    /// </summary>
    public string? GetBearerToken() => _tokenStore.Current?.Token;

    /// <summary>
    /// The accessor is called on every request, so a later change to the install id is picked up.
    /// </summary>
    public string? GetInstallId() => _installIdAccessor();
}
