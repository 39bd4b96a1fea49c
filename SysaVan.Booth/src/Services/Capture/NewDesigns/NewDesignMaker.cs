/*
 * Recomposes a guest's gallery photo with the event's current design. PhotoOf accepts a gallery
 * file only when its name and the capture-output register agree that it is a print or single of
 * this event. RemovedSessions and IsRemoved find sessions whose gallery files were removed.
 * StyleAsync resolves the design, singles mode and take-photos settings that ComposeAsync needs.
 * ComposeAsync rebuilds the photo from the session's raw shots, and SaveAsync writes the JPEG
 * under a name the gallery doesn't already hold.
 */
using Microsoft.Extensions.Logging;
using SysaVan.Booth.Services.Export;
using SysaVan.Booth.Services.Capture.Session;
using SysaVan.Booth.Services.Capture.Studio;
using SysaVan.Booth.Services.Compositing;
using SysaVan.Booth.Services.Storage;
using SysaVan.Booth.Services.Sync;

namespace SysaVan.Booth.Services.Capture.NewDesigns;

/// <summary>
/// Makes the new-design copies: tells which gallery photos are ours, finds the event's own design and how the guests' photos were styled,
/// composes a copy of a photo with that design, and writes it next to the guest's photo in the New designs folder.
/// </summary>
public sealed class NewDesignMaker : INewDesignMaker
{
    /// <summary>
    /// Singles mode from the manifest: "off" composes no singles, "overlay" puts the design's
    /// overlay on them, and any other value composes singles without an overlay.
    /// </summary>
    private const string SinglesOff = "off";
    private const string SinglesOverlay = "overlay";
    /// <summary>
    /// Prefix of the scratch file that SaveAsync writes before moving it to its final name.
    /// </summary>
    private const string TempPrefix = "_tmp-";

    private readonly ICaptureOutputRepository _outputs;
    private readonly ICaptureOutputWriter _sessions;
    private readonly IStudioDesignResolver _designs;
    private readonly ISyncManifestStore _manifests;
    private readonly IUploadQueueRepository _uploads;
    private readonly ILogger<NewDesignMaker> _log;

    public NewDesignMaker(
        ICaptureOutputRepository outputs,
        ICaptureOutputWriter sessions,
        IStudioDesignResolver designs,
        ISyncManifestStore manifests,
        IUploadQueueRepository uploads,
        ILogger<NewDesignMaker> log)
    {
        _outputs = outputs;
        _sessions = sessions;
        _designs = designs;
        _manifests = manifests;
        _uploads = uploads;
        _log = log;
    }

    /// <inheritdoc />
    public NewDesignPhoto PhotoOf(string eventId, string localMediaKey, string filePath)
    {
        // The name says which photo of the session it is; that has to agree with the register of which photo was saved for that session. A name
        // alone isn't taken on trust: a person's own drawing can be named like one of those photos.
        var parsed = NewDesign.SourceOf(Path.GetFileName(filePath));
        // The register is only consulted when the file name parses as a session photo.
        var output = parsed is null ? null : _outputs.FindOutput(filePath);
        // Rejects a file unless the register has it for this event, its role is print or single,
        // and that role matches the one the name claims.
        if (output is null
            || !string.Equals(output.EventId, eventId, StringComparison.Ordinal)
            || output.Role is not ("print" or "single")
            || !string.Equals(output.Role, parsed.Value.Role, StringComparison.Ordinal))
        {
            return null;
        }

        // Only singles carry a shot number, because a print covers the whole session.
        return new NewDesignPhoto(localMediaKey, filePath, output.Role, output.Role == "single" ? parsed.Value.Number : null, output.SessionId,
            output.AiStyle);
    }

    /// <inheritdoc />
    public IReadOnlySet<string> RemovedSessions(string eventId)
    {
        // Session ids are compared without regard to case.
        var removed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in _uploads.ListForExport(eventId))
        {
            // Skips files still in the gallery and files whose names NewDesign.RoleOf recognises,
            // so removing a copy doesn't mark its session as removed.
            if (!file.Removed || NewDesign.RoleOf(Path.GetFileName(file.FilePath)) is not null)
            {
                continue;
            }

            // Paths that SessionOf can't tie to a session are ignored.
            var session = EventExportPlan.SessionOf(file.FilePath);
            if (session is not null)
            {
                removed.Add(session);
            }
        }

