namespace SysaVan.Booth.Services.Storage;

/// <summary>Typed <c>share_queue.status</c>; see <see cref="ShareQueueStatusWire"/>.</summary>
public enum ShareQueueStatus
{
    Queued,
    WaitingUpload,
    Sending,
    Sent,
    Failed,
    WaitingAi,
}

/// <summary>Typed <c>share_queue.type</c>; see <see cref="ShareQueueTypeWire"/>.</summary>
public enum ShareQueueType
{
    Sms,
    Email,
}
