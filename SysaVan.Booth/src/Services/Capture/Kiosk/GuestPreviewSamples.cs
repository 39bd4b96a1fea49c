using Microsoft.Extensions.Logging;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Drawing;
using SixLabors.ImageSharp.Drawing.Processing;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using SysaVan.Booth.Services.Capture.Flow;
using SysaVan.Booth.Services.Capture.Session;
using SysaVan.Booth.Services.Capture.Studio;
using SysaVan.Booth.Services.Compositing;

namespace SysaVan.Booth.Services.Capture.Kiosk;

/// <summary>The service-to-service guest preview (§8.6.1): the Settings Preview, seen the way the
/// guest would live it — composed by the same services the session uses, not filmed off a screen.
/// The service has no camera in test mode, so its photos are <c>sample-NN.jpg</c> frames composed
/// here (a gradient light behind two figures); the print is the preset's composition over them.
/// They live in a folder of their own (<c>Settings.CaptureSamplesPath\preview</c>), each preview
/// rebuilding it — the service sweeps it away when a session begins, and at its start and exit.</summary>
public sealed record GuestPreviewSamples(string Folder, IReadOnlyDictionary<int, string> Photos, string Print)
{
    // The composited print's JPEG setting — Settings (the service's own) carries none. And the stage frame.
    static readonly JpegEncoder _jpeg = new() { Quality = 85 };
    public const int PhotoWidth = 1500, PhotoHeight = 1000;

    // Each frame's light — a gradient lit a little differently every shot, and the two figures
    // in soft cream. Real shots differ; the preview's should.
    static readonly (Rgba32 Right, Rgba32 Left)[] _lights =
    [
        (new Rgba32(94, 84, 168), new Rgba32(32, 26, 66)),    // violet into the wall's night
        (new Rgba32(46, 150, 160), new Rgba32(16, 54, 66)),   // teal into deep green
        (new Rgba32(214, 108, 136), new Rgba32(74, 30, 52)),  // coral into plum
        (new Rgba32(222, 168, 74), new Rgba32(86, 52, 24)),   // gold into amber
    ];
    static readonly Color _figure = Color.FromPixel(new Rgba32(255, 236, 220, 150));

    /// <summary>A figure's horizontal centre, as a share of the frame — two figures,
    /// evenly spread.</summary>
    static readonly float[] _figures = [0.41f, 0.59f];

    /// <summary>The preview's outputs as a session lists them: the print, and the first shot on its own.</summary>
    public IReadOnlyList<CaptureOutput> Outputs =>
    [
        new CaptureOutput("print", null, Print, Print),
        new CaptureOutput("single", 1, Photos[1], Photos[1]),
    ];

