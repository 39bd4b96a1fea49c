using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Drawing.Processing;
using SixLabors.ImageSharp.Formats;
using SixLabors.ImageSharp.Formats.Gif;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.Metadata;
using SixLabors.ImageSharp.Metadata.Profiles.Exif;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using SixLabors.ImageSharp.Processing.Processors.Quantization;
using SixLabors.ImageSharp.Processing.Processors.Transforms;
using System.IO;
using System.Numerics;

namespace SysaVan.Booth.Services.Compositing;

/// <summary>
/// Turns layout slots and captured files into images. ImageSharp decodes and encodes every
/// JPEG, GIF and PNG here and draws the composites.
///
/// Auto-rotate happens exactly once, in the decoder; every placement below stays axis-aligned
/// unless a layer or slot carries its own rotation.
///
/// Every size parameter is in PIXELS. Every JPEG written here carries a 300 dpi density.
/// </summary>
public static class Compositor
{
    /// <summary>Physical resolution written into every file.</summary>
    public const int Dpi = 300;

    /// <summary>Print JPEG quality.</summary>
    public const int JpegQuality = 95;

    /// <summary>Single shot: 15x10 cm at 300 dpi.</summary>
    public const int SingleLongSide = 1800;
    public const int SingleShortSide = 1200;

    /// <summary>Animation frame, 1080x720.</summary>
    public const int AnimationLongSide = 1080;
    public const int AnimationShortSide = 720;
    public const int MaxAnimationShots = 10;
    public const int DefaultGifFrameMs = 500;
    public const int MinGifFrameMs = 100;
    public const int MaxGifFrameMs = 2000;

    /// <summary>The ceiling on a delivered GIF before it is re-encoded smaller.</summary>
    public const long MaxGifBytes = 6 * 1024 * 1024;

    /// <summary>The retry size for an over-size GIF: 720 px on the long side.</summary>
    public const int SmallGifLongSide = 720;

    private static readonly Rgba32 _paper = new(255, 255, 255);

    // EXIF resolution unit: inches.
    private const ushort ExifInches = 2;

    // ImageSharp 2.1 decodes with a configuration; it has no colour-profile conversion.
    private static readonly Configuration _decode = Configuration.Default;

    private static readonly JpegEncoder _jpeg = new()
    {
        Quality = JpegQuality,
        ColorType = JpegColorType.YCbCrRatio444,
    };

    private static readonly GifEncoder _gif = new()
    {
        Quantizer = new WuQuantizer(new QuantizerOptions { Dither = KnownDitherings.FloydSteinberg }),
        ColorTableMode = GifColorTableMode.Local,
    };

    // ----------------------------------------------------------------- prints

