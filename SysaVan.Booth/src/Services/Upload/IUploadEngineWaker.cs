namespace SysaVan.Booth.Services.Upload;

/// <summary>Wakes the upload engine before its next tick (UploadEngineWakeSignal).</summary>
public interface IUploadEngineWaker
{
    void Wake();
}
