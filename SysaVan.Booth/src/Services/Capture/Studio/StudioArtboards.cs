using System;
using System.Collections.Generic;
using System.Linq;

namespace SysaVan.Booth.Services.Capture.Studio;

/// <summary>
/// The artboards a template declares. Art is authored at each artboard's native
/// pixel size.
/// </summary>
public static class StudioArtboards
{
    /// <summary>
    /// Names are matched with ordinal, case-sensitive comparison everywhere, so "Print_2x6" is not
    /// a strip and Find returns null for it.
    /// </summary>
    public const string ScreenLandscape = "screen_landscape";
    public const string ScreenPortrait = "screen_portrait";
    public const string Print2x6 = "print_2x6";
    public const string Print2x6Landscape = "print_2x6_landscape";
    public const string Print4x6Landscape = "print_4x6_landscape";
    public const string Print4x6Portrait = "print_4x6_portrait";
    public const string Overlay = "overlay";
    public const string OverlayPortrait = "overlay_portrait";

    /// <summary>
    /// Names must stay unique, because Find returns the first match. Order here sets the order of
    /// Names and PrintOrOverlay. Orientation comes from the size: 600x1800 is portrait because its
    /// height is greater than its width.
    /// </summary>
    public static readonly IReadOnlyList<StudioArtboard> All =
    [
        new(ScreenLandscape, 1920, 1080, StudioArtboardUse.Screen),
        new(ScreenPortrait, 1080, 1920, StudioArtboardUse.Screen),

        // A 2x6 strip is 6 wide x 2 tall in landscape, 2 wide x 6 tall in portrait.
        new(Print2x6, 600, 1800, StudioArtboardUse.Print),
        new(Print2x6Landscape, 1800, 600, StudioArtboardUse.Print),

        // 4x6 prints, landscape (6 x 4 in) and portrait.
        new(Print4x6Landscape, 1800, 1200, StudioArtboardUse.Print),
        new(Print4x6Portrait, 1200, 1800, StudioArtboardUse.Print),

        // Printed overlays, 1.5:1 in landscape and portrait.
        new(Overlay, 1800, 1200, StudioArtboardUse.Overlay),
        new(OverlayPortrait, 1200, 1800, StudioArtboardUse.Overlay)
    ];

    /// <summary>
    /// Static initializers run in text order, so this must stay below All. Above it, All would
    /// still be null when this line runs. The result is a snapshot taken once at type load.
    /// </summary>
    public static readonly IReadOnlyList<string> Names = All.Select(artboard => artboard.Name).ToArray();

    /// <summary>
    /// Print and overlay artboards, leaving out the plain overlay_portrait.
    /// </summary>
    public static readonly IReadOnlyList<string> PrintOrOverlay = All
        .Where(artboard => artboard.Use != StudioArtboardUse.Screen && artboard.Name != OverlayPortrait)
        .Select(artboard => artboard.Name)
        .ToArray();

    /// <returns>The artboard, or <c>null</c> when the name is not declared.</returns>
    public static StudioArtboard? Find(string name)
        => All.FirstOrDefault(artboard => string.Equals(artboard.Name, name, StringComparison.Ordinal));

    /// <summary>
    /// True for the 2x6 poses strips, in either orientation.
    /// </summary>
    public static bool IsStrip(string artboard)
        => string.Equals(artboard, Print2x6, StringComparison.Ordinal)
            || string.Equals(artboard, Print2x6Landscape, StringComparison.Ordinal);

    /// <summary>
    /// The screen artboard for an edit posture: portrait for "portrait", landscape otherwise.
    /// </summary>
    public static string ForOrientation(string orientation)
        => string.Equals(orientation, "portrait", StringComparison.Ordinal)
            ? ScreenPortrait
            : ScreenLandscape;
}