    /// <summary>
    /// A print sheet - each slot filled with the shot it names (1-based, wrapping), then the
    /// template picture over the slots when the layout is "custom", and last the logo inside
    /// the layout's logo box.
    /// </summary>
    public static async Task<PrintResult> ComposePrintAsync(PrintRequest request, Stream output, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(output);
        // Every slot picks a shot by number, so an empty list leaves nothing to fill the slots
        // with.
        if (request.Shots == null || request.Shots.Count == 0)
        {
            throw new ArgumentException("A print needs at least one shot.", nameof(request));
        }

        ShotInfo first = await IdentifyAsync(request.Shots[0], ct).ConfigureAwait(false);
        (PrintLayout layout, Image<Rgba32>? template, string? fallbackReason) =
            await ResolveLayoutAsync(request, first.Landscape, ct).ConfigureAwait(false);

        var tiles = new List<(Image<Rgba32> Art, LayoutSlot Slot)>(layout.Slots.Count);
        Image<Rgba32>? logo = null;
        try
        {
            foreach (LayoutSlot slot in layout.Slots)
            {
                // Slot numbers wrap around the shots. With 4 slots and 2 shots, slot 3 takes shot
                // 1 and slot 4 takes shot 2.
                string shot = request.Shots[(slot.Shot - 1) % request.Shots.Count];
                var size = new Size(Pixels(slot.W), Pixels(slot.H));
                Image<Rgba32> art = await LoadUprightAsync(shot, size, ct).ConfigureAwait(false);
                // The tile is added before it is resized, so the finally block disposes it even if
                // FillCrop or the look throws.
                tiles.Add((art, slot));

                // Cover-fits the shot to the slot.
                FillCrop(art, size);

                // The operator's look, applied to the photo before it goes on the sheet.
                CaptureLooks.Apply(art, request.Look, request.GlamStrength);
            }

            string? logoProblem = null;
            Rectangle logoRect = default;
            if (request.LogoPath != null && layout.LogoArea is { } area)
            {
                (logo, logoProblem) = await LoadPictureAsync(request.LogoPath, "logo", null, ct).ConfigureAwait(false);
                if (logo != null)
                {
                    // Uniform fit inside the box, never upscaled, centred on both axes.
                    if (logo.Width > area.Width || logo.Height > area.Height)
                    {
                        logo.Mutate(c => c.Resize(new ResizeOptions { Size = area.Size, Mode = ResizeMode.Max }));
                    }
                    logoRect = new Rectangle(
                        area.X + (area.Width - logo.Width) / 2,
                        area.Y + (area.Height - logo.Height) / 2,
                        logo.Width,
                        logo.Height);
                }
            }

            using var canvas = new Image<Rgba32>(layout.Width, layout.Height, _paper);
            canvas.Mutate(c => c.Paint(drawing =>
            {
                // The drawing order is shots, then template, then logo. Each one covers what was
                // drawn before it.
                foreach ((Image<Rgba32> art, LayoutSlot slot) in tiles)
                {
                    DrawTile(drawing, art, slot);
                }

                if (template != null)
                {
                    // Transparent windows alpha-composite over the shots beneath them.
                    drawing.DrawImage(template, template.Bounds(), new RectangleF(0, 0, template.Width, template.Height), null);
                }

                if (logo != null)
                {
                    drawing.DrawImage(logo, logo.Bounds(), logoRect, null);
                }
            }));

            await SaveJpegAsync(canvas, output, ct).ConfigureAwait(false);
            return new PrintResult(layout, fallbackReason, logoProblem);
        }
        finally
        {
            // Every decoded picture is disposed here, whether the print succeeded or threw.
            foreach ((Image<Rgba32> art, _) in tiles)
            {
                art.Dispose();
            }

            logo?.Dispose();
            template?.Dispose();
        }
    }

    /// <summary>The operator's designer layout, drawn on a page of the requested size. See <see cref="DesignPrintRequest"/>.</summary>
    public static async Task<DesignPrintResult> ComposeDesignPrintAsync(DesignPrintRequest request, Stream output, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(output);
        ArgumentNullException.ThrowIfNull(request.Background);
        ArgumentNullException.ThrowIfNull(request.Layers);
        if (request.Width <= 0 || request.Height <= 0)
        {
            throw new ArgumentException($"A print's page can't be {request.Width}x{request.Height}.", nameof(request));
        }

        if (request.Shots == null || request.Shots.Count == 0)
        {
            throw new ArgumentException("A print needs at least one shot.", nameof(request));
        }

        // This check runs before any file is loaded. A shot number below 1 would make the wrapping
        // index negative.
        if (request.Layers.OfType<WindowLayer>().Any(window => window.Shot < 1))
        {
            throw new ArgumentException("Photo windows count shots from 1.", nameof(request));
        }

        var page = new Size(request.Width, request.Height);
        var skipped = new List<string>();
        // There is one entry per layer, in the order the layers are listed. An entry stays null
        // for a skipped or invisible layer.
        var placed = new Placed?[request.Layers.Count];
        Image<Rgba32>? background = null;
        try
        {
            Rgba32 backdrop = _paper;
            string? backgroundImage = request.Background.ImagePath;
            if (backgroundImage != null)
            {
                // A broken background comes out white: the sheet still prints and the note tells
                // the operator why nothing was behind it.
                (background, string? problem) = await LoadArtAsync(backgroundImage, page, ct).ConfigureAwait(false);
                if (background == null)
                {
                    skipped.Add($"background: the image {problem}");
                }
                else
                {
                    FillCrop(background, page);
                }
            }
            else if (request.Background.Color is { } hex)
            {
                if (Color.TryParseHex(hex, out Color parsed))
                {
                    backdrop = parsed.ToPixel<Rgba32>();
                }
                else
                {
                    // An unparsable color leaves the white paper and adds a note, instead of
                    // failing the print.
                    skipped.Add($"background: the color '{hex}' isn't #rrggbb");
                }
            }

            for (int index = 0; index < request.Layers.Count; index++)
            {
                (Placed? prepared, string? problem) =
                    await PrepareLayerAsync(request.Layers[index], request.Shots, request.Look, request.GlamStrength, ct).ConfigureAwait(false);
                placed[index] = prepared;
                if (problem != null)
                {
                    skipped.Add($"layer {index + 1}: {problem}");
                }
            }

            using var sheet = new Image<Rgba32>(page.Width, page.Height, backdrop);
            sheet.Mutate(c => c.Paint(drawing =>
            {
                if (background != null)
                {
                    drawing.DrawImage(background, background.Bounds(), new RectangleF(0, 0, page.Width, page.Height), null);
                }

                // The last layer is drawn first: what is listed first ends up on top.
                for (int index = placed.Length - 1; index >= 0; index--)
                {
                    Placed? layer = placed[index];
                    if (layer != null)
                    {
                        Place(drawing, layer.Art, layer.Target, layer.Centre, layer.Rotation, layer.Opacity);
                    }
                }
            }));

            await SaveJpegAsync(sheet, output, ct).ConfigureAwait(false);
            return new DesignPrintResult(page.Width, page.Height, skipped);
        }
        finally
        {
            background?.Dispose();
            foreach (Placed? layer in placed)
            {
                layer?.Art.Dispose();
            }
        }
    }

