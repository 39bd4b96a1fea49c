namespace SysaVan.Booth.Services.Capture;

/// <summary>How the guest left a flow step; logged in camelCase in session.json.</summary>
public enum CaptureStepExit
{
    Next,
    Keep,
    Retake,
    Timeout,
    Cancel,
}
