namespace SysaVan.Booth.Services.Capture;

/// <summary>Starts one camera worker and hands back its connection once it has connected.</summary>
internal interface ICameraWorkerLauncher
{
    Task<ICameraWorkerConnection> LaunchAsync(CancellationToken cancellationToken);
}
