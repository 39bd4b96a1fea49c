using Microsoft.Extensions.Logging;
using SysaVan.Booth.Services.Capture.Session;
using SysaVan.Booth.Services.Capture.Studio;
using SysaVan.Booth.Services.Compositing;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace SysaVan.Booth.Services.Capture.Kiosk;

/// <summary>
/// Makes the pictures a design's Start screen's choice buttons show: one for each choice button
/// (its print drawn with the button's preview photos and the button's look, see <see
/// cref="SessionComposing"/>), one tile for each print item (the print drawn with the built-in
/// sample people at <see cref="TileScale"/>), and one tile for each look item (the first sample
/// person with that look applied, see <see cref="CaptureLooks.Apply"/>).
/// </summary>
/// <remarks>
/// Each file is named by a hash of what decides its content, so an existing file is reused, and
/// files in the folder that no current picture uses are deleted. A picture that can't be made is
/// logged and left out; the others are still made.
/// </remarks>
public static class StartButtonFaces
{
    // The print tiles' scale against the print's own size.
    public const double TileScale = 0.5;

    /// <summary>
    /// The shared empty picture's fill colour. Changing it does not change the file's name, so an
    /// existing empty picture is kept until it is deleted.
    /// </summary>
    private static readonly Rgb24 Empty = new(230, 228, 234);

    // The picture the prints without preview photos share.
    private const string EmptyName = "empty-window.jpg";

    // The part of a labelled button's box taken by its label: its size in lines, at most this
    // fraction of the box's height.
    private const double BandLines = 1.8;
    /// <summary>
    /// Caps the label's band so a large label size still leaves at least 60% of the box for the
    /// picture.
    /// </summary>
    private const double BandMax = 0.4;

    /// <summary>
    /// The part of a button's box its picture fills: the whole box, less the label's band when
    /// the button has a label (its size times <see cref="BandLines"/>, at most <see
    /// cref="BandMax"/> of the box's height).
    /// </summary>
    public static StudioBox FaceBox(StudioButtonElement button)
    {
        ArgumentNullException.ThrowIfNull(button);
        // Size missing counts as 0, so a labelled button without a size loses no height.
        var band = string.IsNullOrEmpty(button.Label) ? 0.0
            : Math.Min(button.Box.H * BandMax, (button.Size ?? 0.0) * BandLines);
        // Example: H 100 and Size 20 with a label give a band of min(40, 36) = 36, leaving H 64.
        // With no label, or no Size, the whole box is used. The height is clamped so it never goes
        // negative.
        return button.Box with { H = Math.Max(0, button.Box.H - band) };
    }

    /// <summary>
    /// Whether the preset offers anything the Start page may touch — a choice button, a print
    /// choice, or a look choice. Presets which offer none make no pictures.
    /// </summary>
    public static bool Has(StudioPreset preset)
    {
        ArgumentNullException.ThrowIfNull(preset);
        return Buttons(preset).Any() || PrintItems(preset).Any() || LookItems(preset).Any();
    }

