using SysaVan.Booth.Services.Storage;

namespace SysaVan.Booth.Services.Upload;

/// <summary>The running event's say over which queues drain (EventSessionService).</summary>
public interface IUploadEngineGate
{
    bool IsDrainingAllowed(out string? reason, out string? eventId);
    DrainTargets GetDrainTargets(CarryoverKind kind);
    void OnCarryoverDrained(CarryoverKind kind, string eventId);
}
