/*
 * Immutable record pairing a local media key and capture kind with its upload queue status, plus a
 * cloud media id and confirmation time that may be null.
 */
using System;
using SysaVan.Booth.Services.Storage;

namespace SysaVan.Booth.Services.Capture.Share;

public sealed record CaptureShareUpload(
    string LocalMediaKey,
    string CaptureKind,
    UploadQueueStatus Status,
    string? CloudMediaId,
    DateTimeOffset? ConfirmedAt);
