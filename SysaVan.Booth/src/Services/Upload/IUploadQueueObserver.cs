namespace SysaVan.Booth.Services.Upload;

/// <summary>The latest queue depths, debounced (UploadQueueObserver).</summary>
public interface IUploadQueueObserver
{
    QueueDepthSnapshot Current { get; }
    event EventHandler<QueueDepthSnapshot>? Changed;
    void Publish(QueueDepthSnapshot snapshot);
}
