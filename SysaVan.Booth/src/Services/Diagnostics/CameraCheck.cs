using System.Globalization;
using Microsoft.Extensions.Logging;
using SysaVan.Booth.Models;
using SysaVan.Booth.Services.Capture;
using SysaVan.Booth.Services.Compositing;

namespace SysaVan.Booth.Services.Diagnostics;

/// <summary>
/// The hardware check's camera body, driven the way a guest session drives it: found, live view,
/// three photos, a filmed video and a filmed boomerang, each a step of the report. What it takes
/// goes into the report folder.
/// </summary>
internal sealed class CameraCheck
{
    public const string FindStep = "Camera found";
    public const string LiveViewStep = "Live view";
    public const string PhotosStep = "Three photos";
    public const string VideoStep = "Video";
    public const string BoomerangStep = "Boomerang";

    /// <summary>The worker's launch (10 s at most) and a few connect tries after it.</summary>
    public static readonly TimeSpan FindWithin = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan LiveViewWithin = TimeSpan.FromSeconds(10);
    /// <summary>How long the live view is watched for new frames.</summary>
    public static readonly TimeSpan LiveViewFor = TimeSpan.FromSeconds(2);

    // Camera Check's test video and a session's filmed boomerang run these lengths.
    internal const int VideoMs = 3000;
    internal const int BoomerangMs = 1500;

    /// <summary>The staging name of everything the check shoots, cleared after each step.</summary>
    internal const string SessionId = "hardware-check";

    private static readonly TimeSpan _poll = TimeSpan.FromMilliseconds(100);

    private readonly ICameraControl _camera;
    private readonly Func<string, ILiveViewFrames> _openLiveView;
    private readonly TimeProvider _time;
    private readonly VideoClipComposer _clips;
    private readonly CameraSettings _settings;
    private readonly CaptureStaging _staging;
    private readonly ILogger<CameraCheck> _log;
    private ILiveViewFrames? _frames;

    public CameraCheck(
        ICameraControl camera,
        Func<string, ILiveViewFrames> openLiveView,
        TimeProvider time,
        VideoClipComposer clips,
        CameraSettings settings,
        CaptureStaging staging,
        ILogger<CameraCheck> log)
    {
        _camera = camera;
        _openLiveView = openLiveView;
        _time = time;
        _clips = clips;
        _settings = settings;
        _staging = staging;
        _log = log;
    }

    /// <summary>Starts the camera worker and waits for it to connect a body.</summary>
    public async Task<HardwareCheckStep> FindAsync(CancellationToken ct)
    {
        _camera.Start();
        // A crash loop or a worker of another version won't come right by waiting; no camera may,
        // when the body is still waking up.
        await WaitAsync(
            () => _camera.Status is { State: CameraState.Ready or CameraState.CrashLoop or CameraState.VersionMismatch },
            FindWithin, ct).ConfigureAwait(false);
        if (_camera.Status is { State: CameraState.Ready, Camera: { } camera })
        {
            return HardwareCheckStep.Passed(FindStep, string.Create(CultureInfo.InvariantCulture,
                $"{camera.Model}, serial {camera.Serial}, firmware {camera.Firmware}, battery {(camera.Battery is { } battery ? battery + "%" : "not reported")}"));
        }

        var now = _camera.Status;
        return HardwareCheckStep.Failed(FindStep, now.State switch
        {
            CameraState.NoCamera => "No camera answered" + (now.Problem is { } problem ? $" ({problem})" : "") + ": check it is on and plugged in by USB",
            CameraState.CrashLoop => "The camera program keeps stopping; the log says why",
            CameraState.VersionMismatch => "The camera program is another version than SysaVan: install SysaVan again",
            _ => $"The camera program didn't get ready within {FindWithin.TotalSeconds:0} s ({now.State})",
        });
    }

    /// <summary>Starts the live view and counts its frames for <see cref="LiveViewFor"/>.</summary>
    public async Task<HardwareCheckStep> LiveViewAsync(CancellationToken ct)
    {
        _camera.StartLiveView();
        await WaitAsync(() => _camera.Status.LiveView is not null, LiveViewWithin, ct).ConfigureAwait(false);
        if (_camera.Status.LiveView is not { } source)
        {
            return HardwareCheckStep.Failed(LiveViewStep, $"The camera didn't start its live view within {LiveViewWithin.TotalSeconds:0} s");
        }

        try
        {
            _frames ??= _openLiveView(source.MmfName);
        }
        catch (Exception e) when (e is IOException or PlatformNotSupportedException or UnauthorizedAccessException)
        {
            _log.LogWarning(e, "Hardware check: the live view {Name} can't be read", source.MmfName);
            return HardwareCheckStep.Failed(LiveViewStep, "The live view started but can't be read: " + e.Message);
        }

        var first = _frames.FrameNumber;
        await Task.Delay(LiveViewFor, _time, ct).ConfigureAwait(false);
        var frames = _frames.FrameNumber - first;
        return frames > 0
            ? HardwareCheckStep.Passed(LiveViewStep, string.Create(CultureInfo.InvariantCulture,
                $"{source.Width}x{source.Height}, {frames / LiveViewFor.TotalSeconds:0.#} frames a second"))
            : HardwareCheckStep.Failed(LiveViewStep, $"The live view stood still: no new frame in {LiveViewFor.TotalSeconds:0} s");
    }

