using System.Collections.Generic;

namespace SysaVan.Booth.Services.Compositing;

/// <summary>A single-shot print: the captured shot under the given look,
/// with optional overlay art and a glam strength.</summary>
public sealed record SingleRequest(
    string Shot,
    CaptureLook Look,
    FlattenedOverlay? Overlay = null,
    int GlamStrength = CaptureLooks.DefaultGlamStrength);

/// <summary>Single-shot print result: the pixel size plus an overlay
/// problem, if any.</summary>
public sealed record SingleResult(int Width, int Height, string? OverlayProblem);

/// <summary>Animated GIF: the shots shown in turn under the given look,
/// each frame held for FrameMs milliseconds, with optional overlay art.</summary>
public sealed record GifRequest(
    IReadOnlyList<string> Shots,
    CaptureLook Look,
    FlattenedOverlay? Overlay = null,
    int FrameMs = Compositor.DefaultGifFrameMs,
    int GlamStrength = CaptureLooks.DefaultGlamStrength);