    /// <summary>
    /// One designer layer loaded and fitted to its own box. A missing picture does not stop the
    /// sheet: the layer is skipped and the reason is returned.
    /// </summary>
    private static async Task<(Placed? Prepared, string? Problem)> PrepareLayerAsync(
        PrintLayer layer, IReadOnlyList<string> shots, CaptureLook look, int glamStrength, CancellationToken ct)
    {
        float opacity = (float)Math.Clamp(layer.Opacity, 0, 1);
        // Fully transparent layers are skipped without a note. A NaN opacity also lands here,
        // because the comparison is false.
        if (!(opacity > 0))
        {
            return (null, null);
        }

        RectangleF box = layer.Box;
        var size = new Size(Pixels(box.Width), Pixels(box.Height));
        var centre = new PointF(box.X + box.Width / 2, box.Y + box.Height / 2);
        // The corner is rounded to whole pixels so the paste does not resample. The centre is left
        // unrounded because it is the rotation pivot of the designer's box.
        var corner = new PointF((float)Math.Round(box.X), (float)Math.Round(box.Y));

        if (layer is WindowLayer window)
        {
            // The shot number is at least 1, as checked by the caller, and wraps like the print
            // slots do.
            string path = shots[(window.Shot - 1) % shots.Count];
            Image<Rgba32> photo = await LoadUprightAsync(path, size, ct).ConfigureAwait(false);
            try
            {
                FillCrop(photo, size);
                CaptureLooks.Apply(photo, look, glamStrength);
                return (new Placed(photo, new RectangleF(corner, size), centre, layer.Rotation, opacity), null);
            }
            catch
            {
                photo.Dispose();
                throw;
            }
        }

        string file;
        string kind;
        switch (layer)
        {
            case PictureLayer picture:
                (file, kind) = (picture.Path, "picture");
                break;
            case ImageLayer image:
                (file, kind) = (image.Path, "image");
                break;
            default:
                // Window layers were already handled above, so any other type is an error the
                // caller sees.
                throw new ArgumentException($"Unknown print layer {layer.GetType().Name}.", nameof(layer));
        }

        (Image<Rgba32>? art, string? problem) = await LoadArtAsync(file, size, ct).ConfigureAwait(false);
        if (art == null)
        {
            return (null, $"the {kind} {problem}");
        }

        try
        {
            if (layer is PictureLayer)
            {
                // Pictures fill their box exactly.
                if (art.Size() != size)
                {
                    // This is an exact stretch, and the picture's aspect ratio is not kept.
                    art.Mutate(c => c.Resize(size));
                }

                return (new Placed(art, new RectangleF(corner, size), centre, layer.Rotation, opacity), null);
            }

            // Images fit inside the box, never upscaled, centred.
            if (art.Width > size.Width || art.Height > size.Height)
            {
                art.Mutate(c => c.Resize(new ResizeOptions { Size = size, Mode = ResizeMode.Max }));
            }
            // Example: a 500 px wide box holding a 300 px wide image puts it box.X + 100 from the
            // left, rounded to a whole pixel.
            var fit = new RectangleF(
                (float)Math.Round(box.X + (box.Width - art.Width) / 2),
                (float)Math.Round(box.Y + (box.Height - art.Height) / 2),
                art.Width,
                art.Height);
            return (new Placed(art, fit, centre, layer.Rotation, opacity), null);
        }
        catch
        {
            art.Dispose();
            throw;
        }
    }

