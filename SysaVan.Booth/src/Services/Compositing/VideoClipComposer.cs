using System.Diagnostics;
using System.IO;

using Microsoft.Extensions.Logging;

using SysaVan.Booth.Services.Media;

using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.Memory;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace SysaVan.Booth.Services.Compositing;

/// <summary>
/// Makes the MP4 by running ffmpeg over the clip the camera wrote: ffprobe says what the clip
/// really is, and the encode then lays the look's colours and the overlay over it.
/// </summary>
public sealed class VideoClipComposer : IVideoClipComposer, IDisposable
{
    /// <summary>The budget every encode gets before the clip's length is counted.</summary>
    public static readonly TimeSpan BaseTimeout = TimeSpan.FromSeconds(60);
    /// <summary>Headroom the budget grows by per second of clip, whatever the output.</summary>
    public static readonly TimeSpan TimeoutPerSecond = TimeSpan.FromSeconds(3);
    public static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// How many pixels the video overlay image may be off the clip's frame size and still be
    /// taken as made for it.
    /// </summary>
    private const int VideoPictureSlack = 1;

    /// <summary>How much of ffmpeg's standard error is kept for the log.</summary>
    private const int StderrTailChars = 4096;

    /// <summary>
    /// How long ffmpeg gets to die after it is killed.
    /// </summary>
    private static readonly TimeSpan _killWait = TimeSpan.FromSeconds(5);

    private static readonly PngEncoder _png = new()
    {
        ColorType = PngColorType.RgbWithAlpha,
        BitDepth = PngBitDepth.Bit8,
    };

    /// <summary>
    /// The look's colour square carries no transparency.
    /// </summary>
    private static readonly PngEncoder _haldPng = new()
    {
        ColorType = PngColorType.Rgb,
        BitDepth = PngBitDepth.Bit8,
    };
    private readonly ILogger<VideoClipComposer> _log;
    private readonly string _ffmpegPath;
    private readonly string _ffprobePath;
    private readonly string _workFolder;
    private readonly TimeSpan? _timeout;
    private readonly SemaphoreSlim _haldGate = new(1, 1);
    private readonly Dictionary<CaptureLook, string> _halds = [];

    /// <summary>
    /// Uses the bundled ffmpeg and ffprobe and a work folder under the temporary folder.
    /// </summary>
    public VideoClipComposer(ILogger<VideoClipComposer> log)
        : this(
            log,
            FfmpegProcess.BundledPath("ffmpeg.exe"),
            FfmpegProcess.BundledPath("ffprobe.exe"),
            Path.Combine(Path.GetTempPath(), "SysaVan", "clips")) { }

    /// <remarks>
    /// Internal so the tests can pick the tools, the folder and the encode's budget.
    /// </remarks>
    internal VideoClipComposer(
        ILogger<VideoClipComposer> log,
        string ffmpegPath,
        string ffprobePath,
        string workFolder,
        TimeSpan? timeout = null)
    {
        _log = log;
        _ffmpegPath = ffmpegPath;
        _ffprobePath = ffprobePath;
        _workFolder = workFolder;
        _timeout = timeout;
    }

    /// <summary>
    /// The budget for an encode : <see cref="BaseTimeout"/> plus
    /// <see cref="TimeoutPerSecond"/> for every second of the output clip, counted up.
    /// </summary>
    public static TimeSpan TimeoutFor(TimeSpan duration)
        => BaseTimeout + TimeoutPerSecond * Math.Ceiling(Math.Max(0, duration.TotalSeconds));

