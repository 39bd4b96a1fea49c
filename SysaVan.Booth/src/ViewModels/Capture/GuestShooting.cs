using SysaVan.Booth.Models;
using SysaVan.Booth.Services.Capture;
using SysaVan.Booth.Services.Capture.Session;
using SysaVan.Booth.Services.Capture.Studio;
using SysaVan.Booth.Services.Compositing;

namespace SysaVan.Booth.ViewModels.Capture;

// What the guest can see on the shoot step, as an immutable value: the present tense of the
// capture engine plus the flow position plus the frame that flow can act on.
public sealed partial record GuestShooting(string StepKind, CaptureEngineState Engine, StudioTakePhotosSettings TakePhotos, StudioDesign? Print, int Shots, IReadOnlyList<int> ShotsToTake, bool CanRetakeOne) {
    /// <summary>
    /// Stands in before any shot exists; StepKind is null here, so step comparisons never match.
    /// </summary>
    public static readonly GuestShooting None = new(null!, CaptureEngineState.Idle, new StudioTakePhotosSettings(), null, 0, Array.Empty<int>(), false);

    // Share choice and the acceptance outcomes live outside the engine.
    public GuestSharing Share { get; init; } = GuestSharing.Waiting;

    // The frame the take engine put through.
    public CaptureLook Look { get; init; } = CaptureLook.Color;

    // The clip's aspect, from the camera's mount rather than the frame. Null until it is known.
    public double? ClipAspect { get; init; }

    // The TAKE's own capture - its photos film - read by its OWN savers, not today's switch.
    public bool Filmed { get; init; }

    // The take's mode makes a clip (boomerang, video, slow motion) rather than photos.
    public bool Films => StudioTakeModes.IsMoving(TakePhotos.Mode);

    // The clip's aspect when known, otherwise the aspect of the next shot's window.
    public double? LiveAspect => ClipAspect ?? WindowAspect(NextShot);

    // How long the take records.
    public TimeSpan RecordingLength => TimeSpan.FromMilliseconds(CaptureSessionEngine.RecordMs(TakePhotos.Mode, TakePhotos));

    // The film aspect for a mount, held as data so the geometry is provable without a camera.
    public static double ClipAspectFor(string mount) => CameraMounts.TurnOf(mount) is 90 or 270 ? 9.0 / 16.0 : 16.0 / 9.0;

    // The engine's current shot, else the first planned shot without a photo.
    public int NextShot => Engine.Shot ?? ShotsToTake.FirstOrDefault(shot => !Engine.Photos.ContainsKey(shot), ShotsToTake.Count > 0 ? ShotsToTake[0] : 1);

    // The aspect of the layout's window for that shot.
    public double? WindowAspect(int shot) => WindowAspectOf(Print, shot);

    public static double? WindowAspectOf(StudioDesign? print, int shot) {
        var artboard = print is null ? null : StudioArtboards.Find(print.Artboard);
        // Without a known artboard there is no scale for the box, so no aspect is reported.
        if (artboard is null) {
            return null;
        }

        // Ordering by shot makes the fallback the lowest-numbered window when no window matches
        // the shot.
        var windows = print!.Elements.OfType<StudioPhotoWindowElement>().OrderBy(window => window.Shot).ToList();
        var window = windows.FirstOrDefault(each => each.Shot == shot) ?? windows.FirstOrDefault();

        // Converts the window's box fractions to real proportions, e.g. a 0.5 by 0.25 box on a
        // 1800 by 1200 artboard gives 900/300 = 3.0.
        return window is null || (window.Box.W <= 0 || window.Box.H <= 0) ? null : window.Box.W * artboard.Width / (window.Box.H * artboard.Height);
    }

    /// <summary>
    /// Focusing only while counting down before a fire time is set; once FiresAt is known the line
    /// falls through.
    /// </summary>
    public bool Focusing => Engine is { Activity: CaptureActivity.Countdown, Focusing: true, FiresAt: null };

    // One fact, one line - the only line.
    public string? StatusLine(CaptureGuestCopy copy) {
        ArgumentNullException.ThrowIfNull(copy);

        // Focusing and reconnecting outrank any making line; the share status shows only on the
        // share step when nothing is being made.
        return Engine.Activity switch {
            CaptureActivity.Countdown when Focusing => copy.Focusing,
            CaptureActivity.Reconnecting => copy.ReconnectingCamera,
            _ => MakingLine(copy) is { } making ? making : StepKind == "share" ? Share.StatusLine(copy) : null
        };
    }

    // "Processing" for a composite and "Making your video" where a film is being assembled.
    public string? MakingLine(CaptureGuestCopy copy) {
        ArgumentNullException.ThrowIfNull(copy);

        return Engine.Activity switch {
            CaptureActivity.Processing => Films ? copy.MakingVideo : copy.Processing,
            CaptureActivity.Recording when Filmed => copy.MakingVideo,
            _ => null
        };
    }

    // A clip mode previews its clip; otherwise the first single for "photo_preview", else the print.
    public GuestPreview Preview(string kind) {
        var outputs = Engine.Outputs;
        var clipKind = ClipKindOf(TakePhotos.Mode);

        if (clipKind is not null) {
            // The clip is found by matching the role to the mode name.
            var clipPath = outputs.FirstOrDefault(output => output.Role == clipKind)?.Path;

            // Clips also carry the first photo, and report a failure once outputs are made but no
            // clip was saved.
            return new(
                null,
                clipPath,
                Engine.Photos.GetValueOrDefault(1),
                clipPath is null && Engine.OutputsMade)
            {
                VideoClip = clipKind != "boomerang",
                Sound = clipKind == "video" && TakePhotos.VideoSound && StepKind == "review"
            };
        }

        var print = outputs.FirstOrDefault(output => output.Role == "print");
        CaptureOutput? single = null;

        if (kind == "photo_preview") {
            single = outputs.Where(output => output.Role == "single").OrderBy(output => output.Number).FirstOrDefault();
        }

        // Falls back to the print for "photo_preview" without a single, and for every other kind.
        single ??= print;

        return single is null ? GuestPreview.None : new(single.Path, null, null, false);
    }

    private static string? ClipKindOf(string mode) => mode switch { "boomerang" => "boomerang", "video" => "video", "slowmo" => "slowmo", _ => null };
}
