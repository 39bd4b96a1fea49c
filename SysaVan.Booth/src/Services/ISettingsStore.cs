using SysaVan.Booth.Models;

namespace SysaVan.Booth.Services;

/// <summary>The booth's settings (settings.json); see <see cref="JsonFileSettingsStore"/>.</summary>
public interface ISettingsStore
{
    /// <summary>The saved settings, or the defaults when there are none.</summary>
    Task<BoothSettings> LoadAsync(CancellationToken cancellationToken = default);

    Task SaveAsync(BoothSettings settings, CancellationToken cancellationToken = default);
}
