using System.Collections.Generic;
using System.Linq;
using SysaVan.Booth.Services.Capture.Studio;

namespace SysaVan.Booth.Services.Capture.Kiosk;

/// <summary>
/// One screen geometry for every surface the guest meets: the presented
/// <c>Display</c> and, inside it, the design <c>Frame</c> — the printable
/// aspect that every box is laid out in.
/// <list type="bullet">
///   <item><description>The whole display is the screen the guest meets.</description></item>
///   <item><description>The frame lies inside the display, on a whole-pixel
///         grid, as large as the display allows.</description></item>
/// </list>
/// Pure geometry: it knows the screen, not the render loop.
/// </summary>
public sealed record ScreenLayout
{
    public double Width { get; }
    public double Height { get; }

    /// <summary>The whole screen the guest meets, origin included.</summary>
    public ScreenRect Display => new(0, 0, Width, Height);

    /// <summary>The design area every box and touch target is laid out in —
    /// the printable frame inside the display.</summary>
    public ScreenRect Frame { get; }

    /// <summary>The minimum touch-target edge, in pixels of this screen: 88
    /// scaled to the shorter design edge.</summary>
    public double MinTouchPx => 88 * System.Math.Min(Frame.Width, Frame.Height) / ReferenceShortSide;

    /// <summary>Reference design edge the minimum touch target is measured
    /// against.</summary>
    public const double ReferenceShortSide = 1080;

    /// <summary>Rounding slack allowed when checking a touch target.</summary>
    public const double RoundingSlack = 1;

    /// <summary>Gap between slots, as a share of the shorter box edge.</summary>
    public const double SlotGap = 0.04;

    /// <summary>
    /// Largest fit of the design aspect on a <paramref name="widthPx"/> by
    /// <paramref name="heightPx"/> screen, on a whole-pixel grid. Never
    /// negative, never larger than the screen; a wider screen gets bars, a
    /// taller one gets strips.
    /// </summary>
    public static ScreenLayout For(double widthPx, double heightPx, string orientation)
    {
        // Negative sizes clamp to zero, so an empty screen yields a zero frame rather than a
        // negative one.
        var width = System.Math.Max(0, widthPx);
        var height = System.Math.Max(0, heightPx);
        var aspect = string.Equals(orientation, "portrait", System.StringComparison.Ordinal)
            ? 9d / 16
            : 16d / 9;
        double frameWidth, frameHeight;
        // A screen at least as wide as the aspect keeps full height and centers the frame with
        // side bars; otherwise it keeps full width. A 1920x1200 landscape screen gets a 1920x1080
        // frame at y 60.
        if (width >= height * aspect)
        {
            frameHeight = height;
            // Snapping can round one pixel past the screen edge, so the result is capped at the
            // screen size.
            frameWidth = System.Math.Min(width, Snap(height * aspect));
        }
        else
        {
            frameWidth = width;
            frameHeight = System.Math.Min(height, Snap(width / aspect));
        }
        // Floor keeps the origin on whole pixels; an odd leftover puts the extra pixel on the
        // right or bottom.
        var origin = new ScreenRect(
            System.Math.Floor((width - frameWidth) / 2),
            System.Math.Floor((height - frameHeight) / 2),
            frameWidth, frameHeight);
        return new ScreenLayout(width, height, origin);
    }

    /// <summary>
    /// The layout of a screen measured in device-independent units, scaled
    /// to whole pixels before <see cref="For"/>.
    /// </summary>
    public static ScreenLayout FromDips(double width, double height, double scaleX, double scaleY, string orientation)
        => For(Snap(width * scaleX), Snap(height * scaleY), orientation);

    private ScreenLayout(double width, double height, ScreenRect frame)
    {
        Width = width;
        Height = height;
        Frame = frame;
    }

    /// <summary>One design-area box in this screen's coordinates.</summary>
    public ScreenRect Box(StudioBox box)
    {
        // Box values are percentages of the frame. Each edge is snapped on its own and the size is
        // taken from those edges, so boxes that share an edge meet with no gap or overlap.
        var left = Snap(Frame.X + box.X * Frame.Width / 100);
        var top = Snap(Frame.Y + box.Y * Frame.Height / 100);
        var right = Snap(Frame.X + (box.X + box.W) * Frame.Width / 100);
        var bottom = Snap(Frame.Y + (box.Y + box.H) * Frame.Height / 100);
        // A zero or negative box size comes out as an empty rect, never a negative size.
        return new ScreenRect(left, top, System.Math.Max(0, right - left), System.Math.Max(0, bottom - top));
    }

    /// <summary>True when the touch target meets the floor on this screen.
    /// One pixel is rounding slack.</summary>
    public bool TouchFits(StudioBox touch)
    {
        var rect = Box(touch);
        // The one-pixel slack lets a target that rounds just under the floor still count. On a
        // 1920x1080 frame the floor is 88, so an 87-pixel edge still passes.
        return rect.Width + RoundingSlack >= MinTouchPx && rect.Height + RoundingSlack >= MinTouchPx;
    }

    /// <summary>Cover-fit box of <paramref name="contentWidth"/> x
    /// <paramref name="contentHeight"/> on this screen: the content is
    /// cropped, never stretched.</summary>
    public ScreenRect Cover(double contentWidth, double contentHeight)
    {
        // Without a usable content size there is no scale, so the whole display is returned.
        if (contentWidth <= 0 || contentHeight <= 0)
        {
            return Display;
        }
        // The larger of the two scales fills the display and lets the overflow run past its edges,
        // which is why the result can have a negative origin.
        return Centered(contentWidth, contentHeight, Display, System.Math.Max(Width / contentWidth, Height / contentHeight));
    }

