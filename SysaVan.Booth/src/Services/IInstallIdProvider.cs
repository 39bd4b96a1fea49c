namespace SysaVan.Booth.Services;

/// <summary>This installation's id, made once and kept; see <see cref="InstallIdProvider"/>.</summary>
public interface IInstallIdProvider
{
    Task<string> GetOrCreateAsync(CancellationToken cancellationToken = default);
}