    /// <inheritdoc />
    public async Task<VideoClipResult> ComposeClipAsync(
        VideoClipRequest request,
        string outputPath,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentException.ThrowIfNullOrEmpty(outputPath);

        if (string.IsNullOrEmpty(request.Clip) || !File.Exists(request.Clip))
            return Failed($"the camera's clip is missing at {request.Clip}", outputPath);
        if (!File.Exists(_ffprobePath))
            return Failed($"ffprobe is missing at {_ffprobePath}", outputPath);
        if (!File.Exists(_ffmpegPath))
            return Failed($"ffmpeg is missing at {_ffmpegPath}", outputPath);

        var sw = Stopwatch.StartNew();

        var (probe, problem) = await ProbeAsync(request.Clip, ct).ConfigureAwait(false);
        if (probe is null)
            return Failed(problem!, outputPath);

        var (plan, refused) = VideoClipPlan.Of(request, probe);
        if (plan is null)
            return Failed(refused!, outputPath, probe);

        // A clip with no readable frame rate is reported as 0 fps in the warning, the log and the
        // result rather than failing.
        var cameraFps = probe.Rate?.Fps ?? 0;
        // Slow motion asked for with no slowdown in the plan and nothing baked in by the camera
        // still encodes; only a warning marks that it plays at normal speed.
        if (plan.Purpose == VideoClipPurpose.Slowmo && plan.Slowdown == 1 && !plan.BakedIn)
        {
            _log.LogWarning(
                "Slow motion at {Fps:0.###} fps that the camera didn't slow "
                + "({Seconds:0.###} s for {Recorded:0.###} s filmed): it plays as filmed",
                cameraFps,
                probe.Length.TotalSeconds,
                request.Recorded.TotalSeconds);
        }

        // Declared outside the try so the finally can remove the overlay file whether the encode
        // succeeds, fails or is cancelled.
        string? overlayPath = null;

        try
        {
            Directory.CreateDirectory(_workFolder);

            var colour = HaldLooks.ColourOf(request.Look);
            // A look with no colour gets no square and the encode runs without one.
            var hald = colour is { } look ? await HaldAsync(look, ct).ConfigureAwait(false) : null;
            var (overlay, overlayProblem) = await OverlayAsync(request.Overlay, plan.Width, plan.Height, ct)
                .ConfigureAwait(false);
            // An overlay that can't be made is not a failure: the clip is encoded without it and
            // the reason travels back in OverlayProblem.
            overlayPath = overlay;

            var encodeProblem = await EncodeAsync(plan, request.Clip, hald, overlayPath, outputPath, ct)
                .ConfigureAwait(false);
            if (encodeProblem is not null)
            {
                // A failed encode may leave a partial MP4 behind, so it is removed before the
                // failure is reported.
                TryDelete(outputPath);
                return Failed(encodeProblem, outputPath, probe);
            }

            _log.LogInformation(
                "Clip made in {Ms} ms: {Purpose} from {Width}x{Height} at {Fps:0.###} fps "
                + "({Seconds:0.###} s), x{Slowdown}{BakedIn}, {OutWidth}x{OutHeight} at {Rate}, "
                + "{Duration:0.###} s, sound {Sound}",
                sw.ElapsedMilliseconds,
                plan.Purpose,
                probe.Width,
                probe.Height,
                cameraFps,
                probe.Length.TotalSeconds,
                plan.Slowdown,
                plan.BakedIn ? " (slowed by the camera)" : string.Empty,
                plan.Width,
                plan.Height,
                plan.Rate,
                plan.Duration.TotalSeconds,
                plan.Sound);

            return new VideoClipResult(
                plan.Width,
                plan.Height,
                plan.Duration,
                cameraFps,
                plan.Slowdown,
                plan.Sound,
                OverlayProblem: overlayProblem);
        }
        catch (OperationCanceledException)
        {
            // A clip written for a session that no longer exists.
            TryDelete(outputPath);
            // Cancellation is rethrown rather than turned into a failure result, so the caller
            // sees the session was abandoned.
            throw;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                        or NotSupportedException or InvalidMemoryOperationException)
        {
            // The folder and the overlay are ours to write ; a file ffmpeg still holds
            // open is a refusal, not the application's fault.
            TryDelete(outputPath);
            return Failed(
                $"the clip's pictures can't be written ({ex.GetType().Name}: {ex.Message})",
                outputPath,
                probe);
        }
        finally
        {
            // The overlay file is made afresh for every clip, so it never outlives the call; the
            // look's square is kept for reuse.
            if (overlayPath is not null) TryDelete(overlayPath);
        }
    }

    /// <inheritdoc />
    public void Dispose() => _haldGate.Dispose();

    /// <summary>
    /// What ffprobe says the clip is, or why it couldn't be read.
    /// </summary>
    private async Task<(ClipProbe? Probe, string? Problem)> ProbeAsync(string clip, CancellationToken ct)
    {
        var probed = await FfmpegProcess.RunAsync(
            new FfmpegRun
            {
                Path = _ffprobePath,
                Arguments = ClipProbe.Arguments(clip),
                Timeout = ProbeTimeout,
                StderrTailChars = StderrTailChars,
                ReadStdout = true,
            },
            ct).ConfigureAwait(false);

        if (probed.End == FfmpegEnd.NotStarted)
            return (null, $"ffprobe couldn't start ({probed.StartFailure!.Message})");
        if (probed.End == FfmpegEnd.TimedOut)
            return (null, FormattableString.Invariant($"ffprobe took longer than {ProbeTimeout.TotalSeconds:0.#} s and was stopped"));
        if (probed.ExitCode != 0)
            return (null, FormattableString.Invariant($"ffprobe can't read the clip (exit {probed.ExitCode}): {probed.StderrTail.Trim()}"));

        var probe = ClipProbe.Parse(probed.Stdout);
        return probe is not null ? (probe, null) : (null, "the clip has no video");
    }

