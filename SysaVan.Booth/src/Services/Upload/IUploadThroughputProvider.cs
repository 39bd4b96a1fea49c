namespace SysaVan.Booth.Services.Upload;

/// <summary>Upload speed as measured by the engine and the speed test (UploadThroughputTracker).</summary>
public interface IUploadThroughputProvider
{
    void RecordBytes(long bytes);
    (double Mbps, TimeSpan Age)? GetLastKnownMbps();
    double? TryConsumePendingTestResult();
    void RecordTestResult(double mbps);
    void ClearTestResult();
    double GetCurrentMbps();
}
