namespace SysaVan.Booth.Services.Connectivity;

/// <summary>The cloud's health probe.</summary>
public interface IHealthApiClient
{
    /// <summary>True when the cloud answered the probe with a success status.</summary>
    Task<bool> PingAsync(CancellationToken cancellationToken);
}