    /// <summary>Runs the encode, or says why it didn't (<c>null</c> when it did).</summary>
    private async Task<string?> EncodeAsync(
        VideoClipPlan plan,
        string clip,
        string? hald,
        string? overlay,
        string outputPath,
        CancellationToken ct)
    {
        // A budget passed to the constructor replaces the length-based one for every encode.
        var budget = _timeout ?? TimeoutFor(plan.Duration);
        var encoded = await FfmpegProcess.RunAsync(
            new FfmpegRun
            {
                Path = _ffmpegPath,
                Arguments = plan.Arguments(clip, hald, overlay, outputPath),
                Timeout = budget,
                StderrTailChars = StderrTailChars,
                BelowNormalPriority = true,
                WaitAfterKill = _killWait,
            },
            ct).ConfigureAwait(false);

        if (encoded.End == FfmpegEnd.NotStarted)
            return $"ffmpeg couldn't start ({encoded.StartFailure!.Message})";
        if (encoded.End == FfmpegEnd.TimedOut)
            return FormattableString.Invariant($"ffmpeg took longer than {budget.TotalSeconds:0.#} s and was stopped");
        if (encoded.ExitCode != 0)
            return FormattableString.Invariant($"ffmpeg failed (exit {encoded.ExitCode}): {encoded.StderrTail.Trim()}");

        // A clean exit with nothing written means the muxer died without a word for it.
        var output = new FileInfo(outputPath);
        return output.Exists && output.Length > 0 ? null : "ffmpeg exited without writing the MP4";
    }

