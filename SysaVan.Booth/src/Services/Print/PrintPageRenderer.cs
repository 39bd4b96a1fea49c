using System.Drawing;
using System.Drawing.Printing;

namespace SysaVan.Booth.Services.Print;

/// <summary>
/// Pure geometry for one printed page: whether the source is rotated, and where each
/// copy lands in the device's printable area for the configured <c>FitMode</c>.
/// No drawing surface is involved, so every fit-mode / orientation combination can be
/// checked against plain rectangles.
/// </summary>
public static class PrintPageRenderer
{
    /// <summary>
    /// Minimum bleed, in hundredths of an inch, for a two-up strip gang printed on
    /// 4x6 paper.
    /// </summary>
    internal const int StripBleedHundredths = 4;

    /// <summary>4x6 paper's short side in hundredths of an inch.</summary>
    private const float PaperShortSide = 400f;
    /// <summary>4x6 paper's long side in hundredths of an inch.</summary>
    private const float PaperLongSide = 600f;

    /// <summary>
    /// Sub-pixel slack subtracted before the mirror margin is rounded up to whole
    /// pixels, so rounding noise doesn't add an extra pixel.
    /// </summary>
    private const float MirrorMarginSlackPixels = 0.001f;

    /// <summary>
    /// Aspect-ratio tolerance within which an item counts as shaped like its gang cell.
    /// </summary>
    private const float StripFillTolerance = 1.02f;

