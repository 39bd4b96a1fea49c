using System;
using System.Collections.Generic;

namespace SysaVan.Booth.Services.Compositing;

/// <summary>What one boomerang clip needs: the burst's frames in shoot order, the framerate
/// they were shot at, and the look and overlay that were chosen.</summary>
/// <param name="Frames">Source PNGs in shoot order.</param>
/// <param name="Fps">Framerate the burst was shot at.</param>
/// <param name="Look">Colour grade, as chosen at capture.</param>
/// <param name="Overlay">Flattened artwork laid over each frame, or null for none.</param>
/// <param name="GlamStrength">Strength of the glam pass.</param>
/// <param name="Brighten">Whether to brighten the frames.</param>
public sealed record BoomerangRequest(
    IReadOnlyList<string> Frames,
    double Fps,
    CaptureLook Look,
    FlattenedOverlay? Overlay = null,
    int GlamStrength = CaptureLooks.DefaultGlamStrength,
    bool Brighten = false);

/// <summary>What the finished boomerang clip came out to.</summary>
/// <param name="Width">Frame width, pixels.</param>
/// <param name="Height">Frame height, pixels.</param>
/// <param name="Frames">Frames in the clip.</param>
/// <param name="Duration">Playback length.</param>
/// <param name="OverlayProblem">Same shape and meaning as <see cref="GifResult.OverlayProblem"/>.</param>
/// <param name="Failure">Why the clip was not written, or null when it was. Held apart from
/// <see cref="OverlayProblem"/>.</param>
public sealed record BoomerangResult(int Width, int Height, int Frames, TimeSpan Duration, string? OverlayProblem, string? Failure = null)
{
    /// <summary>Whether the clip came out at all — not whether it came out decorated.</summary>
    public bool Made => Failure is null;
}

/// <summary>Settings for one recorded moment's video clip.</summary>
/// <param name="Clip">Encoded clip to read.</param>
/// <param name="Purpose">Which cut the clip belongs to.</param>
/// <param name="Recorded">How long the camera ran while recording.</param>
/// <param name="Look">Colour grade, as chosen at capture.</param>
/// <param name="Overlay">Flattened artwork laid over each frame, or null for none.</param>
/// <param name="Mount">Mount surface the photo was shot on, or null for no mount.</param>
/// <param name="Sound">Whether to carry audio alongside the video.</param>
public sealed record VideoClipRequest(string Clip, VideoClipPurpose Purpose, TimeSpan Recorded, CaptureLook Look, FlattenedOverlay? Overlay = null, string? Mount = null, bool Sound = false);

/// <summary>What one finished video clip came out to.</summary>
/// <param name="Width">Frame width, pixels.</param>
/// <param name="Height">Frame height, pixels.</param>
/// <param name="Duration">Length of the clip.</param>
/// <param name="CameraFps">Source framerate of the clip as shot.</param>
/// <param name="Slowdown">Factor the clip was slowed down by; 1 plays it as recorded.</param>
/// <param name="Sound">Whether an audio stream was carried into the output.</param>
/// <param name="OverlayProblem">Same shape and meaning as <see cref="BoomerangResult.OverlayProblem"/>.</param>
/// <param name="Failure">Why the encode failed, or null when it did not.</param>
public sealed record VideoClipResult(int Width, int Height, TimeSpan Duration, double CameraFps, int Slowdown, bool Sound, string? OverlayProblem, string? Failure = null)
{
    /// <summary>Whether the clip came out. An overlay that missed is reported through
    /// <see cref="OverlayProblem"/> and does not count against this.</summary>
    public bool Made => Failure is null;
}
