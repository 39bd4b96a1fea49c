using System;
using System.Collections.Generic;
using System.Text.Json;

namespace SysaVan.Booth.Services.Capture.Studio;

/// <summary>Studio format constants and helpers.</summary>
public static class StudioFormats
{
    /// <summary>
    /// Only the numbers in Versions count; VersionOf returns one of them, so adding a version means
    /// adding it there.
    /// </summary>
    public const int Version1 = 1;
    public const int GuestChoicesVersion = 2;

    /// <summary>Versions the engine supports.</summary>
    public static readonly IReadOnlyList<int> Versions = new[] { Version1, GuestChoicesVersion };

    /// <summary>
    /// Nothing in these files enforces this id limit.
    /// </summary>
    public const int IdMax = 64;

    /// <summary>
    /// Padding around an area's box when accepting a tap, as a fraction of its size.
    /// </summary>
    public const double TouchPadding = 0.08;
    /// <summary>
    /// Nothing in these files applies this pixel minimum; TouchArea uses only the fractional
    /// padding.
    /// </summary>
    public const double MinTouchPx = 88;

    /// <summary>The smallest share QR size.</summary>
    public const double MinQrShare = 0.22;

    /// <summary>The shape tolerance.</summary>
    public const double ShapeTolerance = 0.02;

    /// <summary>
    /// Most photos in a sequence.
    /// </summary>
    public const int MaxShots = 10;

    /// <summary>A GIF needs at least two frames to loop.</summary>
    public const int GifMinPhotos = 2;

    /// <summary>
    /// The preview's render cap.
    /// </summary>
    public const int PreviewMaxPhotos = 10;

    /// <summary>
    /// The document's normalized format version, or null when none the engine recognizes.
    /// </summary>
    public static int? VersionOf(JsonElement definition)
    {
        // The check goes through StudioJson.IsNumber for each supported value, so a missing or
        // non-numeric version falls through to null.
        var version = StudioJson.Get(definition, "version");
        foreach (var supported in Versions)
        {
            if (StudioJson.IsNumber(version, supported))
            {
                return supported;
            }
        }

        return null;
    }

    /// <summary>
    /// The effective tap rectangle for a box — an explicit touch box when given, otherwise
    /// the box padded and clamped to the canvas.
    /// </summary>
    public static StudioBox TouchArea(StudioBox box, StudioBox? touch = null)
    {
        // An explicit touch box is returned as given, with no padding or clamping.
        if (touch is { } explicitTouch)
        {
            return explicitTouch;
        }

        // Padding scales with the box. For a 20 by 10 box at (5, 5), the pads are 1.6 and 0.8,
        // giving a tap area from (3.4, 4.2) sized 23.2 by 11.6.
        var horizontalPad = box.W * TouchPadding;
        var verticalPad = box.H * TouchPadding;
        // Clamping to 0 and 100 keeps the area inside a 0 to 100 canvas. For a box at X = 0 the
        // left pad is cut off, so the width grows by one pad only.
        var left = Math.Max(0, box.X - horizontalPad);
        var top = Math.Max(0, box.Y - verticalPad);
        var right = Math.Min(100, box.X + box.W + horizontalPad);
        var bottom = Math.Min(100, box.Y + box.H + verticalPad);

        return new StudioBox(left, top, right - left, bottom - top);
    }
}
