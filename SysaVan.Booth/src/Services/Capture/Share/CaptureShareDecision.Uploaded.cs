using SysaVan.Booth.Services.Storage;

namespace SysaVan.Booth.Services.Capture.Share;

public abstract partial record CaptureShareDecision
{
    /// <summary>
    /// Uploaded means the queue confirmed it: succeeded, with its cloud id and the moment of
    /// confirmation (the AI wait is measured from it).
    /// </summary>
    private static bool IsUploaded(CaptureShareUpload upload) =>
        upload is { Status: UploadQueueStatus.Succeeded, CloudMediaId: not null, ConfirmedAt: not null };
}