    /// <summary>Three stills with the profile's shutter lead, copied to photo-1.jpg to photo-3.jpg.</summary>
    public async Task<HardwareCheckStep> PhotosAsync(string folder, CancellationToken ct)
    {
        if (_camera.Status is not { State: CameraState.Ready, Camera: { } camera })
        {
            return HardwareCheckStep.Failed(PhotosStep, "The camera went away");
        }

        var lead = _settings.For(camera.Model).LeadMs;
        var took = new List<string>();
        Directory.CreateDirectory(folder);
        try
        {
            for (var shot = 1; shot <= 3; shot++)
            {
                var started = _time.GetTimestamp();
                var result = await _camera.CaptureAsync(SessionId, shot, lead, ct).ConfigureAwait(false);
                if (result is not { Succeeded: true, StagingPath: { } staged })
                {
                    return HardwareCheckStep.Failed(PhotosStep, $"Photo {shot} failed ({result.Code})");
                }

                File.Copy(staged, Path.Combine(folder, $"photo-{shot}.jpg"), overwrite: true);
                took.Add(string.Create(CultureInfo.InvariantCulture, $"photo-{shot}.jpg in {_time.GetElapsedTime(started).TotalSeconds:0.0} s"));
            }
        }
        finally
        {
            _staging.ClearSession(SessionId);
        }

        return HardwareCheckStep.Passed(PhotosStep, string.Join(", ", took));
    }

    /// <summary>A filmed video made into video.mp4.</summary>
    public Task<HardwareCheckStep> VideoAsync(string folder, CancellationToken ct) =>
        FilmAsync(VideoStep, "video", VideoClipPurpose.Video, VideoMs, folder, ct);

    /// <summary>A filmed boomerang made into boomerang.mp4.</summary>
    public Task<HardwareCheckStep> BoomerangAsync(string folder, CancellationToken ct) =>
        FilmAsync(BoomerangStep, "boomerang", VideoClipPurpose.Boomerang, BoomerangMs, folder, ct);

    /// <summary>Stops the live view and the camera worker, which lets the body go.</summary>
    public async Task StopAsync()
    {
        _camera.StopLiveView();
        _frames?.Dispose();
        _frames = null;
        await _camera.StopAsync(CancellationToken.None).ConfigureAwait(false);
    }

    /// <summary>
    /// The camera readied for <paramref name="purpose"/> with the profile's movie values, filmed,
    /// made into an MP4 like a session's, and put back for photos whatever happened.
    /// </summary>
    private async Task<HardwareCheckStep> FilmAsync(
        string step, string purpose, VideoClipPurpose making, int maxMs, string folder, CancellationToken ct)
    {
        if (_camera.Status is not { State: CameraState.Ready, Camera: { } camera })
        {
            return HardwareCheckStep.Failed(step, "The camera went away");
        }

        var profile = _settings.For(camera.Model);
        try
        {
            var prepared = await _camera.PrepareMovieAsync(SessionId, purpose, CameraMovieValues.For(profile, purpose), ct).ConfigureAwait(false);
            if (!prepared.Succeeded)
            {
                return HardwareCheckStep.Failed(step, $"The camera couldn't get ready to film ({prepared.Code})");
            }

            var clip = await _camera.RecordAsync(SessionId, maxMs, ct).ConfigureAwait(false);
            if (clip is not { Succeeded: true, StagingPath: { } staged })
            {
                return HardwareCheckStep.Failed(step, $"The camera didn't film ({clip.Code})");
            }

            var file = purpose + ".mp4";
            Directory.CreateDirectory(folder);
            var made = await _clips.ComposeClipAsync(
                new VideoClipRequest(staged, making, TimeSpan.FromMilliseconds(clip.RecordedMs), CaptureLook.Color, Mount: profile.Mount),
                Path.Combine(folder, file), ct).ConfigureAwait(false);
            return made.Made
                ? HardwareCheckStep.Passed(step, string.Create(CultureInfo.InvariantCulture,
                    $"{file}: {made.Width}x{made.Height}, {made.Duration.TotalSeconds:0.0} s from {prepared.Fps:0.##} fps"))
                : HardwareCheckStep.Failed(step, $"The camera filmed {clip.RecordedMs} ms, but the clip couldn't be made: {made.Failure}");
        }
        finally
        {
            if (!await _camera.EndMovieAsync(CancellationToken.None).ConfigureAwait(false))
            {
                _log.LogWarning("Hardware check: the camera didn't say it was back for photos after the {Purpose}", purpose);
            }

            _staging.ClearSession(SessionId);
        }
    }

    /// <summary>Polls until <paramref name="done"/> or <paramref name="within"/> has passed.</summary>
    private async Task WaitAsync(Func<bool> done, TimeSpan within, CancellationToken ct)
    {
        var started = _time.GetTimestamp();
        while (!done() && _time.GetElapsedTime(started) < within)
        {
            await Task.Delay(_poll, _time, ct).ConfigureAwait(false);
        }
    }
}
