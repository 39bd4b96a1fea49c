namespace SysaVan.Booth.ViewModels;

/// <summary>A share row as the queue list shows it; sent rows leave the list.</summary>
public enum ShareRowDisplayStatus
{
    Queued,
    WaitingUpload,
    WaitingAi,
    Sending,
    Failed,
}