    /// <summary>A file loaded upright, or the reason it couldn't be ("missing", "can't be read").</summary>
    private static async Task<(Image<Rgba32>? Art, string? Problem)> LoadArtAsync(string path, Size cover, CancellationToken ct)
    {
        try
        {
            return (await LoadUprightAsync(path, cover, ct).ConfigureAwait(false), null);
        }
        catch (Exception ex) when (CantRead(ex))
        {
            string name = System.IO.Path.GetFileName(path);
            // A missing file and an unreadable file produce different notes, so the operator knows
            // which one to fix.
            bool missing = ex is FileNotFoundException or DirectoryNotFoundException;
            return (null, missing ? $"'{name}' is missing" : $"'{name}' can't be read ({ex.GetType().Name}: {ex.Message})");
        }
    }

    /// <summary>
    /// One print-size shot. A broken or missing overlay does not stop the page: the photo comes
    /// out without it and the problem is returned.
    /// </summary>
    public static async Task<SingleResult> ComposeSingleAsync(SingleRequest request, Stream output, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(output);

        ShotInfo shot = await IdentifyAsync(request.Shot, ct).ConfigureAwait(false);
        Size size = FrameSize(shot.Landscape, SingleLongSide, SingleShortSide);
        (Image<Rgba32>? overlay, string? overlayProblem) = await LoadOverlayAsync(request.Overlay, size, ct).ConfigureAwait(false);
        try
        {
            using Image<Rgba32> single = await DrawPhotoAsync(request.Shot, size, request.Look, request.GlamStrength, overlay, ct).ConfigureAwait(false);
            await SaveJpegAsync(single, output, ct).ConfigureAwait(false);
            return new SingleResult(size.Width, size.Height, overlayProblem);
        }
        finally
        {
            overlay?.Dispose();
        }
    }

    /// <summary>
    /// A looping GIF of the burst, each frame with its own colour palette. Re-encoded smaller
    /// when it comes out over the size limit.
    /// </summary>
    public static Task<GifResult> ComposeGifAsync(GifRequest request, Stream output, CancellationToken ct = default)
        => ComposeGifAsync(request, output, MaxGifBytes, ct);

    internal static async Task<GifResult> ComposeGifAsync(GifRequest request, Stream output, long maxBytes, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(output);
        // The encoder reads the first frame's size, so at least one shot is required.
        if (request.Shots == null || request.Shots.Count == 0)
        {
            throw new ArgumentException("A GIF needs at least one shot.", nameof(request));
        }

        int delay = GifFrameDelay(request.FrameMs);
        // The capacity matches the number of shots that are actually used, since at most
        // MaxAnimationShots are drawn.
        var frames = new List<Image<Rgba32>>(Math.Min(request.Shots.Count, MaxAnimationShots));
        try
        {
            (Size size, string? overlayProblem) = await DrawFramesAsync(
                request.Shots.Take(MaxAnimationShots).ToList(),
                request.Look,
                request.GlamStrength,
                request.Overlay,
                frames.Add,
                ct).ConfigureAwait(false);

            using var gif = new MemoryStream();
            Size gifSize = await EncodeGifAsync(frames, delay, gif, ct).ConfigureAwait(false);
            // There is only one retry. A GIF that is still over the limit after shrinking is
            // delivered as it is.
            if (gif.Length > maxBytes)
            {
                // The over-size retry: every frame scaled down and the GIF encoded again.
                var small = new Size(size.Width * SmallGifLongSide / AnimationLongSide, size.Height * SmallGifLongSide / AnimationLongSide);
                foreach (Image<Rgba32> frame in frames)
                {
                    frame.Mutate(c => c.Resize(small));
                }

                // This reuses the same buffer, so the first, over-size encoding has to be
                // discarded before the second one is written.
                gif.SetLength(0);
                gifSize = await EncodeGifAsync(frames, delay, gif, ct).ConfigureAwait(false);
            }

            // The buffer must be rewound here, or nothing would be copied to the output.
            gif.Position = 0;
            await gif.CopyToAsync(output, ct).ConfigureAwait(false);
            return new GifResult(gifSize.Width, gifSize.Height, frames.Count, gif.Length, overlayProblem);
        }
        finally
        {
            foreach (Image<Rgba32> frame in frames)
            {
                frame.Dispose();
            }
        }
    }

