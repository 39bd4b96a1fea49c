/*
 * Immutable record bundling an event id, watch folder, SyncCapture value and optional AiKind,
 * which defaults to null.
 */
using SysaVan.Booth.Models;

namespace SysaVan.Booth.Services.Capture.Session;

public sealed record CaptureEventSetup(
    string EventId,
    string WatchFolder,
    SyncCapture Capture,
    string? AiKind = null);
