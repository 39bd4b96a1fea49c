namespace SysaVan.Booth.Services.Capture;

/// <summary>The capture block the heartbeat carries (<see cref="CaptureStatus"/>).</summary>
public interface ICaptureStatus
{
    CaptureHeartbeatStatus? ForHeartbeat(string? runningEventId);
}
