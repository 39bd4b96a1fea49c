using SixLabors.ImageSharp;
using SysaVan.Booth.Services.Capture.Studio;
using SysaVan.Booth.Services.Compositing;

namespace SysaVan.Booth.Services.Capture.Session;

/// <summary>One session printed from the <i>session's own</i> design.</summary>
/// <param name="Request">The render — paths only, no imaging yet.</param>
/// <param name="Problems">What the design couldn't honour, such as a missing
/// file or picture.</param>
public sealed record StudioPrint(DesignPrintRequest Request, IReadOnlyList<string> Problems);

/// <summary>The session's design, as its session froze it: every print and
/// overlay is built from the session's own preset, and every file it names
/// is looked up in the preset's files.</summary>
public static class SessionComposing
{
    /// <summary>Composes one of the session's prints.</summary>
    /// <param name="preset">The session's frozen design.</param>
    /// <param name="shots">The captured originals, in take order — what feeds
    /// the photo windows.</param>
    /// <param name="look">The look the print is rendered in.</param>
    /// <param name="glamStrength">The glam strength.</param>
    /// <param name="printId">Which print to build; <c>null</c> → the first one.</param>
    /// <returns>The render request and anything missing from it.</returns>
    /// <exception cref="ArgumentException">The design names an artboard that
    /// isn't a print's.</exception>
    public static StudioPrint Print(StudioPreset preset, IReadOnlyList<string> shots,
        CaptureLook look, int glamStrength = 50, string? printId = null)
    {
        ArgumentNullException.ThrowIfNull(preset);

        // One print, by id, or the first.
        var chosen = preset.PrintFor(printId);
        var design = chosen.Design;
        var files = preset.Files;

        // Only print artboards are valid here. An unknown artboard name or one used for something
        // else throws, instead of rendering at the wrong size.
        var artboard = StudioArtboards.Find(design.Artboard);
        if (artboard is null || artboard.Use is not StudioArtboardUse.Print)
            throw new ArgumentException(
                $"'{design.Artboard}' isn't a print's artboard", nameof(preset));

        // Missing files and pictures do not stop the render. They are collected in this list and
        // returned alongside the request.
        var problems = new List<string>();

        var background = design.Background.Type switch
        {
            "color" => new PrintBackground(design.Background.Color),
            "image" => Picture(StudioFiles.AssetName(design.Background.AssetId ?? ""), "background") is { } picture
                ? new PrintBackground(ImagePath: picture)
                : PrintBackground.Paper,

            _ => PrintBackground.Paper,                          // "paper"
        };

        var layers = new List<PrintLayer>();
        foreach (var element in design.Elements)
        {
            // Element boxes are stored as percentages of the artboard. For example, X = 25 on a
            // 1800-pixel-wide artboard gives 450 pixels.
            var box = new RectangleF(
                (float) (element.Box.X * artboard.Width / 100),
                (float) (element.Box.Y * artboard.Height / 100),
                (float) (element.Box.W * artboard.Width / 100),
                (float) (element.Box.H * artboard.Height / 100));

            // An element that cannot be drawn becomes null and is skipped, so the rest of the
            // print still renders.
            PrintLayer? layer = element switch
            {
                StudioPhotoWindowElement window => new WindowLayer(
                    box, window.Shot, element.Rotation, element.Opacity),

                StudioTextElement text => TextPicture(text) is { } picture
                    ? new PictureLayer(box, picture, element.Rotation, element.Opacity)
                    : null,

                StudioImageElement { AssetId: { } assetId }
                    when Picture(StudioFiles.AssetName(assetId), $"element '{element.Id}'") is { } picture
                    => new ImageLayer(box, picture, element.Rotation, element.Opacity),

                StudioImageElement { AssetId: null, Field: "sponsor_logo" }
                    when files.Studio.SponsorLogo is { } name
                        && Picture(name, $"element '{element.Id}'") is { } logo
                    => new ImageLayer(box, logo, element.Rotation, element.Opacity),

                _ => null,
            };

            if (layer is not null)
                layers.Add(layer);
        }

        // The local functions below add to the problems list while the layers are being built. By
        // this point the list is therefore complete.
        return new StudioPrint(
            new DesignPrintRequest(artboard.Width, artboard.Height, background, layers,
                shots, look, glamStrength), problems);

        string? Picture(string? logicalName, string what)
        {
            // The file is looked up only in the session's frozen preset files, never in the
            // current design.
            var file = files.FileFor(logicalName);
            if (file is null)
                problems.Add($"{what}: no file for '{logicalName}'");
            return file;
        }

        string? TextPicture(StudioTextElement text)
        {
            var file = files.PictureFor(new StudioPictureKey("print", chosen.Id, text.Id, "print"));
            // Some texts are allowed to lack a picture. For those, a missing picture is not
            // reported as a problem.
            if (file is null && !files.MayLackPicture(text))
                problems.Add($"element '{text.Id}': no picture");
            return file;
        }
    }

    /// <summary>Composes one of the session's prints and writes it to the output.</summary>
    public static async Task<IReadOnlyList<string>> ComposePrintAsync(StudioPreset preset,
        IReadOnlyList<string> shots, CaptureLook look, int glamStrength, Stream output,
        string? printId = null, CancellationToken ct = default)
    {
        var composed = Print(preset, shots, look, glamStrength, printId);
        var result = await Compositor.ComposeDesignPrintAsync(
            composed.Request, output, ct).ConfigureAwait(false);
        // Design problems come first, followed by any problems the compositor reports.
        return [.. composed.Problems, .. result.Problems];
    }

    /// <summary>The frozen session overlay's photo pictures; <c>null</c> when
    /// the overlay has no elements.</summary>
    public static FlattenedOverlay? Overlay(StudioPreset preset)
    {
        ArgumentNullException.ThrowIfNull(preset);
        var files = preset.Files;
        var part = files.Studio.Overlay;

        // An overlay with no elements gives null rather than an overlay without pictures.
        if (!StudioOverlay.HasElements(preset.Overlay, part))
            return null;

        return new FlattenedOverlay(
            files.PictureFor(StudioOverlay.Key(part, "photo_3x2")),
            files.PictureFor(StudioOverlay.Key(part, "photo_2x3")));
    }

    /// <summary>The frozen overlay's video pictures, for the clip —
    /// <see cref="Overlay"/> with its video pictures added.</summary>
    public static FlattenedOverlay? ClipOverlay(StudioPreset preset) =>
        Overlay(preset) is { } photo
            ? photo with
            {
                Video16x9 = StudioOverlay.VideoPictureFor(preset.Files, "video_16x9"),
                Video9x16 = StudioOverlay.VideoPictureFor(preset.Files, "video_9x16"),
            }
            : null;

    /// <summary>The look behind a wire name.</summary>
    public static CaptureLook Look(string look) => CaptureLooks.FromWire(look);
}
