namespace SysaVan.Booth.Services.FileWatcher;

/// <summary>Watches the running event's folder and queues what lands in it (WatchFolderService).</summary>
public interface IWatchFolderService
{
    bool IsRunning { get; }
    bool IsFolderMissing { get; }
    IReadOnlyList<CantOpenFile> CantOpenFiles { get; }

    Task<WatchFolderStartResult> StartAsync(string eventId, string folder, CancellationToken cancellationToken);
    Task StopAsync(CancellationToken cancellationToken);
}
