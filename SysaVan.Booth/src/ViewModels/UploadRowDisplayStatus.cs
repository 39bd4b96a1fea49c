namespace SysaVan.Booth.ViewModels;

/// <summary>An upload row as the queue list shows it; CantOpen is a failed row whose file can't be read.</summary>
public enum UploadRowDisplayStatus
{
    Queued,
    Uploading,
    Failed,
    CantOpen,
}