    /// <summary>
    /// Makes the preset's picture for every choice button, every print item's tile and every
    /// look item's tile in <paramref name="folder"/>, and returns their paths keyed by the
    /// button's or item's id. One that can't be made is logged and missing from the result;
    /// a folder that can't be used is logged and leaves whatever was made so far.
    /// </summary>
    public static async Task<StudioChoicePictures> MakeAsync(
        StudioPreset preset, string folder, ILogger log, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(preset);
        ArgumentException.ThrowIfNullOrEmpty(folder);
        ArgumentNullException.ThrowIfNull(log);
        var faces = new Dictionary<string, string>(StringComparer.Ordinal);
        var printTiles = new Dictionary<string, string>(StringComparer.Ordinal);
        var lookTiles = new Dictionary<string, string>(StringComparer.Ordinal);
        // Every file written here, plus the empty picture the prints without photos share.
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { Path.Combine(folder, EmptyName) };
        try
        {
            Directory.CreateDirectory(folder);
            // A button whose picture can't be made shows its own picture; one button's failure
            // leaves the others'.
            foreach (var button in Buttons(preset))
            {
                ct.ThrowIfCancellationRequested();
                try
                {
                    var path = await FaceAsync(preset, button, folder, ct).ConfigureAwait(false);
                    faces[button.Id] = path;
                    used.Add(path);
                }
                catch (Exception x) when (x is not OperationCanceledException)
                {
                    log.LogWarning(x,
                        "Capture: Start button {ButtonId}'s print couldn't be drawn on it; it shows its own picture",
                        button.Id);
                }
            }
            // A tile which can't be drawn shows the item's name.
            foreach (var printId in PrintItems(preset))
            {
                ct.ThrowIfCancellationRequested();
                try
                {
                    var path = await PrintTileAsync(preset, printId, folder, ct).ConfigureAwait(false);
                    printTiles[printId] = path;
                    used.Add(path);
                }
                catch (Exception x) when (x is not OperationCanceledException)
                {
                    log.LogWarning(x, "Capture: print {PrintId}'s tile couldn't be drawn; it shows its name", printId);
                }
            }
            // Each look's, the same way.
            foreach (var lookId in LookItems(preset))
            {
                ct.ThrowIfCancellationRequested();
                try
                {
                    var path = await LookTileAsync(lookId, GlamStrengthOf(preset), folder, ct).ConfigureAwait(false);
                    lookTiles[lookId] = path;
                    used.Add(path);
                }
                catch (Exception x) when (x is not OperationCanceledException)
                {
                    log.LogWarning(x, "Capture: the {Look} look's tile couldn't be drawn; it shows its name", lookId);
                }
            }
            // Nothing else remains: pictures no current button or item uses are deleted.
            foreach (var file in Directory.EnumerateFiles(folder).Where(file => !used.Contains(file)))
            {
                File.Delete(file);
            }
        }
        catch (Exception x) when (x is IOException or UnauthorizedAccessException)
        {
            log.LogWarning(x, "Capture: the Start buttons' faces folder {Folder} couldn't be used", folder);
        }
        return new StudioChoicePictures(faces, printTiles, lookTiles);
    }

    // ---- the design's choices, found by walking the Start screen's and every choose screen's
    // design in every declared orientation ------------------------------------------------

    // Every choice button that sets a print and has a preview, in the screens' order.
    private static IEnumerable<StudioButtonElement> Buttons(StudioPreset preset) =>
        Designs(preset).SelectMany(design => design.Elements.OfType<StudioButtonElement>())
            .Where(button => button is { Action: "choose", Sets.Print: not null } &&
                button.Preview is not null);

    // The ids of the items the print and look option lists offer, deduplicated.
    private static IEnumerable<string> PrintItems(StudioPreset preset) => ItemsOf(preset, "print");
    private static IEnumerable<string> LookItems(StudioPreset preset) => ItemsOf(preset, "look");

    // One choice kind's item ids from every options element, deduplicated.
    private static IEnumerable<string> ItemsOf(StudioPreset preset, string choice) =>
        Designs(preset).SelectMany(design => design.Elements.OfType<StudioSmartElement>())
            .Where(box => box.Kind == "options" && box.Choice == choice)
            .SelectMany(box => box.Items).Distinct(StringComparer.Ordinal);

    /// <summary>
    /// One encoder is shared by every JPEG written here, so all pictures use the same quality.
    /// </summary>
    private static readonly JpegEncoder _jpeg = new() { Quality = 85 };

