/*
 * Reports no overlay warning: Warning returns null for any overlay and camera.
 */
using SysaVan.Booth.Services.Capture.Studio;

namespace SysaVan.Booth.Services.Capture;

public static class CaptureOverlayCheck
{
    public static string? Warning(StudioDesign? overlay, CameraOrientation? camera) => null;
}