    /// <summary>
    /// The geometry decision, separate from the draw so it is testable without a
    /// drawing surface. <paramref name="printableArea"/> is in the 1/100-inch units the
    /// spooled <see cref="PrintDocument"/> reports.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException">
    /// The image dimensions or the printable area are not positive.
    /// </exception>
    public static PrintPagePlan Plan(int imageWidth, int imageHeight, PrinterConfig config, SizeF printableArea)
    {
        if (imageWidth <= 0 || imageHeight <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(imageWidth),
                $"Image dimensions must be positive (got {imageWidth}x{imageHeight})");
        }
        if (printableArea.Width <= 0 || printableArea.Height <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(printableArea),
                $"Printable area must be positive (got {printableArea})");
        }
        // Only a strip image on a strip printer goes two-up; any other combination, including a
        // strip sent to a standard printer, takes the single-image path with the configured bleed
        // added on every side.
        if (!config.IsStripConfig || PrintClassifier.Classify(imageWidth, imageHeight) != PrintClass.Strip)
        {
            return ApplyBleedThenOffset(PlanSingle(imageWidth, imageHeight, config, printableArea),
                config.BleedPx, config);
        }

        // A strip on a strip printer prints two-up. On 4x6 paper the bleed is built
        // into the plan and only the offset is applied afterwards.
        var stripPaper = FindStripPaper(config, printableArea);
        if (stripPaper is null)
        {
            // No 4x6 page: split the whole printable area, then bleed and offset.
            return ApplyBleedThenOffset(PlanTwoUpStrip(imageWidth, imageHeight, config, printableArea, stripPaper,
                config.BleedPx), config.BleedPx, config);
        }

        // On 4x6 paper the bleed is never below 4 hundredths, so a configured bleed of 0 still
        // gives the gang 0.04" of outer bleed; a larger configured bleed is kept.
        var bleed = Math.Max(config.BleedPx, StripBleedHundredths);
        // The bleed is already built into the clip and mirror margin here, so only the offset is
        // applied; adding the bleed again would grow the copies twice.
        return ApplyOffset(PlanTwoUpStrip(imageWidth, imageHeight, config, printableArea, stripPaper, bleed), config);
    }

    /// <summary>
    /// The whole-page plan: one image laid into the printable area with the
    /// configured fit mode, rotated when its orientation differs from the page's.
    /// </summary>
    private static PrintPagePlan PlanSingle(int imageWidth, int imageHeight, PrinterConfig config, SizeF printableArea)
    {
        // A landscape source on a portrait page, or a portrait source on a landscape
        // page, is rotated; otherwise it is left as it is and FitMode decides the rest.
        var rotate = ShouldRotate(imageWidth, imageHeight, printableArea.Width, printableArea.Height);
        var itemWidth = rotate ? imageHeight : imageWidth;
        var itemHeight = rotate ? imageWidth : imageHeight;

        var destRect = LayoutInCell(itemWidth, itemHeight, new RectangleF(0, 0, printableArea.Width, printableArea.Height), config.FitMode);
        return new PrintPagePlan(Rotate: rotate, DestRect: destRect);
    }

    /// <summary>
    /// The 4x6 paper rectangle centred in the reported page, when the printer is
    /// configured for 4x6 and the page is within 0.2" of 4x6 on both axes in either
    /// orientation; otherwise null.
    /// </summary>
    private static RectangleF? FindStripPaper(PrinterConfig config, SizeF page)
    {
        if (config.PaperSize != "4x6")
        {
            return null;
        }

        // A square page counts as portrait, matching the portrait test used when the page is
        // split.
        var isPortrait = page.Height >= page.Width;
        var paperWidth = isPortrait ? PaperShortSide : PaperLongSide;
        var paperHeight = isPortrait ? PaperLongSide : PaperShortSide;
        // The tolerance is 20 hundredths, so a reported page of 410x590 still matches 4x6, while
        // one of 425x600 does not and the whole printable area is used.
        if (Math.Abs(page.Width - paperWidth) > 20f || Math.Abs(page.Height - paperHeight) > 20f)
        {
            return null;
        }

        // The paper is centred in the reported page, so a page slightly larger than 4x6 leaves an
        // equal margin on each side.
        return new RectangleF((page.Width - paperWidth) / 2f, (page.Height - paperHeight) / 2f,
            paperWidth, paperHeight);
    }

    /// <summary>
    /// The strip print: the page (or the 4x6 paper on it) is split into two cells
    /// along its long side and the strip is laid into each. On 4x6 paper the copies
    /// are grown by a whole-pixel mirror margin and clipped to their cell plus the
    /// bleed on the outer edges, so the centre cut has none.
    /// </summary>
    private static PrintPagePlan PlanTwoUpStrip(int imageWidth, int imageHeight, PrinterConfig config,
        SizeF printableArea, RectangleF? paper, int bleed)
    {
        var isPortrait = printableArea.Height >= printableArea.Width;
        var gangIsLandscape = imageWidth > imageHeight;
        // The halves sit across the short side of the page, so a strip is turned when its
        // orientation matches the page's; a landscape strip on a portrait page is rotated to stand
        // upright in a narrow half.
        var swapHalves = isPortrait ? gangIsLandscape : !gangIsLandscape;

        var itemWidth = swapHalves ? imageHeight : imageWidth;
        var itemHeight = swapHalves ? imageWidth : imageHeight;
        RectangleF page = paper ?? new RectangleF(0, 0, printableArea.Width, printableArea.Height);
        RectangleF cellA, cellB;
        if (isPortrait)
        {
            var halfWidth = page.Width / 2f;
            cellA = new RectangleF(page.X, page.Y, halfWidth, page.Height);
            cellB = new RectangleF(page.X + halfWidth, page.Y, halfWidth, page.Height);
        }
        else
        {
            var halfHeight = page.Height / 2f;
            cellA = new RectangleF(page.X, page.Y, page.Width, halfHeight);
            cellB = new RectangleF(page.X, page.Y + halfHeight, page.Width, halfHeight);
        }

        // Both cells are the same size, so the shape test and the fit or fill choice made on cell
        // A hold for cell B as well.
        var cellShaped = NearlyCellShaped(itemWidth, itemHeight, cellA);

        string mode;
        if (paper is null)
        {
            // Without 4x6 paper a cell-shaped strip fills its cell instead of fitting.
            mode = config.FitMode == "fit" && cellShaped ? "fill" : config.FitMode;
        }
        else if (!cellShaped)
        {
            mode = config.FitMode;
        }
        else
        {
            // Near-match: fit when the white it leaves stays within the bleed, else fill.
            mode = BleedCoversFitWhite(itemWidth, itemHeight, cellA, bleed) ? "fit" : "fill";
        }

        var destA = LayoutInCell(itemWidth, itemHeight, cellA, mode);
        var destB = LayoutInCell(itemWidth, itemHeight, cellB, mode);

        if (paper is null)
        {
            return new PrintPagePlan(Rotate: swapHalves, DestRect: destA, SecondDestRect: destB);
        }

        // The bleed in source pixels, rounded up to whole pixels, and its size on the page.
        var marginMove = new Size(
            MirrorMarginPixels(bleed, itemWidth / destA.Width),
            MirrorMarginPixels(bleed, itemHeight / destA.Height));
        // Converting the rounded pixel count back to page units gives the exact amount each copy
        // is grown by, which can be slightly more than the bleed.
        var deltaX = marginMove.Width * destA.Width / itemWidth;
        var deltaY = marginMove.Height * destA.Height / itemHeight;

        RectangleF cutA, cutB;
        if (isPortrait)
        {
            // The cut side of cell A gets no bleed, so the grown copies never overlap across the
            // centre cut; the outer sides get the full bleed.
            cutA = RectangleF.FromLTRB(cellA.Left - bleed, cellA.Top - bleed, cellA.Right, cellA.Bottom + bleed);
            cutB = RectangleF.FromLTRB(cellB.Left, cellB.Top - bleed, cellB.Right + bleed, cellB.Bottom + bleed);
        }
        else
        {
            cutA = RectangleF.FromLTRB(cellA.Left - bleed, cellA.Top - bleed, cellA.Right + bleed, cellA.Bottom);
            cutB = RectangleF.FromLTRB(cellB.Left - bleed, cellB.Top, cellB.Right + bleed, cellB.Bottom + bleed);
        }

        return new PrintPagePlan(
            Rotate: swapHalves,
            DestRect: RectangleF.Inflate(destA, deltaX, deltaY),
            SecondDestRect: RectangleF.Inflate(destB, deltaX, deltaY),
            MarginMove: marginMove,
            Clip: cutA,
            SecondClip: cutB);
    }

    private static int MirrorMarginPixels(int bleed, float pixelsPerUnit) =>
        (int)Math.Ceiling(bleed * pixelsPerUnit - MirrorMarginSlackPixels);

    private static bool NearlyCellShaped(float width, float height, RectangleF cell)
    {
        // The ratio compares item aspect to cell aspect, so 1 means the same shape; strictly
        // inside 1/1.02 to 1.02 counts as near, the bounds themselves do not.
        var ratio = width / height / (cell.Width / cell.Height);
        return ratio > 1f / StripFillTolerance && ratio < StripFillTolerance;
    }

    /// <summary>
    /// Whether fitting the item inside the cell leaves no more than <paramref name="bleed"/>
    /// of white on each side.
    /// </summary>
    private static bool BleedCoversFitWhite(float width, float height, RectangleF cell, int bleed)
    {
        var fit = LayoutInCell(width, height, cell, "fit");
        return (cell.Width - fit.Width) / 2f <= bleed && (cell.Height - fit.Height) / 2f <= bleed;
    }

    /// <summary>
    /// Scales the item into a cell, centred: <c>fill</c> uses the covering scale,
    /// any other mode the fitting scale.
    /// </summary>
    private static RectangleF LayoutInCell(float effectiveWidth, float effectiveHeight, RectangleF cell, string fitMode)
    {
        var scaleX = cell.Width / effectiveWidth;
        var scaleY = cell.Height / effectiveHeight;
        // Fill covers the cell and spills over on one axis, while fit stays inside it; every mode
        // other than "fill" fits.
        var scale = fitMode == "fill"
            ? Math.Max(scaleX, scaleY)
            : Math.Min(scaleX, scaleY);

        var width = effectiveWidth * scale;
        var height = effectiveHeight * scale;
        // Centred within the cell; exact when aspects match.
        return new RectangleF(
            cell.X + (cell.Width - width) / 2f,
            cell.Y + (cell.Height - height) / 2f,
            width,
            height);
    }

    /// <summary>
    /// Grows the destination rectangles by the bleed on every side, then moves them
    /// by the configured offset.
    /// </summary>
    private static PrintPagePlan ApplyBleedThenOffset(PrintPagePlan plan, int bleed, PrinterConfig config)
    {
        // With no bleed and no offset the plan is returned unchanged.
        if (bleed == 0 && config.OffsetX == 0 && config.OffsetY == 0)
        {
            return plan;
        }

        return plan with
        {
            DestRect = Adjust(plan.DestRect, bleed, config),
            SecondDestRect = plan.SecondDestRect is { } second ? Adjust(second, bleed, config) : null,
        };

        static RectangleF Adjust(RectangleF rect, int bleed, PrinterConfig config)
        {
            // The bleed grows the rectangle before the offset moves it, so the bleed stays centred
            // on the untranslated layout.
            rect.Inflate(bleed, bleed);
            rect.Offset(config.OffsetX, config.OffsetY);
            return rect;
        }
    }

    /// <summary>
    /// Moves the destination and clip rectangles by the configured offset.
    /// </summary>
    private static PrintPagePlan ApplyOffset(PrintPagePlan plan, PrinterConfig config)
    {
        // Clips are moved along with the destinations so each copy stays lined up with its own
        // cut.
        if (config.OffsetX == 0 && config.OffsetY == 0)
        {
            return plan;
        }

        return plan with
        {
            DestRect = Move(plan.DestRect, config),
            SecondDestRect = plan.SecondDestRect is { } secondDest ? Move(secondDest, config) : null,
            Clip = plan.Clip is { } clip ? Move(clip, config) : null,
            SecondClip = plan.SecondClip is { } secondClip ? Move(secondClip, config) : null,
        };

        static RectangleF Move(RectangleF rect, PrinterConfig config)
        {
            rect.Offset(config.OffsetX, config.OffsetY);
            return rect;
        }
    }

    private static bool ShouldRotate(int imageWidth, int imageHeight, float pageWidth, float pageHeight)
    {
        var imageLandscape = imageWidth > imageHeight;
        var imagePortrait = imageHeight > imageWidth;
        var pageLandscape = pageWidth > pageHeight;
        var pagePortrait = pageHeight > pageWidth;
        // Square images and square pages are never rotated, since neither counts as landscape or
        // portrait.
        return (imageLandscape && pagePortrait) || (imagePortrait && pageLandscape);
    }

    /// <summary>
    /// Moves a rectangle by the printer's configured offset.
    /// </summary>
    internal static RectangleF OffsetRect(RectangleF rect, PrinterConfig config)
    {
        rect.Offset(config.OffsetX, config.OffsetY);
        return rect;
    }
}
