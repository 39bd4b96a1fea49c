namespace SysaVan.Booth.Services.Capture;

/// <summary>The print choices of a capture event, as applied to its session (CaptureEventPrintingService).</summary>
public interface ICaptureEventPrinting
{
    CaptureEventPrintingApplied? GetApplied(string eventId);
    Task<CaptureEventPrinting?> PreviewAsync(string eventId, CancellationToken ct = default);
    Task ApplyAsync(string eventId, CaptureEventPrinting? stepChoices, CancellationToken ct = default);
    Task<bool> ChangeAsync(string eventId, CaptureEventPrinting choices, CancellationToken ct = default);
}
