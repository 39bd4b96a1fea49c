using SysaVan.Booth.Models;
using SysaVan.Booth.Services.Capture.Flow;
using SysaVan.Booth.Services.Capture.Studio;

namespace SysaVan.Booth.Services.Capture.Session;

/// <summary>Session facts for later checking.</summary>
public sealed record CaptureSessionLog(
    string Mode,
    string? CameraModel,
    SyncCapture Config,
    IReadOnlyList<CaptureShotTiming> Shots,
    DateTimeOffset? FinishedAt = null,
    CaptureStudioSnapshot? Studio = null,
    IReadOnlyList<CaptureStepEntry>? Steps = null,
    string? Look = null,
    string? AiStyle = null,
    StudioChoiceSets? Choices = null,
    IReadOnlyList<CaptureChoiceTap>? Taps = null,
    CaptureClipLog? Clip = null,
    AiConsentRecord? AiConsent = null);
