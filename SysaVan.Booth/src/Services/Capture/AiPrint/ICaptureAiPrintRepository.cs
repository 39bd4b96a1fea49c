namespace SysaVan.Booth.Services.Capture.AiPrint;

/// <summary>The auto AI-print list (<c>capture_ai_print</c>).</summary>
public interface ICaptureAiPrintRepository
{
    void Add(string sessionId, string eventId, DateTimeOffset keptAt, string aiKind, IReadOnlyList<string> sources);

    IReadOnlyList<CaptureAiPrintRow> ListWaiting(string eventId);

    CaptureAiPrintRow? TryGet(string sessionId);

    bool Skip(string sessionId, string reason, DateTimeOffset now);

    bool Queue(string sessionId, string sheetPath, long printQueueId, DateTimeOffset now);
}
