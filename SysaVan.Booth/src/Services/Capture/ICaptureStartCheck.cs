using SysaVan.Booth.Models;

namespace SysaVan.Booth.Services.Capture;

/// <summary>The design check before an event starts (<see cref="CaptureStartCheck"/>).</summary>
public interface ICaptureStartCheck
{
    Task<CaptureStartLine> CheckAsync(string eventId, EventType listedAs, CancellationToken ct = default);
}
