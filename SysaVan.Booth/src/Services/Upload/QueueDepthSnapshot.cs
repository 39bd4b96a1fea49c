namespace SysaVan.Booth.Services.Upload;

/// <summary>Upload and share queue depths of one event.</summary>
public sealed record QueueDepthSnapshot(string EventId, int UploadActive, int ShareActive, int UploadFailed, int ShareFailed)
{
    public static readonly QueueDepthSnapshot Empty = new(string.Empty, 0, 0, 0, 0);
}
