namespace SysaVan.Booth.Services.OfflineStation;

/// <summary>The booth's mode, kept in settings (BoothModeStore).</summary>
public interface IBoothModeStore
{
    BoothMode Current { get; }
    event EventHandler<BoothMode>? ModeChanged;
    Task<BoothModeChangeResult> SetAsync(BoothMode mode, CancellationToken cancellationToken);
}