        return removed;
    }

    /// <inheritdoc />
    public bool IsRemoved(NewDesignPhoto photo, IReadOnlySet<string> removed)
    {
        var session = EventExportPlan.SessionOf(photo.SourcePath);
        // A photo whose path has no session is never counted as removed.
        return session is not null && removed.Contains(session);
    }

    /// <inheritdoc />
    public async Task<NewDesignStyleResult> StyleAsync(string eventId, CancellationToken ct)
    {
        var choice = await _designs.ResolveOwnAsync(eventId, ct).ConfigureAwait(false);
        // When the design can't start, the guest is told why in one of two wordings: a problem
        // that mentions field pictures reads as "still being prepared", and anything else reads as
        // unusable.
        if (!choice.CanStart)
        {
            _log.LogWarning("New design: event {EventId}'s design can't be used ({Problem})", eventId, choice.Problem);
            // A design still being prepared is told apart from one that can't be used at all.
            var reason = choice.Problem?.Contains("field pictures", StringComparison.Ordinal) == true
                ? "The new design is still being prepared. Try again in a minute."
                : "The event's design can't be used.";
            return new NewDesignStyleResult.CantUse(reason);
        }

        var manifest = await _manifests.ReadAsync(eventId, ct).ConfigureAwait(false);
        // Without a take_photos step, or with settings of another type, default take-photos
        // settings are used.
        var takeStep = choice.Preset.Flow.Steps.FirstOrDefault(step => step.Kind == "take_photos");
        // No manifest or capture settings means singles are off.
        var singles = manifest?.Capture?.MakeSingles ?? SinglesOff;
        var takePhotos = takeStep?.Settings as StudioTakePhotosSettings ?? new StudioTakePhotosSettings();
        return new NewDesignStyleResult.Ready(new NewDesignStyle(choice.Preset, singles, takePhotos,
            manifest?.Capture is { } capture ? CaptureKindRules.TransformedKind(capture.AiSource) : "single"));
    }

    /// <inheritdoc />
    public async Task<NewDesignComposed> ComposeAsync(string watchFolder, NewDesignPhoto photo, NewDesignStyle style, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(photo);
        ArgumentNullException.ThrowIfNull(style);

        // Singles are refused outright when the event makes none; prints go on.
        if (photo.Role == "single" && string.Equals(style.MakeSingles, SinglesOff, StringComparison.Ordinal))
        {
            return new NewDesignComposed.NotMade("the event makes no single photos");
        }

        CaptureSessionRecord session;
        try
        {
            session = await _sessions.ReadSessionAsync(watchFolder, photo.SessionId, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            // Read failures get the same message as a missing session.
            _log.LogWarning(ex, "New design: couldn't read session {SessionId}", photo.SessionId);
            return new NewDesignComposed.NotMade("the raw photos aren't in the event's folder");
        }

        if (session is null)
        {
            return new NewDesignComposed.NotMade("the raw photos aren't in the event's folder");
        }

        // An unfinished session may lack shots, so it isn't composed.
        if (session.FinishedAt is null)
        {
            return new NewDesignComposed.NotMade("this session hasn't finished");
        }

        // A single uses only the shots whose number matches the photo, so Number 3 keeps the shots
        // with Shot == 3, while a print uses every shot.
        var frames = (photo.Role == "single"
                ? session.Shots.Where(shot => shot.Shot == photo.Number)
                : session.Shots)
            .Select(shot => Path.Combine(session.Folder, shot.File))
            .ToList();
        // No shots, or any shot file gone from disk, stops the compose.
        if (frames.Count == 0 || frames.Any(frame => !File.Exists(frame)))
        {
            return new NewDesignComposed.NotMade("the raw photos aren't in the event's folder");
        }

        // The event's design may have changed since the session; its print has to still be in it.
        if (photo.Role == "print" && style.Preset.TryPrintFor(session.PrintId) is null)
        {
            // The message depends on whether the print came from a Start button or was chosen by
            // the guest.
            return new NewDesignComposed.NotMade(session.StartButton is not null
                ? "its Start button's print is no longer in the design"
                : "the print its guest chose is no longer in the design");
        }

        var (look, lookNotSaved) = LookFor(session, style.TakePhotos);

        try
        {
            using var jpeg = new MemoryStream();
            if (photo.Role == "print")
            {
                var problems = await SessionComposing.ComposePrintAsync(
                        style.Preset, frames, SessionComposing.Look(look), style.TakePhotos.GlamStrength, jpeg, session.PrintId, ct)
                    .ConfigureAwait(false);
                // Missing parts are logged, but the print still counts as made.
                if (problems.Count > 0)
                {
                    _log.LogWarning("New design: {Photo}'s print left parts out: {Problems}", photo.SourcePath, string.Join("; ", problems));
                }
            }
            else
            {
                // An overlay is built only in "overlay" mode.
                var overlay = string.Equals(style.MakeSingles, SinglesOverlay, StringComparison.Ordinal)
                    ? SessionComposing.Overlay(style.Preset)
                    : null;
                // Only the first matching frame is composed for a single.
                var result = await Compositor.ComposeSingleAsync(
                        new SingleRequest(frames[0], SessionComposing.Look(look), overlay, style.TakePhotos.GlamStrength), jpeg, ct)
                    .ConfigureAwait(false);
                if (result.OverlayProblem is { } overlayProblem)
                {
                    _log.LogWarning("New design: {Photo} went without its overlay: {Problem}", photo.SourcePath, overlayProblem);
                }
            }

            // LookNotSaved comes from LookFor and tells the caller that a rebuild won't reproduce
            // the guest's look.
            return new NewDesignComposed.Made(jpeg.ToArray(), lookNotSaved);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation propagates; any other failure becomes NotMade.
            _log.LogWarning(ex, "New design: couldn't compose {Photo}", photo.SourcePath);
            return new NewDesignComposed.NotMade("something went wrong");
        }
    }

    /// <summary>The look a session's photos were coloured and glammed with, and whether it is the one the guest chose (and so wasn't written anywhere readable).</summary>
    internal static (string Look, bool NotSaved) LookFor(CaptureSessionRecord session, StudioTakePhotosSettings takePhotos)
    {
        // The choices recorded with the session come first.
        if (session.Choices is { } choices)
        {
            // Recorded choices win: their look, or the design's default if they name none, and the
            // look counts as saved.
            return (choices.Look ?? takePhotos.Look, false);
        }

        // A Start button with a look of its own: the session's look is the one it used.
        if (session.StartButton is { Look: not "guest_picks" } && session.Look is { } startButtonLook)
        {
            // A Start button with a fixed look means session.Look is that look.
            return (startButtonLook, false);
        }

        // The guest chose a look when a look_picker step exited with Next. If session.Look is then
        // missing, the design's default is used and NotSaved is true. For example, a picker exited
        // with Next and a null session.Look gives (takePhotos.Look, true).
        var guestChoseLook = session.Steps.Any(step => step.Kind == "look_picker" && step.Exit == CaptureStepExit.Next);
        return guestChoseLook && session.Look is { } sessionLook
            ? (sessionLook, false)
            : (takePhotos.Look, guestChoseLook);
    }

    /// <inheritdoc />
    public async Task<string> SaveAsync(string eventId, string watchFolder, NewDesignPhoto photo, byte[] jpeg, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrEmpty(eventId);
        ArgumentNullException.ThrowIfNull(photo);
        ArgumentNullException.ThrowIfNull(jpeg);

        // CreateDirectory also returns an existing folder, so repeated saves are fine.
        var folder = Directory.CreateDirectory(NewDesign.FolderOf(watchFolder)).FullName;

        // Names start at index 1 and count up while the upload register already has that path:
        // with 1 and 2 taken, the copy gets 3. Only the register is checked, so a file on disk
        // that isn't in the gallery is overwritten.
        var target = Path.Combine(folder, NewDesign.FileNameFor(Path.GetFileName(photo.SourcePath), 1));
        var counter = 2;
        while (IsInGallery(eventId, target))
        {
            target = Path.Combine(folder, NewDesign.FileNameFor(Path.GetFileName(photo.SourcePath), counter));
            counter++;
        }

        // A GUID keeps the scratch name unique, so concurrent saves don't collide.
        var temp = Path.Combine(folder, TempPrefix + Guid.NewGuid().ToString("N") + ".jpg");
        try
        {
            await File.WriteAllBytesAsync(temp, jpeg, ct).ConfigureAwait(false);
            // The move puts the whole JPEG at the target in one step, so the target never holds a
            // half-written file.
            File.Move(temp, target, overwrite: true);
            return target;
        }
        finally
        {
            // Runs when the write or the move failed, removing the leftover scratch file.
            if (File.Exists(temp))
            {
                TryDelete(temp);
            }
        }
    }

    private bool IsInGallery(string eventId, string path)
    {
        // The path is normalized the same way the register stores paths, so the lookup matches.
        return _uploads.TryGetByEventAndPath(eventId, CaptureOutputPaths.Normalize(path)) is not null;
    }

    private void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Delete failures are logged, not thrown, so they can't mask the exception that is
            // already leaving SaveAsync.
            _log.LogWarning(ex, "New design: couldn't remove {Path}", path);
        }
    }
}
