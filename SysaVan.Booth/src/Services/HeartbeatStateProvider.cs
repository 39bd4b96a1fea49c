using System.IO;
using SysaVan.Booth.Services.Capture;
using SysaVan.Booth.Services.EventSession;
using SysaVan.Booth.Services.Storage;
using SysaVan.Booth.Services.Upload;

namespace SysaVan.Booth.Services;

/// <summary>
/// Snapshot of inputs the SessionHeartbeat needs, captured atomically.
/// All fields are nullable -- heartbeat tolerates missing context (e.g.
/// provider returns nulls when no event is active).
/// </summary>
/// <param name="CurrentEventId">
/// Active event id, or null when no event is active. Downstream queue
/// counts are always null in that case.
/// </param>
/// <param name="UploadQueueDepth">
/// Active upload queue rows for the current event, or null when no
/// event is active.
/// </param>
/// <param name="ShareQueueDepth">
/// Active share queue rows for the current event, or null when no
/// event is active.
/// </param>
/// <param name="DiskFreeGb">
/// Free GB on the watch folder's drive. Null when the watch folder is
/// unset or the drive can't be queried.
/// </param>
/// <param name="UploadMbps">
/// Most recent completed manual upload-test throughput, or null when
/// none is pending.
/// </param>
/// <param name="LastUploadSuccessAt">
/// Timestamp of the most recent successfully uploaded capture row, or null
/// when no row has been confirmed for the current event.
/// </param>
/// <param name="Capture">
/// Capture-backend diagnostic bundle, or null when no event is active /
/// no capture service.
/// </param>
/// <param name="Display">
/// Guest display information, or null when no guest display is available
/// or it could not be read.
/// </param>
public sealed record HeartbeatStateSnapshot(
    string? CurrentEventId,
    int? UploadQueueDepth,
    int? ShareQueueDepth,
    double? DiskFreeGb,
    double? UploadMbps,
    DateTimeOffset? LastUploadSuccessAt,
    CaptureHeartbeatStatus? Capture = null,
    GuestDisplayInfo? Display = null);

/// <summary>
/// Reads the current heartbeat-relevant state. Implementations must be
/// safe to call from any thread.
/// </summary>
public interface IHeartbeatStateProvider
{
    /// <summary>Builds a snapshot composed from the current event session, queue repos, and upload-throughput provider.</summary>
    HeartbeatStateSnapshot SnapshotForHeartbeat();
}

/// <summary>
/// Default composer for <see cref="IHeartbeatStateProvider"/>. Reads the
/// queue counts from the repositories and the disk-free figure from the
/// watch folder's drive.
/// </summary>
public sealed class HeartbeatStateProvider : IHeartbeatStateProvider
{
    private readonly IEventSessionService _eventSession;
    private readonly IUploadQueueRepository _uploadQueue;
    private readonly IShareQueueRepository _shareQueue;
    private readonly IUploadThroughputProvider _throughput;
    private readonly ICaptureStatus? _capture;
    private readonly IGuestDisplay? _guestDisplay;

    public HeartbeatStateProvider(
        IEventSessionService eventSession,
        IUploadQueueRepository uploadQueue,
        IShareQueueRepository shareQueue,
        IUploadThroughputProvider throughput,
        ICaptureStatus? capture = null,
        IGuestDisplay? guestDisplay = null)
    {
        _eventSession = eventSession;
        _uploadQueue = uploadQueue;
        _shareQueue = shareQueue;
        _throughput = throughput;
        _capture = capture;
        _guestDisplay = guestDisplay;
    }

    public HeartbeatStateSnapshot SnapshotForHeartbeat()
    {
        // Called first and unconditionally: a pending test result is consumed here and would be
        // lost if only the event branch read it.
        var uploadMbps = _throughput.TryConsumePendingTestResult();
        // Display is read for both branches, so a guest display shows up even with no active
        // event.
        var display = TryReadGuestDisplay();
        var eventId = _eventSession.CurrentEventId;
        // Without an event, queue depths, last-success time and capture stay null, but disk space
        // and throughput are still reported.
        if (eventId is null)
        {
            return new HeartbeatStateSnapshot(
                CurrentEventId: null,
                UploadQueueDepth: null,
                ShareQueueDepth: null,
                DiskFreeGb: TryGetDiskFreeGb(_eventSession.CurrentWatchFolder),
                UploadMbps: uploadMbps,
                LastUploadSuccessAt: null,
                Capture: null,
                Display: display);
        }

        return new HeartbeatStateSnapshot(
            CurrentEventId: eventId,
            UploadQueueDepth: _uploadQueue.CountActive(eventId),
            ShareQueueDepth: _shareQueue.CountActive(eventId),
            DiskFreeGb: TryGetDiskFreeGb(_eventSession.CurrentWatchFolder),
            UploadMbps: uploadMbps,
            LastUploadSuccessAt: _uploadQueue.GetLastSucceededAt(eventId),
            Capture: _capture?.ForHeartbeat(eventId),
            Display: display);
    }

    private GuestDisplayInfo? TryReadGuestDisplay()
    {
        try
        {
            // Any read failure, not only a missing display, yields null so the heartbeat never
            // fails on the display.
            return _guestDisplay?.Read();
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Free space in GB (rounded to two decimals) on the drive holding
    /// <paramref name="folder"/>, or null when it cannot be determined.
    /// </summary>
    internal static double? TryGetDiskFreeGb(string? folder)
    {
        if (string.IsNullOrEmpty(folder)) return null;
        try
        {
            // GetFullPath resolves a relative watch folder against the current directory before
            // taking its root.
            var fullPath = Path.GetFullPath(folder);
            var root = Path.GetPathRoot(fullPath);
            // A root can be null or empty for some path forms, which cannot name a drive.
            if (string.IsNullOrEmpty(root)) return null;

            var drive = new DriveInfo(root);
            // An unready drive, such as an empty removable slot, would throw on
            // AvailableFreeSpace.
            if (!drive.IsReady) return null;

            // Example: 53687091200 bytes divided by 1073741824 gives 50.00 GB; AvailableFreeSpace
            // honours the user's disk quota.
            return Math.Round(drive.AvailableFreeSpace / (1024.0 * 1024.0 * 1024.0), 2);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }
}
