namespace SysaVan.Booth.Services.Capture.Session;

/// <summary>capture_session rows (<see cref="CaptureSessionRepository"/>).</summary>
public interface ICaptureSessionRepository
{
    void Begin(string sessionId, string eventId, string mode,
        string originalsFolder, DateTimeOffset startedAt, string? aiStyle = null);

    void SetAiStyle(string sessionId, string? aiStyle);

    void SetAiVideo(string sessionId, string? aiVideo);

    void SetAiConsent(string sessionId, string? aiConsent);

    void SetMode(string sessionId, string mode);

    void Finish(string sessionId, string status, int shotsTaken, DateTimeOffset finishedAt);

    int CountFinished(string eventId, DateTimeOffset from, DateTimeOffset until);

    IReadOnlyList<ActiveCaptureSession> ListActive(DateTimeOffset startedBefore);

    bool CancelActive(string sessionId, int shotsTaken, DateTimeOffset finishedAt);
}
