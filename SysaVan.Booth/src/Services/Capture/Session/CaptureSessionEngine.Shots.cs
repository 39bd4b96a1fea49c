using System.Text.Json;
using Microsoft.Extensions.Logging;
using SysaVan.Booth.Models;
using SysaVan.Booth.Services.Capture.Flow;

namespace SysaVan.Booth.Services.Capture.Session;

// The camera's part of a session: one still, one filmed clip, the log before a take, and the keep.
public sealed partial class CaptureSessionEngine
{
    /// <summary>
    /// A still: the countdown runs to its zero, the camera fires with the profile's shutter lead,
    /// and the frame is kept as the session's next original, turned for the mount. A retake from
    /// the Quick View takes the same shot again.
    /// </summary>
    private async Task<ShotOutcome> ShootOneAsync(Run run, int shot, CameraSettings cameras, CancellationToken ct)
    {
        while (true)
        {
            if (_camera.Status is not { State: CameraState.Ready, Camera: { } camera }) return ShotOutcome.Lost;

            var profile = cameras.For(camera.Model);
            lock (_gate) run.Firing = shot;
            // The press goes out the lead early, so the shutter falls on the countdown's zero.
            var zero = await CountdownAsync(
                run, shot, TimeSpan.FromMilliseconds(profile.LeadMs), profile.FocusBeforeShot, ct).ConfigureAwait(false);
            var requestedAt = _time.GetUtcNow();
            var result = await _camera.CaptureAsync(run.Id, shot, profile.LeadMs, ct).ConfigureAwait(false);
            FiresAtZero(run, zero);
            if (result is not { Succeeded: true, StagingPath: { } staged })
            {
                _log.LogWarning("Capture: photo {Shot} of session {SessionId} failed ({Code})", shot, run.Id, result.Code);
                return Missed(run, result.Code, result.Retryable);
            }

            string kept;
            try
            {
                kept = await _outputs.KeepOriginalAsync(run.Output, run.NextFrame, staged, ct).ConfigureAwait(false);
                run.NextFrame++;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
            {
                _log.LogError(exception, "Capture: couldn't keep photo {Shot} of session {SessionId}", shot, run.Id);
                return ShotOutcome.Failed;
            }

            await MountAsync(run, kept, profile.Mount, ct).ConfigureAwait(false);
            run.CameraModel = camera.Model;
            var timing = new CaptureShotTiming(shot, Path.GetFileName(kept), requestedAt, result.ShutterAt, _time.GetUtcNow());
            lock (_gate)
            {
                run.Frames[shot] = new ShotFrame(shot, kept, timing);
                run.Firing = null;
                run.LostSince = null;
                run.Focusing = false;
            }

            Publish(run, CaptureActivity.Shot, shot, null);
            if (!await QuickViewAsync(run, shot, ct).ConfigureAwait(false)) return ShotOutcome.Taken;
            _log.LogInformation("Capture: session {SessionId} takes photo {Shot} again", run.Id, shot);
        }
    }

    /// <summary>
    /// A filmed shot: the camera gets ready to film the mode, the countdown runs to its zero, the
    /// recording runs its length (or until the guest stops it), and the clip is kept as an original.
    /// </summary>
    private async Task<ShotOutcome> FilmOneAsync(Run run, int shot, CameraSettings cameras, CancellationToken ct)
    {
        if (_camera.Status is not { State: CameraState.Ready, Camera: { } camera }) return ShotOutcome.Lost;

        var profile = cameras.For(camera.Model);
        var prepared = await PrepareAsync(run, cameras, ct).ConfigureAwait(false);
        if (!prepared.Succeeded) return Missed(run, prepared.Code, prepared.Retryable);

        // A filmed boomerang runs its fixed length; videos and slow motion may be stopped.
        var filming = new FilmingClip(RecordMs(run.Mode, run.Settings), canStop: !run.Boomerang);
        lock (_gate) run.Filming = filming;
        CameraClipResult clip;
        DateTimeOffset requestedAt;
        try
        {
            // The recording starts its lead early, so the clip begins at the countdown's zero.
            var zero = await CountdownAsync(run, shot, TimeSpan.FromMilliseconds(prepared.RecordLeadMs),
                FocusesBeforeFilming(profile), ct).ConfigureAwait(false);
            requestedAt = _time.GetUtcNow();
            clip = await RecordFromZeroAsync(run, shot, filming, zero, prepared.RecordLeadMs, ct).ConfigureAwait(false);
        }
        finally
        {
            lock (_gate) run.Filming = null;
        }

        if (clip is not { Succeeded: true, StagingPath: { } staged })
        {
            _log.LogWarning("Capture: the clip of session {SessionId} failed ({Code})", run.Id, clip.Code);
            return Missed(run, clip.Code, clip.Retryable);
        }

        string kept;
        try
        {
            kept = await _outputs.KeepOriginalAsync(run.Output, run.NextFrame, staged, ct).ConfigureAwait(false);
            run.NextFrame++;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            _log.LogError(exception, "Capture: couldn't keep the clip of session {SessionId}", run.Id);
            return ShotOutcome.Failed;
        }

        run.CameraModel = camera.Model;
        var timing = new CaptureShotTiming(shot, Path.GetFileName(kept), requestedAt, null, _time.GetUtcNow());
        lock (_gate)
        {
            run.Frames[shot] = new ShotFrame(shot, kept, timing,
                Clip: new FilmedClip(PurposeOf(run.Mode), clip.RecordedMs, prepared.Fps, profile.Mount));
            run.LostSince = null;
            run.Focusing = false;
        }

        return ShotOutcome.Taken;
    }

    /// <summary>The session's log as it stands, written before its take starts; the end writes it again.</summary>
    private async Task WriteLogBeforeTakeAsync(Run run, CancellationToken ct)
    {
        FlowSession session;
        lock (_gate) session = run.Last;
        try
        {
            await _outputs.WriteSessionLogAsync(run.Output, LogOf(run, session, null), ct).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            _log.LogError(exception, "Capture: couldn't write the log of session {SessionId} before its take", run.Id);
        }
    }

    /// <summary>
    /// Keeps the pending take once its outputs are made: the row is written again if it didn't
    /// land, the outputs move into the watch folder, and the AI print is recorded.
    /// </summary>
    private async Task KeepAsync(Run run)
    {
        if (run.Take is not { } take || run.TakeStatus != CaptureTakeStatus.Pending) return;

        // Keep waits for the outputs still being made.
        await run.Making.ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
        SaveRowAgain(run);
        CaptureKeepResult result;
        try
        {
            result = await _outputs.KeepAsync(run.Output, take).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                                              or InvalidOperationException or JsonException)
        {
            _log.LogError(exception, "Capture: couldn't keep take {Take} of session {SessionId}", take, run.Id);
            return;
        }

        if (!result.Kept)
        {
            // The writer keeps the rest on the next keep or the restart.
            _log.LogWarning("Capture: take {Take} of session {SessionId} is only partly kept", take, run.Id);
            return;
        }

        run.TakeStatus = CaptureTakeStatus.Kept;
        IReadOnlyList<CaptureOutput> kept;
        lock (_gate)
        {
            run.Kept = true;
            // The outputs as they now stand in the watch folder.
            kept = [.. run.Outputs
                .Where(output => output.KeptPath is not null && result.InRoot.Contains(output.KeptPath, StringComparer.Ordinal))
                .Select(output => output with { Path = output.KeptPath })];
        }

        RecordAiPrint(run, kept);
        PublishTake(run);
        _log.LogInformation("Capture: session {SessionId} kept take {Take}: {Count} output(s)", run.Id, take, kept.Count);
    }
}
