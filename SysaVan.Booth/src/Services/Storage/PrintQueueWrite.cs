using System.Collections.Generic;

namespace SysaVan.Booth.Services.Storage;

/// <summary>
/// Writable print-queue fields, the CaptureStore-owned slice of CaptureMeta
/// (the same single-writer split capture_meta has: the
/// PrintingTab decides *when* and pushes these through the
/// IStorageService.CaptureStore.UpdateMeta seam so nothing writes the file
/// directly). Null means leave-unchanged, like every other UpdateMeta
/// slice; to clear the auto-queue marker pass the ids with AutoQueued
/// false, or BoothCaptureStore.ClearPrintQueueMarkers (also reachable as
/// IStorageService.CaptureStore.ClearPrintQueueMarkers).
/// </summary>
public sealed record PrintQueueWrite(
    IReadOnlyList<long>? JobIds,
    int SheetsQueued,
    int? PrintedBefore,
    bool SkipWritten);
