using SysaVan.CameraWorker.Ipc;

namespace SysaVan.Booth.Services.Capture;

/// <summary>One running worker: its pipe, and its process for lifetime.</summary>
internal interface ICameraWorkerConnection : IAsyncDisposable
{
    /// <summary>Completes when the worker process has exited.</summary>
    Task Exited { get; }

    Task SendAsync(IpcCommand command, CancellationToken cancellationToken);

    /// <summary>The next event, or null at the end of the stream.</summary>
    ValueTask<IpcEvent?> ReadAsync(CancellationToken cancellationToken);

    void ClosePipe();

    void Kill();
}
