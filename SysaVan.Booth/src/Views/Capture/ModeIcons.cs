using System;
using System.Windows;
using System.Windows.Media;
using SysaVan.Booth.ViewModels.Capture;
using SysaVan.Booth.Views.Capture;

namespace SysaVan.Booth.Views.Capture;

/// <summary>
/// The capture modes' icons as vector paths on a 1×1 grid: photos, GIF, boomerang, video and
/// slow motion, stroked, with the GIF's sprocket holes filled.
/// </summary>
internal static class ModeIcons
{
    /// <summary>
    /// Draws the mode's icon inside the rect: centred in its largest square, at 70% of that square,
    /// with a 0.055 stroke.
    /// </summary>
    public static void Draw(DrawingContext drawing, string mode, Rect place, Brush brush)
    {
        // An unknown mode has no outline and draws nothing.
        Geometry? outline = mode switch
        {
            "photos" => _photos,
            "gif" => _gif,
            "boomerang" => _boomerang,
            "video" => _video,
            "slowmo" => _slowmo,
            _ => null,
        };
        Geometry? holes = mode == "gif" ? _gifHoles : null;
        // Side is 70% of the shorter side; a 200×100 place gives a 70-unit square centred at x 65,
        // y 15.
        double side = Math.Min(place.Width, place.Height) * 0.7;
        if (outline == null || side <= 0)
        {
            return;
        }
        // Translate is pushed before scale, so the 0..1 path coordinates are scaled first and then
        // moved into place.
        drawing.PushTransform(new TranslateTransform(
            place.X + (place.Width - side) / 2, place.Y + (place.Height - side) / 2));
        drawing.PushTransform(new ScaleTransform(side, side));
        // The pen width is in the 1×1 grid's units, so the stroke scales with the icon: 0.055 of a
        // 70-unit side is about 3.9.
        var pen = new Pen(brush, 0.055)
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
            LineJoin = PenLineJoin.Round,
        };
        drawing.DrawGeometry(null, pen, outline);
        if (holes != null)
        {
            drawing.DrawGeometry(brush, null, holes);
        }
        // Two pops match the two pushed transforms.
        drawing.Pop();
        drawing.Pop();
    }

    private static Geometry Frozen(string path)
    {
        Geometry geometry = Geometry.Parse(path);
        // Frozen geometries can be shared across every tile and thread without copying.
        geometry.Freeze();
        return geometry;
    }

    // A camera body with its top bump and a round lens.
    private static readonly Geometry _photos = Frozen(
        "M 0.16,0.32 L 0.34,0.32 L 0.41,0.2 L 0.59,0.2 L 0.66,0.32 L 0.84,0.32"
        + " Q 0.9,0.32 0.9,0.38 L 0.9,0.76 Q 0.9,0.82 0.84,0.82 L 0.16,0.82 Q 0.1,0.82 0.1,0.76 L 0.1,0.38 Q 0.1,0.32 0.16,0.32 Z"
        + " M 0.67,0.57 A 0.17,0.17 0 1 1 0.33,0.57 A 0.17,0.17 0 1 1 0.67,0.57 Z");

    // A filmstrip: the frame, its two sprocket bands and three cells.
    private static readonly Geometry _gif = Frozen(
        "M 0.1,0.2 L 0.9,0.2 L 0.9,0.8 L 0.1,0.8 Z M 0.1,0.33 L 0.9,0.33 M 0.1,0.67 L 0.9,0.67"
        + " M 0.37,0.33 L 0.37,0.67 M 0.63,0.33 L 0.63,0.67");
    /// <summary>
    /// Filled, not stroked, so the holes draw solid at any size.
    /// </summary>
    private static readonly Geometry _gifHoles = Frozen(
        "M 0.17,0.245 h 0.06 v 0.04 h -0.06 Z M 0.33,0.245 h 0.06 v 0.04 h -0.06 Z M 0.49,0.245 h 0.06 v 0.04 h -0.06 Z"
        + " M 0.65,0.245 h 0.06 v 0.04 h -0.06 Z M 0.79,0.245 h 0.06 v 0.04 h -0.06 Z"
        + " M 0.17,0.715 h 0.06 v 0.04 h -0.06 Z M 0.33,0.715 h 0.06 v 0.04 h -0.06 Z M 0.49,0.715 h 0.06 v 0.04 h -0.06 Z"
        + " M 0.65,0.715 h 0.06 v 0.04 h -0.06 Z M 0.79,0.715 h 0.06 v 0.04 h -0.06 Z");

    private static readonly Geometry _boomerang = Frozen(
        "M 0.5,0.5 C 0.6,0.34 0.9,0.28 0.9,0.5 C 0.9,0.72 0.6,0.66 0.5,0.5 C 0.4,0.34 0.1,0.28 0.1,0.5 C 0.1,0.72 0.4,0.66 0.5,0.5 Z");

    private static readonly Geometry _video = Frozen(
        "M 0.16,0.3 L 0.58,0.3 Q 0.64,0.3 0.64,0.36 L 0.64,0.64 Q 0.64,0.7 0.58,0.7 L 0.16,0.7 Q 0.1,0.7 0.1,0.64 L 0.1,0.36 Q 0.1,0.3 0.16,0.3 Z"
        + " M 0.64,0.45 L 0.9,0.31 L 0.9,0.69 L 0.64,0.55");

    private static readonly Geometry _slowmo = Frozen(
        "M 0.5,0.12 A 0.38,0.38 0 0 1 0.5,0.88 M 0.37,0.857 A 0.38,0.38 0 0 1 0.209,0.744 M 0.133,0.598 A 0.38,0.38 0 0 1 0.133,0.402 M 0.209,0.256 A 0.38,0.38 0 0 1 0.37,0.143"
        + " M 0.43,0.36 L 0.65,0.5 L 0.43,0.64 Z");
}
