namespace SysaVan.Booth.Services.Storage;

/// <summary>Typed <c>print_queue.status</c>; see <see cref="PrintQueueStatusWire"/>.</summary>
public enum PrintQueueStatus
{
    Queued,
    Printing,
    Done,
    Failed,
}