    private static IEnumerable<StudioDesign> Designs(StudioPreset preset)
    {
        var screens = preset.Screens;
        // The Start screen and every choose screen.
        var keys = new List<StudioScreenKey> { StudioScreenKey.Step("start") };
        keys.AddRange(screens.Choose.Select(screen => StudioScreenKey.ChooseScreen(screen.Id)));
        // A button or options element present in several orientations is met once per orientation.
        // Buttons with the same id overwrite one entry, and item ids are deduplicated.
        return keys.SelectMany(key => screens.DeclaredOrientations.Select(orientation => screens.Design(key, orientation)))
            .OfType<StudioDesign>();
    }

    // One choice button's picture: its print drawn with the button's preview photos (or the
    // empty picture when it has none) and the button's look, without glamour.
    private static async Task<string> FaceAsync(
        StudioPreset preset, StudioButtonElement button, string folder, CancellationToken ct)
    {
        // The file's name covers the print, its version, the look and the photos, so a change
        // to any of them makes a new picture.
        var print = preset.TryPrintFor(button.Sets.Print!)
            ?? throw new InvalidOperationException($"Its print {button.Sets.Print} isn't the design's.");
        // A button that sets no look is drawn in the color look, and that is the look its key
        // records.
        var lookId = button.Sets.Look ?? "color";
        var pictures = button.Preview!.AssetIds;
        // The photo ids are joined in order, so the same photos in another order make a different
        // file.
        var face = Path.Combine(folder, Key($"{print.Id}|{VersionOf(preset, print.Id)}|{lookId}|{string.Join(",", pictures)}") + ".jpg");
        // The content is fixed by the key, so an existing file is taken as it is. Because every
        // writer stages and then moves, a file under this name is always a finished one.
        if (File.Exists(face)) return face;
        // A button without preview photos still gets a full print, drawn with the one shared grey
        // picture.
        var paths = pictures.Count == 0
            ? new List<string>(1) { EmptyWindow(folder) }
            : pictures.Select(id => PhotoFor(preset, id)).ToList();
        // Written to a staging file first, then moved into place.
        var staging = face + ".tmp";
        await using (var stream = new FileStream(staging, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            await SessionComposing.ComposePrintAsync(preset, paths, CaptureLooks.FromWire(lookId),
                glamStrength: 0, stream, print.Id, ct).ConfigureAwait(false);
        }
        // Overwrite covers a file with this name appearing between the existence check and here.
        // Its content is the same by construction.
        File.Move(staging, face, overwrite: true);
        return face;
    }

    // One print's tile picture: the print drawn with the built-in sample people in the color
    // look, at TileScale of its own size.
    private static async Task<string> PrintTileAsync(
        StudioPreset preset, string printId, string folder, CancellationToken ct)
    {
        // An item naming a print the preset doesn't have throws, and its tile is logged and left
        // out.
        var print = preset.TryPrintFor(printId) ?? throw new InvalidOperationException("It isn't the design's.");
        IReadOnlyList<string> samplePeople = BuiltInStudioAssets.SamplePeople.Select(person => person.AssetId).ToList();
        // TileScale and the sample people's ids are part of the key, so changing either makes new
        // tiles and lets the old ones be deleted.
        var tile = Path.Combine(folder, Key($"print-tile|{print.Id}|{VersionOf(preset, print.Id)}|{TileScale}|{string.Join(",", samplePeople)}") + ".jpg");
        if (File.Exists(tile)) return tile;
        var request = SessionComposing.Print(preset, samplePeople.Select(id => PhotoFor(preset, id)).ToList(),
            CaptureLook.Color, glamStrength: 0, print.Id);
        var staging = tile + ".tmp";
        await using (var stream = new FileStream(staging, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            await Compositor.ComposeDesignPrintAsync(Scaled(request.Request, TileScale), stream, ct).ConfigureAwait(false);
        }
        File.Move(staging, tile, overwrite: true);
        return tile;
    }

    // One look's tile picture: the first built-in sample person, auto-oriented, with that look
    // applied and saved as a JPEG.
    private static async Task<string> LookTileAsync(
        string look, int glamStrength, string folder, CancellationToken ct)
    {
        var samplePerson = BuiltInStudioAssets.SamplePeople[0];
        // Only these looks take the glamour strength; the others are drawn at 0.
        var drawn = CaptureLooks.FromWire(look);
        // The strength goes into the key only where it changes the picture. Looks that ignore it
        // share one file whatever the preset's strength is.
        var strength = drawn is CaptureLook.Glam or CaptureLook.BlackAndWhiteGlam ? glamStrength : 0;
        var tile = Path.Combine(folder, Key($"look-tile|{CaptureLooks.ToWire(drawn)}|{strength}|{samplePerson.AssetId}") + ".jpg");
        if (File.Exists(tile)) return tile;
        // A missing sample person throws here, and the caller logs it and leaves this look out.
        using var image = await Image.LoadAsync<Rgba32>(BuiltInStudioAssets.Find(samplePerson.LogicalName)
            ?? throw new FileNotFoundException("Our first sample person isn't in this install."), ct).ConfigureAwait(false);
        image.Mutate(context => context.AutoOrient());
        CaptureLooks.Apply(image, drawn, strength);
        var staging = tile + ".tmp";
        await image.SaveAsJpegAsync(staging, _jpeg, ct).ConfigureAwait(false);
        File.Move(staging, tile, overwrite: true);
        return tile;
    }

    // A declared photo's file: the preset's own, else the built-in one; a missing one is an error.
    private static string PhotoFor(StudioPreset preset, string assetId)
    {
        var name = StudioFiles.AssetName(assetId);
        // The preset's own file takes precedence over a built-in one with the same name.
        return preset.Files.FileFor(name) ?? BuiltInStudioAssets.Find(name)
            ?? throw new FileNotFoundException($"Its photo {assetId} isn't on disk.");
    }

    // The design version of a print: the main print's, or the matching part's among the other
    // prints, or 0 when none matches.
    private static int VersionOf(StudioPreset preset, string printId) =>
        string.Equals(printId, preset.Files.Studio.Print.Id, StringComparison.Ordinal)
            ? preset.Files.Studio.Print.DesignVersion
            : preset.Files.Studio.Prints.FirstOrDefault(part => string.Equals(part.Id, printId, StringComparison.Ordinal))?.DesignVersion ?? 0;

    // The glamour strength the preset's take-photos step declares; 50 when there is none.
    private static int GlamStrengthOf(StudioPreset preset) =>
        (preset.Flow.Steps.FirstOrDefault(step => step.Kind == "take_photos")?.Settings as StudioTakePhotosSettings)?.GlamStrength
        ?? 50;

    // The request drawn at a fraction of its pixels — its size and every layer's box scaled, so
    // the picture keeps the print's proportions.
    private static DesignPrintRequest Scaled(DesignPrintRequest request, double scale) =>
        request with
        {
            Width = Math.Max(1, (int)Math.Round(request.Width * scale)),
            Height = Math.Max(1, (int)Math.Round(request.Height * scale)),
            Layers = request.Layers.Select(layer => layer with
            {
                Box = new RectangleF(
                    (float)(layer.Box.X * scale), (float)(layer.Box.Y * scale),
                    (float)(layer.Box.Width * scale), (float)(layer.Box.Height * scale)),
            }).ToList(),
        };

    // One grey picture the prints drawn without photos share.
    private static string EmptyWindow(string folder)
    {
        var path = Path.Combine(folder, EmptyName);
        if (!File.Exists(path))
        {
            // Written directly, not staged. It is reused by name only, and its content never
            // varies.
            using var image = new Image<Rgb24>(300, 200, Empty);
            image.SaveAsJpeg(path, _jpeg);
        }
        return path;
    }

    // A file-name key for what decides a picture's content: the first twelve bytes of its
    // SHA-256, in lower-case hex.
    private static string Key(string madeOf) =>
        Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(madeOf)).AsSpan()[..12]);
}
