namespace SysaVan.Booth.Services.Capture;

/// <summary>The capture_output register: which watch-folder files a capture wrote.</summary>
public interface ICaptureOutputRepository
{
    void Register(string path, string role, string sessionId, string eventId, DateTimeOffset at);

    /// <summary>The output at <paramref name="path"/>, with its session's AI choices; null when no capture wrote it.</summary>
    CaptureOutputEntry? FindOutput(string path);
}