    /// <summary>Contain-fit box: the whole content inside <paramref name="box"/>.</summary>
    public static ScreenRect Fit(double contentWidth, double contentHeight, ScreenRect box)
    {
        if (contentWidth <= 0 || contentHeight <= 0)
        {
            return box;
        }
        return Centered(contentWidth, contentHeight, box, System.Math.Min(box.Width / contentWidth, box.Height / contentHeight));
    }

    /// <summary>Contain-fit never beyond natural size: a small capture is
    /// centered at native pixels, never enlarged.</summary>
    public static ScreenRect FitDown(double contentWidth, double contentHeight, ScreenRect box)
    {
        if (contentWidth <= 0 || contentHeight <= 0)
        {
            return box;
        }
        // Capping the scale at 1 is what keeps a small capture at native size.
        return Centered(contentWidth, contentHeight, box, System.Math.Min(1, System.Math.Min(box.Width / contentWidth, box.Height / contentHeight)));
    }

    /// <summary>
    /// Up to <paramref name="count"/> content rects of a fixed
    /// <paramref name="aspect"/> in <paramref name="box"/>: the content keeps
    /// its aspect while the layout picks row or column by whichever fits
    /// larger, the group centered.
    /// </summary>
    public static IReadOnlyList<ScreenRect> Slots(ScreenRect box, int count, double aspect)
    {
        if (count <= 0 || aspect <= 0 || box.Width <= 0 || box.Height <= 0)
        {
            return System.Array.Empty<ScreenRect>();
        }
        // One gap value, from the shorter edge, is used on both axes.
        var gap = Snap(SlotGap * System.Math.Min(box.Width, box.Height));
        // Each option keeps the largest slot width that fits: in a row, the width is bounded by
        // the shared width and by the height times the aspect; in a column, by the width and the
        // shared height.
        var asRow = System.Math.Min((box.Width - (count - 1) * gap) / count, box.Height * aspect);
        var asColumn = System.Math.Min(box.Width, (box.Height - (count - 1) * gap) / count * aspect);
        // A tie goes to the row.
        var row = asRow >= asColumn;
        var contentW = System.Math.Max(0, System.Math.Floor(row ? asRow : asColumn));
        // The height comes from the floored width, so slots stay inside the box and keep the
        // aspect to within a pixel.
        var contentH = System.Math.Floor(contentW / aspect);
        var groupW = row ? count * contentW + (count - 1) * gap : contentW;
        var groupH = row ? contentH : count * contentH + (count - 1) * gap;
        var left = box.X + System.Math.Floor((box.Width - groupW) / 2);
        var top = box.Y + System.Math.Floor((box.Height - groupH) / 2);
        var result = new List<ScreenRect>();
        result.AddRange(System.Linq.Enumerable.Range(0, count).Select(i => row
            ? new ScreenRect(left + i * (contentW + gap), top, contentW, contentH)
            : new ScreenRect(left, top + i * (contentH + gap), contentW, contentH)));
        return result;
    }

    /// <summary>
    /// The densest grid of <paramref name="count"/> content rects of a fixed
    /// <paramref name="aspect"/> in <paramref name="box"/>, found by trying
    /// every row count. Row-major; each row is centered.
    /// </summary>
    public static IReadOnlyList<ScreenRect> Grid(ScreenRect box, int count, double aspect)
    {
        if (count <= 0 || aspect <= 0 || box.Width <= 0 || box.Height <= 0)
        {
            return System.Array.Empty<ScreenRect>();
        }
        var gap = Snap(SlotGap * System.Math.Min(box.Width, box.Height));
        var rows = 1;
        var width = 0d;
        for (var r = 1; r <= count; r++)
        {
            // Ceiling division: the columns needed to hold the count in r rows.
            var c = (count + r - 1) / r;
            var candidate = System.Math.Min((box.Width - (c - 1) * gap) / c, (box.Height - (r - 1) * gap) / r * aspect);
            // Strictly greater keeps the fewest rows on a tie. Five photos give three columns in
            // two rows, and the last row holds two.
            if (candidate > width)
            {
                width = candidate;
                rows = r;
            }
        }
        width = System.Math.Max(0, System.Math.Floor(width));
        var height = System.Math.Floor(width / aspect);
        var columns = (count + rows - 1) / rows;
        var top = box.Y + System.Math.Floor((box.Height - (rows * height + (rows - 1) * gap)) / 2);
        var result = new List<ScreenRect>(count);
        for (var row = 0; row < rows; row++)
        {
            // Only the last row can be short, and each row is centered on its own.
            var inRow = System.Math.Min(columns, count - row * columns);
            var left = box.X + System.Math.Floor((box.Width - (inRow * width + (inRow - 1) * gap)) / 2);
            for (var column = 0; column < inRow; column++)
            {
                result.Add(new ScreenRect(left + column * (width + gap), top + row * (height + gap), width, height));
            }
        }
        return result;
    }

    /// <summary>The <paramref name="contentWidth"/> x
    /// <paramref name="contentHeight"/> content scaled by
    /// <paramref name="scale"/> and centered in <paramref name="within"/>.
    /// Shared by <see cref="Cover"/>, <see cref="Fit"/> and
    /// <see cref="FitDown"/>, which differ only in the scale.</summary>
    private static ScreenRect Centered(double contentWidth, double contentHeight, ScreenRect within, double scale)
    {
        var width = contentWidth * scale;
        var height = contentHeight * scale;
        return new ScreenRect(within.X + (within.Width - width) / 2, within.Y + (within.Height - height) / 2, width, height);
    }

    /// <summary>
    /// Snaps to whole device pixels. <see cref="System.MidpointRounding.AwayFromZero"/>,
    /// not banker's rounding.
    /// </summary>
    private static double Snap(double pixels) => System.Math.Round(pixels, System.MidpointRounding.AwayFromZero);
}
