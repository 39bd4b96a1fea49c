using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SysaVan.CameraWorker.Ipc;

namespace SysaVan.Booth.Services.Capture;

/// <summary>
/// The status words and sentences shown for a Booth's capture card: the
/// guest screen's state, today's sessions, the camera and the films it
/// serves.
/// </summary>
public static class CaptureCardLines
{
    public const string GuestScreenOff = "Booth off";

    public const string GuestScreenReady = "Booth ready";

    public const string GuestScreenCantStart = "Booth can't start";

    public const string GuestInSession = "Guest in a session";

    public const string PreviewingGuestScreens = "Previewing guest screens";

    public const string CameraReady = "Camera ready";

    public const string CameraCantFocus = "Camera can't focus";

    public const string VideoReady = "Video: ready";

    public const string SlowmoReady = "Slow motion: ready";

    public const string Slowmo4x = "Slow motion: 4× (120 fps)";

    public const string Slowmo2x = "Slow motion: 2× (60 fps)";

    public const string WordOff = "Off";

    public const string WordReady = "Ready";

    public const string WordCantStart = "Can't start";

    public const string WordPreviewing = "Previewing";

    public const string WordOnABreak = "On a break";

    public const string ClockFormat = "h:mm tt";

    /// <summary>
    /// The card's full sentence: the guest screen's line, then today's
    /// sessions, the camera and its films.
    /// </summary>
    public static string For(CaptureCardState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        return string.Join(" · ", [GuestScreen(state), .. SessionsAndCamera(state)]);
    }

    /// <summary>
    /// The card's one word for the state: off, a guest in a session,
    /// previewing, on a break, can't start, else ready.
    /// </summary>
    public static string Word(CaptureCardState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        // Checks run in the same order as GuestScreen, so the word and the line never disagree: a
        // guest in a session outranks previewing, and both outrank a break.
        return !state.Open ? WordOff
            : state.InSession ? GuestInSession
            : state.Previewing ? WordPreviewing
            : state.ClosedUntil is not null ? WordOnABreak
            : !state.CanStart ? WordCantStart
            : WordReady;
    }

    /// <summary>
    /// What <see cref="Word"/> alone can't say: sessions, the camera and its
    /// films, led by the break's end while on a break.
    /// </summary>
    public static string Detail(CaptureCardState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        List<string> parts = SessionsAndCamera(state);
        // Testing the word and not just ClosedUntil keeps the break's end out while off, in a
        // session or previewing, where a stale ClosedUntil may still be set.
        if (Word(state) == WordOnABreak
            && state.ClosedUntil is { } closedUntil)
        {
            // The invariant culture keeps the AM/PM marker in English, so a 14:05 end reads "Until
            // 2:05 PM" on any machine.
            parts.Insert(0, "Until " + closedUntil.ToString(
                ClockFormat, CultureInfo.InvariantCulture));
        }

        return string.Join(" · ", parts);
    }

    /// <summary>
    /// The guest screen's status line: off, a guest in a session,
    /// previewing, on a break until its time, can't start, else ready.
    /// </summary>
    public static string GuestScreen(CaptureCardState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        if (!state.Open)
        {
            return GuestScreenOff;
        }

        if (state.InSession)
        {
            return GuestInSession;
        }

        if (state.Previewing)
        {
            return PreviewingGuestScreens;
        }

        // A set ClosedUntil wins over CanStart, so a booth on a break never shows "Booth can't
        // start".
        return state.ClosedUntil is { } closedUntil
            ? "On a break until " + closedUntil.ToString(
                ClockFormat, CultureInfo.InvariantCulture)
            : !state.CanStart ? GuestScreenCantStart
            : GuestScreenReady;
    }

    /// <summary>
    /// Today's sessions, then the camera and its films when the camera has
    /// a line of its own.
    /// </summary>
    private static List<string> SessionsAndCamera(CaptureCardState state)
    {
        // The sessions count always leads, so the list is never empty and Detail has text even
        // without a camera line.
        List<string> parts = [Sessions(state.SessionsToday)];
        string? camera = Camera(state.Camera);
        // Films are skipped whenever the camera has no line of its own, as when it isn't ready or
        // has no card, so film lines never appear without a camera line before them.
        if (camera is not null)
        {
            parts.Add(camera);
            // A null mode list counts as no modes offered, which yields no film lines.
            parts.AddRange(Films(state.Camera, state.Modes ?? []));
        }

        return parts;
    }

    /// <summary>
    /// The film lines for a ready, movie-capable camera that reports a movie
    /// state: "Video: ready" when video is offered and runs; slow motion by
    /// its frame rate when offered and it runs. Empty otherwise.
    /// </summary>
    public static IEnumerable<string> Films(
        CameraStatus status, IReadOnlyCollection<string> modes)
    {
        ArgumentNullException.ThrowIfNull(status);
        ArgumentNullException.ThrowIfNull(modes);
        // Every condition must hold, and the movie state must be present, for any film line to be
        // offered.
        if (status is not
            {
                State: CameraState.Ready,
                Camera: { Capabilities.Movie: true },
            }
            || status.Movie is not { } movie)
        {
            yield break;
        }

        // Mode rules come from the status with no accessory, so a mode offered here still shows
        // only if that status alone lets it run.
        CameraModes can = CameraModeRules.For(status, videoClips: false);
        if (modes.Contains("video") && CameraModeRules.Runs(can, "video"))
        {
            yield return VideoReady;
        }

        if (modes.Contains("slowmo") && CameraModeRules.Runs(can, "slowmo"))
        {
            // The higher rate is checked first: 120 fps or more shows 4×, 60 to 119 shows 2×, and
            // anything lower shows plain ready.
            yield return movie.SlowmoFps switch
            {
                >= 120 => Slowmo4x,
                >= 60 => Slowmo2x,
                _ => SlowmoReady,
            };
        }
    }

    /// <summary>
    /// Only exactly one takes the singular; zero and negative counts read "sessions".
    /// </summary>
    public static string Sessions(int count) => count == 1
        ? "1 session today"
        : string.Create(
            CultureInfo.InvariantCulture, $"{count} sessions today");

    /// <summary>
    /// The camera's line&#160;— <c>null</c> when the camera isn't ready or
    /// has no card; otherwise a focus problem, or ready with its battery
    /// when known.
    /// </summary>
    public static string? Camera(CameraStatus status)
    {
        ArgumentNullException.ThrowIfNull(status);
        // A missing card hides the camera line altogether, even though the state is ready.
        return status.State != CameraState.Ready || status.Problem == "noCard"
            ? null
            : status.Problem == "focusFailed"
                ? CameraCantFocus
                : status.Camera?.Battery is { } battery
                    ? string.Create(
                        CultureInfo.InvariantCulture,
                        $"Camera ready, battery {battery}%")
                    : CameraReady;
    }
}