    /// <summary>Composes one preview's samples: <paramref name="preset"/>'s shot count worth of
    /// photos (per its <c>take_photos</c> step) into <paramref name="folder"/>,
    /// as the batch print over them (its grid, its look). The folder is created, and is the caller's
    /// to remove — <see cref="Remove"/>.</summary>
    public static async Task<GuestPreviewSamples> MakeAsync(StudioPreset preset, string folder, ILogger log)
    {
        ArgumentNullException.ThrowIfNull(preset);
        ArgumentException.ThrowIfNullOrEmpty(folder);
        ArgumentNullException.ThrowIfNull(log);
        // A preset with no take_photos step still composes, using default capture settings.
        var settings = preset.Flow.Steps.FirstOrDefault(step => step.Kind == "take_photos")?.Settings
            as StudioTakePhotosSettings ?? new();

        // The count the preset's capture needs — a paper on it, the shot count in its place.
        var photos = FlowRunner.PhotosPerSession(settings, Math.Max(1, preset.Print.Shots));
        Directory.CreateDirectory(folder);
        var paths = new Dictionary<int, string>();
        var frames = new List<string>();
        // Shots are numbered from 1, so Photos[1] always exists for the "single" output, since at
        // least one shot is asked for.
        for (var shot = 1; shot <= photos; shot++)
        {
            using var photo = Photo(shot);
            // The two-digit name keeps the files in shot order up to 99; shot 100 and above get
            // three digits.
            var path = Path.Combine(folder, $"sample-{shot:00}.jpg");
            photo.SaveAsJpeg(path, _jpeg);
            paths[shot] = path;
            frames.Add(path);
        }

        var print = Path.Combine(folder, "sample-print.jpg");
        IReadOnlyList<string> problems;
        // FileMode.Create truncates a print left over from an earlier preview in the same folder.
        await using (var stream = new FileStream(print, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            // Glam strength is zero here, and the print is written straight into the open stream.
            problems = await SessionComposing.ComposePrintAsync(preset, frames,
                CaptureLooks.FromWire(settings.Look), glamStrength: 0, stream, ct: default).ConfigureAwait(false);
        }
        // Missing parts only warn; the preview still returns a print with whatever was composed.
        if (problems.Count > 0)
            log.LogWarning("Capture: the preview's sample print left parts out: {Problems}", string.Join("; ", problems));

        return new GuestPreviewSamples(folder, paths, print);
    }

    /// <summary>Sweeps every preview's samples — the service clears <c>…\preview</c> when a session begins
    /// (§8.6.1), so the only frames in it then are the guest's own captures.</summary>
    public static void SweepAll(string root, ILogger log)
    {
        ArgumentNullException.ThrowIfNull(log);
        try
        {
            // A missing root means there is nothing to sweep, and it isn't treated as an error.
            if (!Directory.Exists(root)) return;
            // Only subfolders are removed; loose files directly under root stay.
            foreach (var folder in Directory.EnumerateDirectories(root))
                Remove(folder, log);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            log.LogDebug(ex, "Capture: couldn't look for the preview's leftover samples in {Folder}", root);
        }
    }

    /// <summary>Removes this preview's samples (before the next one rebuilds them, and at its end).</summary>
    public void Sweep(ILogger log)
    {
        ArgumentNullException.ThrowIfNull(log);
        Remove(Folder, log);
    }

    static void Remove(string folder, ILogger log)
    {
        try
        {
            // Recursive delete takes the print and every sample together; a folder that is already
            // gone is skipped quietly.
            if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            log.LogDebug(ex, "Capture: couldn't remove the preview's samples in {Folder}", folder);
        }
    }

    /// <summary>One preview sample's photo — a gradient light (a little differently lit each shot)
    /// behind two figures in soft cream: the Settings Preview stage's composited frame
    /// (§8.9.1, §8.6.1).</summary>
    static Image<Rgb24> Photo(int shot)
    {
        // Shots beyond the four lights wrap around, so shot 5 gets the first light again; shot is
        // 1-based, which is why 1 is subtracted.
        var (right, left) = _lights[(shot - 1) % _lights.Length];
        var frame = new Image<Rgb24>(PhotoWidth, PhotoHeight);
        // The gradient runs top to bottom, from the "Right" colour at the top edge to the "Left"
        // colour at the bottom; the names don't describe its direction.
        var light = new LinearGradientBrush(new PointF(0, 0), new PointF(0, PhotoHeight),
        GradientRepetitionMode.None, new ColorStop(0, Color.FromPixel(right)), new ColorStop(1, Color.FromPixel(left)));
        var figure = new SolidBrush(_figure);
        frame.Mutate(c => c.Paint(canvas =>
        {
            canvas.Fill(light);
            foreach (var at in _figures)
            {
                var x = PhotoWidth * at;
                // Heads sit at 40% of the height, 400 px down; with the figure colour's alpha of
                // 150 they blend softly into the light behind.
                canvas.Fill(figure, new EllipsePolygon(x, PhotoHeight * 0.40f, 130));
                // The body ellipse is centred just below the bottom edge (1020 of 1000 px) and
                // spans 740 px in height, so only its upper part shows, like shoulders rising into
                // the frame.
                canvas.Fill(figure, new EllipsePolygon(x, PhotoHeight * 1.02f, 300, 740));
            }
        }));
        return frame;
    }
}
