using SysaVan.Booth.Services.Storage;

namespace SysaVan.Booth.Services.Upload;

/// <summary>
/// Singleton implementation of <see cref="IUploadQueuePublisher"/>. Stateless beyond the repos it
/// reads — every publish is a fresh DB-backed count. The debounce / fan-out logic lives in
/// <see cref="UploadQueueObserver"/>; this class's job is "ask the repos for the current depth, hand
/// it to the observer"
/// </summary>
public sealed class UploadQueuePublisher : IUploadQueuePublisher
{
    private readonly IUploadQueueRepository _uploadQueue;
    private readonly IShareQueueRepository _shareQueue;
    private readonly UploadQueueObserver _observer;

    /// <summary>
    /// Constructor injection of the two repositories the snapshot is built from, and the observer
    /// the snapshot is handed to
    /// </summary>
    public UploadQueuePublisher(
        IUploadQueueRepository uploadQueue,
        IShareQueueRepository shareQueue,
        UploadQueueObserver observer)
    {
        _uploadQueue = uploadQueue;
        _shareQueue = shareQueue;
        _observer = observer;
    }

    /// <inheritdoc />
    public void Publish(string eventId)
    {
        // Four counts per publish, active and failed for each queue. Bursts of publishes are
        // coalesced by the observer's debounce, so only the latest snapshot reaches the view
        int uploadActive = _uploadQueue.CountActive(eventId);
        int shareActive = _shareQueue.CountActive(eventId);
        int uploadFailed = _uploadQueue.CountFailed(eventId);
        int shareFailed = _shareQueue.CountFailed(eventId);

        // The arguments are positional ints: event id, active uploads, active shares, failed
        // uploads, failed shares. Swapping any two still compiles.
        var snapshot = new QueueDepthSnapshot(eventId, uploadActive, shareActive, uploadFailed, shareFailed);
        // PublishEmpty below sends QueueDepthSnapshot.Empty, which is also the observer's starting
        // last-published value. So an empty publish before anything else fires nothing.
        _observer.Publish(snapshot);
    }

    /// <inheritdoc />
    public void PublishEmpty() => _observer.Publish(QueueDepthSnapshot.Empty);
}
