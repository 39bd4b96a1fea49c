namespace SysaVan.Booth.Services.Capture.Kiosk;

/// <summary>What the relaunch task decided, in the order <see cref="RelaunchCheck.Decide"/> checks.</summary>
public enum RelaunchDecision
{
    AlreadyRunning,
    SetupRunning,
    CleanExit,
    NoActiveSession,
    ShareEvent,
    Relaunch,
}
