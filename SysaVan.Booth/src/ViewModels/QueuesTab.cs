namespace SysaVan.Booth.ViewModels;

/// <summary>The dashboard's Queues window tabs.</summary>
public enum QueuesTab
{
    Uploads,
    Sharing,
    Ai,
}
