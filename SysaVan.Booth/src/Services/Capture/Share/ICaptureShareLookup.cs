namespace SysaVan.Booth.Services.Capture.Share;

/// <summary>The upload ledger and AI versions a capture share (and the AI print) decides on.</summary>
public interface ICaptureShareLookup
{
    IReadOnlyList<CaptureShareUpload> UploadsForKeys(string eventId, IReadOnlyCollection<string> localMediaKeys);

    IReadOnlySet<string> ParentsWithAiVersion(string eventId, IReadOnlyCollection<string> parentCloudIds);
}
