namespace SysaVan.Booth.Services.Capture;

/// <summary>
/// One step of a capture run: the step and its kind, when it was entered, how it was
/// left, how long it took, and an optional outcome.
/// </summary>
public sealed record CaptureStepEntry(
    string Step,
    string Kind,
    DateTimeOffset EnteredAt,
    CaptureStepExit Exit,
    long DurationMs,
    string? Outcome = null);

/// <summary>
/// One shot's timings: when it was asked for, when the shutter closed and when its file
/// landed. Each moment is null when the run moved on without one.
/// </summary>
public sealed record CaptureShotTiming(
    int Shot,
    string File,
    DateTimeOffset? RequestedAt,
    DateTimeOffset? ShutterAt,
    DateTimeOffset? SavedAt);