    /// <summary>
    /// The look's square, written once per colour mode and reused while the file is there.
    /// </summary>
    /// <remarks>
    /// The square is a picture of the look and of nothing else, so two clips shot in one
    /// colour mode do not need a file each : the file is always <c>hald{n}-{look}.png</c>.
    /// </remarks>
    private async Task<string> HaldAsync(CaptureLook look, CancellationToken ct)
    {
        // One gate for all looks, so two clips in the same look never write the same square at
        // once.
        await _haldGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // The cached path is checked on disk because the temporary folder can be emptied while
            // the booth runs; a vanished file is written again.
            if (_halds.TryGetValue(look, out var known) && File.Exists(known)) return known;

            var path = Path.Combine(
                _workFolder,
                $"hald{VideoClipPlan.HaldLevel}-{CaptureLooks.ToWire(look)}.png");
            // A name of its own, rather than a shared .png.tmp, and the file is never read
            // back (ffmpeg gets the finished one).
            var temporary = $"{path}.{Guid.NewGuid():N}.tmp";
            try
            {
                using (var square = HaldLooks.Of(look))
                    await square.SaveAsPngAsync(temporary, _haldPng, ct).ConfigureAwait(false);
                File.Move(temporary, path, overwrite: true);
            }
            finally
            {
                // After a successful move the temporary name no longer exists, so this only
                // removes what a failed save left behind.
                TryDelete(temporary);
            }

            _halds[look] = path;
            return path;
        }
        finally
        {
            _haldGate.Release();
        }
    }

    /// <summary>
    /// The PNG the encoder draws over the clip, or the reason there is none.
    /// </summary>
    /// <remarks>
    /// The video overlay image of the clip's shape is scaled onto the clip ; without one, the
    /// photo overlay of the clip's orientation is fitted inside the clip with nothing cut off.
    /// </remarks>
    private async Task<(string? Path, string? Problem)> OverlayAsync(
        FlattenedOverlay? overlay,
        int width,
        int height,
        CancellationToken ct)
    {
        if (overlay is null) return (null, null);

        // A square clip counts as landscape.
        var upright = height > width;

        Image<Rgba32>? laid = null;
        var fromVideo = upright ? overlay.Video9x16 : overlay.Video16x9;
        if (fromVideo is not null)
        {
            var (picture, problem) = await LoadAsync(fromVideo, "video overlay", ct).ConfigureAwait(false);
            // The right shape, to a pixel or so.
            var shaped = picture is not null
                && Math.Abs(picture.Width - (upright ? VideoClipPlan.ShortSide : VideoClipPlan.LongSide)) <= VideoPictureSlack
                && Math.Abs(picture.Height - (upright ? VideoClipPlan.LongSide : VideoClipPlan.ShortSide)) <= VideoPictureSlack;
            if (picture is not null && !shaped)
            {
                problem = $"the video overlay image is {picture.Width}x{picture.Height}, "
                    + $"not {(upright ? VideoClipPlan.ShortSide : VideoClipPlan.LongSide)}x{(upright ? VideoClipPlan.LongSide : VideoClipPlan.ShortSide)}";
                // A wrong-shaped picture is released here and the photo overlay is tried next; its
                // reason is only logged unless that also fails.
                picture.Dispose();
                picture = null;
            }

            if (picture is null)
                _log.LogWarning("Clip: {Problem}; the photo overlay is fitted inside the clip instead", problem);
            else
            {
                // Once its shape is accepted the picture is stretched to the clip exactly, so a
                // 1280x720 clip gets a 1920x1080 overlay scaled down to 1280x720.
                if (picture.Width != width || picture.Height != height)
                    picture.Mutate(c => c.Resize(width, height));
                laid = picture;
            }
        }

        if (laid is null)
        {
            var photo = upright ? overlay.Portrait : overlay.Landscape;
            if (photo is null)
                return (null, upright
                    ? "there is no overlay picture for an upright clip"
                    : "there is no overlay picture for a landscape clip");

            var (loaded, loadProblem) = await LoadAsync(photo, "overlay", ct).ConfigureAwait(false);
            // When the photo overlay can't be loaded, its reason replaces any earlier one about
            // the video overlay.
            if (loaded is null) return (null, loadProblem);

            using (loaded)
                laid = Fitted(loaded, width, height);
        }

        // A fresh name per clip, so clips composed at the same time never share an overlay file.
        var path = Path.Combine(_workFolder, $"overlay-{Guid.NewGuid():N}.png");
        try
        {
            using (laid)
                await laid.SaveAsPngAsync(path, _png, ct).ConfigureAwait(false);
        }
        catch
        {
            // A half-written overlay is removed before the exception reaches the caller's catch.
            TryDelete(path);
            throw;
        }

        return (path, null);
    }

    /// <summary>
    /// The picture scaled to fit inside <paramref name="width"/>x<paramref name="height"/>
    /// with nothing cut off, centred on a transparent canvas of that size.
    /// </summary>
    internal static Image<Rgba32> Fitted(Image<Rgba32> picture, int width, int height)
    {
        // The smaller ratio keeps the whole picture inside. Example: 1200x1800 into 1920x1080
        // gives min(1.6, 0.6) = 0.6, so 720x1080 at x = 600.
        var scale = Math.Min((double)width / picture.Width, (double)height / picture.Height);
        // Clamped so rounding never gives 0 pixels or spills past the canvas.
        var fittedWidth = Math.Clamp((int)Math.Round(picture.Width * scale), 1, width);
        var fittedHeight = Math.Clamp((int)Math.Round(picture.Height * scale), 1, height);

        using var resized = picture.Clone(c => c.Resize(fittedWidth, fittedHeight));
        // A new canvas starts fully transparent, so the bars around the fitted picture show the
        // clip through.
        var canvas = new Image<Rgba32>(width, height);
        canvas.Mutate(c => c.DrawImage(
            resized,
            new Point((width - fittedWidth) / 2, (height - fittedHeight) / 2),
            1f));
        return canvas;
    }

    /// <summary>
    /// A picture the overlay named, or why it can't be read : the file is gone, or the bytes
    /// are not an image. Both are the overlay's problem, not the clip's.
    /// </summary>
    private static async Task<(Image<Rgba32>? Image, string? Problem)> LoadAsync(
        string path,
        string what,
        CancellationToken ct)
    {
        try
        {
            return (await Image.LoadAsync<Rgba32>(path, ct).ConfigureAwait(false), null);
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            return (null, $"the {what} image is missing");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                        or ImageFormatException or NotSupportedException
                                        or InvalidMemoryOperationException)
        {
            return (null, $"the {what} image can't be read ({ex.GetType().Name}: {ex.Message})");
        }
    }

    private VideoClipResult Failed(string failure, string outputPath, ClipProbe? probe = null)
    {
        _log.LogWarning("CAPTURE_CLIP_FAILED {Failure} ({Path})", failure, outputPath);
        // A failed result always has zero size and length, a slowdown of 1 and no sound; the frame
        // rate is kept when the probe got that far.
        return new VideoClipResult(0, 0, TimeSpan.Zero, CameraFps: probe?.Rate?.Fps ?? 0,
            Slowdown: 1, Sound: false, OverlayProblem: null, Failure: failure);
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        // The temporary folder's own cleanup is the fallback for a file locked for a moment.
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