    /// <summary>
    /// The per-frame GIF delay in centiseconds, from the requested frame time in milliseconds.
    /// Out-of-range values are clamped.
    /// </summary>
    internal static int GifFrameDelay(int frameMs)
    {
        int clamped = Math.Clamp(frameMs, MinGifFrameMs, MaxGifFrameMs);
        // Milliseconds to GIF centiseconds, rounded to the nearest ten. For example, 500 ms gives
        // (500 + 5) / 10 = 50 and 104 ms gives 10, so the clamp keeps every delay between 10 and
        // 200.
        return (clamped + 5) / 10;
    }

    /// <summary>
    /// Draws one animation frame per picture, sized from the first picture's orientation, and
    /// hands each to <paramref name="take"/>, which owns it from then on.
    /// </summary>
    /// <param name="brighten">
    /// Lift every frame with one shared <see cref="BurstLift"/>. Off by default.
    /// </param>
    internal static async Task<(Size Size, string? OverlayProblem)> DrawFramesAsync(
        IReadOnlyList<string> pictures, CaptureLook look, int glamStrength, FlattenedOverlay? flattened,
        Action<Image<Rgba32>> take, CancellationToken ct, bool brighten = false)
    {
        ArgumentNullException.ThrowIfNull(pictures);
        ArgumentNullException.ThrowIfNull(take);
        if (pictures.Count == 0)
        {
            throw new ArgumentException("An animation needs at least one picture.", nameof(pictures));
        }

        ShotInfo first = await IdentifyAsync(pictures[0], ct).ConfigureAwait(false);
        Size size = FrameSize(first.Landscape, AnimationLongSide, AnimationShortSide);
        (Image<Rgba32>? overlay, string? overlayProblem) = await LoadOverlayAsync(flattened, size, ct).ConfigureAwait(false);
        // One lift is shared by every frame, so the burst is brightened consistently.
        var lift = brighten ? new BurstLift() : null;
        try
        {
            foreach (string picture in pictures)
            {
                Image<Rgba32> frame = await DrawPhotoAsync(picture, size, look, glamStrength, overlay, ct, lift).ConfigureAwait(false);
                // From this point on, the frame belongs to the caller. If a later picture fails,
                // the frames already handed over are the caller's to dispose.
                take(frame);
            }

            return (size, overlayProblem);
        }
        finally
        {
            overlay?.Dispose();
        }
    }

    /// <summary>One GIF to a stream, the size it was encoded at. Caller owns the frames.</summary>
    private static async Task<Size> EncodeGifAsync(List<Image<Rgba32>> frames, int delay, Stream output, CancellationToken ct)
    {
        // This needs at least one frame. All frames share the first frame's size because
        // DrawFramesAsync uses a single size for all of them.
        Size size = frames[0].Size();
        using var gif = new Image<Rgba32>(size.Width, size.Height);
        foreach (Image<Rgba32> frame in frames)
        {
            gif.Frames.AddFrame(frame.Frames.RootFrame).Metadata.GetGifMetadata().FrameDelay = delay;
        }

        // Drops the blank frame the image starts with.
        gif.Frames.RemoveFrame(0);
        // A repeat count of 0 makes the GIF loop forever.
        gif.Metadata.GetGifMetadata().RepeatCount = 0;
        await gif.SaveAsGifAsync(output, _gif, ct).ConfigureAwait(false);
        return size;
    }

    // ------------------------------------------------------ drawing primitives

    /// <summary>One photo cover-filled on white, optionally with the overlay stretched over it.</summary>
    private static async Task<Image<Rgba32>> DrawPhotoAsync(
        string path, Size size, CaptureLook look, int glamStrength, Image<Rgba32>? overlay, CancellationToken ct,
        BurstLift? lift = null)
    {
        Image<Rgba32> shot = await LoadUprightAsync(path, size, ct).ConfigureAwait(false);
        using (shot)
        {
            FillCrop(shot, size);
            lift?.Apply(shot);

            // The operator's camera look.
            CaptureLooks.Apply(shot, look, glamStrength);

            var whole = new RectangleF(0, 0, size.Width, size.Height);
            var frame = new Image<Rgba32>(size.Width, size.Height, _paper);
            frame.Mutate(c => c.Paint(drawing =>
            {
                // Exact stretch over the whole frame.
                drawing.DrawImage(shot, shot.Bounds(), whole, null);
                if (overlay != null)
                {
                    drawing.DrawImage(overlay, overlay.Bounds(), whole, null);
                }
            }));
            return frame;
        }
    }

