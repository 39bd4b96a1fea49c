namespace SysaVan.Booth.Services.OfflineStation;

/// <summary>
/// How the booth runs: against the cloud, or as an offline station. Stored through
/// <see cref="BoothModeJsonConverter"/>.
/// </summary>
public enum BoothMode
{
    Online,
    OfflineStation,
}
