using System;
using System.Collections.Generic;
using SysaVan.CameraWorker.Ipc;

namespace SysaVan.Booth.Services.Capture;

/// <summary>
/// What a Booth's capture card shows: whether it is open, a guest in a
/// session, a break's end, whether a session can start, today's sessions,
/// the camera, whether guest screens are previewing, and the offered modes.
/// </summary>
public sealed record CaptureCardState(
    bool Open,
    bool InSession,
    DateTimeOffset? ClosedUntil,
    bool CanStart,
    int SessionsToday,
    CameraStatus Camera,
    bool Previewing = false,
    IReadOnlyList<string>? Modes = null);