    /// <summary>
    /// The overlay picture for the frame's orientation, resized to the frame - or none. Every
    /// problem comes out as a line the operator reads, never an exception.
    /// </summary>
    private static async Task<(Image<Rgba32>? Overlay, string? Problem)> LoadOverlayAsync(
        FlattenedOverlay? flattened, Size frame, CancellationToken ct)
    {
        if (flattened == null)
        {
            return (null, null);
        }

        // The overlay picture is chosen by the frame's orientation, not by each shot, so every
        // frame uses the same overlay.
        bool landscape = frame.Width > frame.Height;
        string? path = landscape ? flattened.Landscape : flattened.Portrait;
        if (path == null)
        {
            return (null, landscape ? "there is no overlay picture for a landscape photo" : "there is no overlay picture for a portrait photo");
        }

        // The overlay is checked against the single-print size even for animation frames, with 1
        // px of slack. A landscape overlay of 1801x1199 passes, but 1790x1200 does not.
        var single = FrameSize(landscape, SingleLongSide, SingleShortSide);
        (Image<Rgba32>? overlay, string? problem) = await LoadPictureAsync(
            path,
            "overlay",
            (width, height) => Math.Abs(width - single.Width) > 1 || Math.Abs(height - single.Height) > 1
                ? $"the overlay image is {width}x{height}, not {single.Width}x{single.Height}"
                : null,
            ct).ConfigureAwait(false);

        // Exactly the frame's own size, so the stretch over the photo is an exact fit.
        if (overlay != null && overlay.Size() != frame)
        {
            // The single-print and animation sizes are both 3:2, so shrinking 1800x1200 to
            // 1080x720 keeps the proportions.
            overlay.Mutate(c => c.Resize(frame));
        }

        return (overlay, problem);
    }

    private static Size FrameSize(bool landscape, int longSide, int shortSide)
        => landscape ? new Size(longSide, shortSide) : new Size(shortSide, longSide);

    // ------------------------------------------------------------- print layout

    private static async Task<(PrintLayout Layout, Image<Rgba32>? Template, string? FallbackReason)> ResolveLayoutAsync(
        PrintRequest request, bool landscapeShots, CancellationToken ct)
    {
        string? why;

        // Only "custom" loads a template picture. Every other name is looked up as a preset.
        if (request.LayoutPreset == "custom")
        {
            why = PrintLayouts.CheckTemplate(request.Template);
            if (why == null)
            {
                LayoutTemplate template = request.Template!;
                (Image<Rgba32>? picture, string? problem) = await LoadPictureAsync(
                    template.ImagePath, "template", PrintLayouts.CheckTemplateSize, ct).ConfigureAwait(false);
                why = problem;
                if (picture != null)
                {
                    // The slots are checked against the size the template actually decoded at.
                    why = PrintLayouts.CheckSlotsOnCanvas(template.Slots, picture.Width, picture.Height);
                    if (why == null)
                    {
                        return (new PrintLayout("custom", picture.Width, picture.Height, template.Slots, template.ImagePath), picture, null);
                    }

                    // A template whose slots don't fit is released here, and the request falls
                    // back to a preset.
                    picture.Dispose();
                }
            }
        }
        else
        {
            PrintLayout? preset = PrintLayouts.Preset(request.LayoutPreset, landscapeShots);
            if (preset != null)
            {
                // The preset for the other orientation is also passed along, so operator slots can
                // be read against it. It is assumed to exist whenever the first one does.
                PrintLayout turned = PrintLayouts.Preset(request.LayoutPreset, !landscapeShots)!;
                (PrintLayout layout, string? slotProblem) = PrintLayouts.WithOperatorSlots(preset, turned, request.Template);
                return (layout, null, slotProblem);
            }

            why = $"unknown layout '{request.LayoutPreset}'";
        }

        // The selection could not be drawn; fall back to the preset for the shot count.
        PrintLayout fallback = PrintLayouts.Preset(PrintLayouts.FallbackFor(request.Shots.Count), landscapeShots)!;
        return (fallback, null, why);
    }

