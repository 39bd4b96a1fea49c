namespace SysaVan.Booth.Services.Connectivity;

/// <summary>Whether the cloud answers (ConnectivityService), and a probe on demand.</summary>
public interface IConnectivityProvider
{
    bool IsOnline { get; }

    /// <summary>Raised when <see cref="IsOnline"/> flips; may arrive off the UI thread.</summary>
    event EventHandler? Changed;

    /// <summary>Probes the cloud now; true when it answered.</summary>
    Task<bool> ProbeNowAsync(CancellationToken cancellationToken);
}
