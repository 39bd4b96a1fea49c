namespace SysaVan.Booth.Services.Upload;

/// <summary>Counts the queues and hands the depths to the observer (UploadQueuePublisher).</summary>
public interface IUploadQueuePublisher
{
    void Publish(string eventId);
    void PublishEmpty();
}
