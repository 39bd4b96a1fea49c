using SysaVan.Booth.Services.Capture.Studio;

namespace SysaVan.Booth.Services.Capture;

/// <summary>Design-delen (flow, schermen, print, overlay).</summary>
public sealed record CaptureStudioPart(string Id, int DesignVersion);

/// <summary>Studio-preset met de design-delen zoals bij capture-start bepaald.</summary>
public sealed record CaptureStudioSnapshot(
    string PresetId,
    StudioDesignSource Source,
    CaptureStudioPart Flow,
    CaptureStudioPart Screens,
    CaptureStudioPart Print,
    CaptureStudioPart Overlay);