    private static void DrawTile(DrawingCanvas drawing, Image<Rgba32> tile, LayoutSlot slot)
    {
        // Slots land on whole pixels, so the paste does not resample the photo.
        var target = new RectangleF(
            (float)Math.Round(slot.X),
            (float)Math.Round(slot.Y),
            tile.Width,
            tile.Height);
        var centre = new PointF(target.X + target.Width / 2, target.Y + target.Height / 2);
        Place(drawing, tile, target, centre, slot.Rotation, 1);
    }

    /// <summary>
    /// Draws art into a target rect, rotated by the given degrees about the centre, at opacity
    /// 0..1. Unrotated, fully opaque art is drawn directly.
    /// </summary>
    private static void Place(DrawingCanvas drawing, Image<Rgba32> art, RectangleF target, PointF centre, double rotation, float opacity)
    {
        // Whole turns count as unrotated. 360 and -720 are drawn directly, while 370 is drawn
        // turned by 10 degrees.
        bool rotated = rotation % 360 != 0;
        if (!rotated && opacity >= 1)
        {
            drawing.DrawImage(art, art.Bounds(), target, null);
            return;
        }

        // Opacity becomes the blend percentage, from 0 to 1.
        var options = new DrawingOptions { GraphicsOptions = new GraphicsOptions { BlendPercentage = opacity } };
        if (rotated)
        {
            // Degrees are converted to radians, and the turn pivots about the given centre rather
            // than the canvas origin.
            Matrix3x2 pivot = Matrix3x2.CreateRotation((float)(rotation * Math.PI / 180), new Vector2(centre.X, centre.Y));
            options.Transform = new Matrix4x4(pivot);
        }

        // Save and Restore limit the transform and the opacity to this one draw, so later tiles
        // and layers are not affected.
        drawing.Save(options);
        drawing.DrawImage(art, art.Bounds(), target, null);
        drawing.Restore();
    }

    /// <summary>Cover-fit: scales to fill the size and crops the centre.</summary>
    private static void FillCrop(Image<Rgba32> image, Size size)
    {
        image.Mutate(c => c.Resize(new ResizeOptions { Size = size, Mode = ResizeMode.Crop, Position = AnchorPositionMode.Center }));
    }

    // ----------------------------------------------------------------- decode

    /// <summary>
    /// Decodes a file rotated to "up". The cover scale is max(W/w, H/h); a JPEG that would
    /// shrink to half or less is decoded already scaled down by the decoder.
    /// </summary>
    private static async Task<Image<Rgba32>> LoadUprightAsync(string path, Size cover, CancellationToken ct)
    {
        ShotInfo shot = await IdentifyAsync(path, ct).ConfigureAwait(false);
        // The larger of the two ratios makes sure that both edges reach the cover size. For
        // example, 4000x6000 into 1200x1200 gives max(0.3, 0.2) = 0.3.
        double scale = Math.Max((double)cover.Width / shot.UprightWidth, (double)cover.Height / shot.UprightHeight);

        Image<Rgba32> image;
        // The decoder scales down only when the cover scale is at most one half. Above that, a
        // full decode followed by FillCrop keeps the detail.
        if (shot.IsJpeg && scale <= 0.5)
        {
            // Ceiling keeps each edge at or above the cover size, so FillCrop still has enough
            // pixels to fill the slot.
            int scaledWidth = (int)Math.Ceiling(shot.UprightWidth * scale);
            int scaledHeight = (int)Math.Ceiling(shot.UprightHeight * scale);
            // The decoder's target is in stored orientation, which is before AutoOrient runs, so a
            // quarter-turned file gets its edges swapped. For example, a 6000x4000 file stored
            // with orientation 6 is upright 4000x6000. With a 1200x1800 cover the scale is 0.3,
            // the upright target is 1200x1800 and the decode target is 1800x1200.
            var decodeSize = shot.QuarterTurn ? new Size(scaledHeight, scaledWidth) : new Size(scaledWidth, scaledHeight);
            // ImageSharp 2.1's decoder can't scale, so the full decode is scaled to the target.
            image = await Image.LoadAsync<Rgba32>(_decode, path, ct).ConfigureAwait(false);
            image.Mutate(c => c.Resize(decodeSize));
        }
        else
        {
            image = await Image.LoadAsync<Rgba32>(_decode, path, ct).ConfigureAwait(false);
        }

        // Everything below draws this image upright - applied exactly once.
        image.Mutate(c => c.AutoOrient());
        return image;
    }

