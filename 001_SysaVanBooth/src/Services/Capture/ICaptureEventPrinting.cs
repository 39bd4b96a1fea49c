namespace SysaVan.Booth.Services.Capture;

/// <summary>An event's print choices (<see cref="CaptureEventPrintingService"/>).</summary>
public interface ICaptureEventPrinting
{
    CaptureEventPrintingApplied? GetApplied(string eventId);

    Task<CaptureEventPrinting?> PreviewAsync(string eventId, CancellationToken ct = default);

    Task ApplyAsync(string eventId, CaptureEventPrinting? stepChoices, CancellationToken ct = default);

    Task<bool> ChangeAsync(string eventId, CaptureEventPrinting choices, CancellationToken ct = default);
}