    /// <summary>
    /// Size and orientation of a file without decoding it - EXIF orientations 5..8 are quarter turns.
    /// </summary>
    private static async Task<ShotInfo> IdentifyAsync(string path, CancellationToken ct)
    {
        IImageInfo info = await Image.IdentifyAsync(_decode, path, ct).ConfigureAwait(false);
        ExifProfile? exif = info.Metadata.ExifProfile;
        bool quarterTurn = exif != null
            && exif.GetValue(ExifTag.Orientation) is { } orientation
            && orientation.Value is >= 5 and <= 8;
        bool isJpeg = Image.DetectFormat(_decode, path) is JpegFormat;
        // For orientations 5..8 the stored width and height are swapped, so the sizes recorded
        // here are the upright ones.
        return quarterTurn
            ? new ShotInfo(info.Height, info.Width, true, isJpeg)
            : new ShotInfo(info.Width, info.Height, false, isJpeg);
    }

    /// <summary>
    /// A logo, overlay or template picture, optionally size-checked first. A missing or broken
    /// file never fails the call - the caller gets the reason and the print goes on without it.
    /// </summary>
    private static async Task<(Image<Rgba32>? Art, string? Problem)> LoadPictureAsync(
        string path, string what, Func<int, int, string?>? checkSize, CancellationToken ct)
    {
        try
        {
            if (checkSize != null)
            {
                IImageInfo info = await Image.IdentifyAsync(_decode, path, ct).ConfigureAwait(false);
                string? problem = checkSize(info.Width, info.Height);
                if (problem != null)
                {
                    return (null, problem);
                }
            }

            // This is a full decode without a target size. Callers resize afterwards if they need
            // to.
            return (await Image.LoadAsync<Rgba32>(_decode, path, ct).ConfigureAwait(false), null);
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            return (null, $"the {what} image is missing");
        }
        catch (Exception ex) when (CantRead(ex))
        {
            return (null, $"the {what} image can't be read ({ex.GetType().Name}: {ex.Message})");
        }
    }

    /// <summary>What a missing or broken file can throw.</summary>
    private static bool CantRead(Exception ex)
        => ex is IOException or UnauthorizedAccessException or ImageFormatException or NotSupportedException
            or SixLabors.ImageSharp.Memory.InvalidMemoryOperationException;

    // ------------------------------------------------------------------- I/O

    /// <summary>
    /// 300 dpi density in the header, and the same resolution with an upright orientation in EXIF.
    /// </summary>
    private static async Task SaveJpegAsync(Image<Rgba32> image, Stream output, CancellationToken ct)
    {
        ImageMetadata metadata = image.Metadata;
        metadata.ResolutionUnits = PixelResolutionUnit.PixelsPerInch;
        metadata.HorizontalResolution = Dpi;
        metadata.VerticalResolution = Dpi;

        var exif = new ExifProfile();
        // The pixels are already upright, so the orientation is written as 1. Any other value
        // would make viewers turn the print again.
        exif.SetValue(ExifTag.Orientation, (ushort)1);
        exif.SetValue(ExifTag.XResolution, new Rational((uint)Dpi));
        exif.SetValue(ExifTag.YResolution, new Rational((uint)Dpi));
        exif.SetValue(ExifTag.ResolutionUnit, ExifInches);
        metadata.ExifProfile = exif;

        await image.SaveAsJpegAsync(output, _jpeg, ct).ConfigureAwait(false);
    }

    /// <summary>A pixel count for a slot edge. Never zero.</summary>
    private static int Pixels(double length) => Math.Max(1, (int)Math.Round(length));

    /// <summary>One prepared design layer: the fitted picture, where it sits, round which point, at what opacity.</summary>
    private sealed record Placed(Image<Rgba32> Art, RectangleF Target, PointF Centre, double Rotation, float Opacity);

    /// <summary>A photo's size in the orientation it is displayed in, and whether EXIF says it is on its side.</summary>
    private readonly record struct ShotInfo(int UprightWidth, int UprightHeight, bool QuarterTurn, bool IsJpeg)
    {
        /// <summary>
        /// A square photo counts as landscape.
        /// </summary>
        public bool Landscape => UprightWidth >= UprightHeight;
    }
}
