using Microsoft.Extensions.Logging;
using SysaVan.Booth.Services.Storage;

namespace SysaVan.Booth.Services.Carryover;

/// <summary>
/// Keeps past events' unfinished work going. Which queues drain for a stopped event is the
/// event row's carry-over list (<see cref="IEventSessionRepository.SetCarryoverContinue"/>),
/// which the upload, share and print workers read through the drain gate; the board counts what
/// each queue still holds.
/// </summary>
public sealed class CarryoverCoordinator : ICarryoverCoordinator
{
    // Variants ride with the media so AI results of an ended event still come down.
    private static readonly CarryoverKind[] MediaKinds = [CarryoverKind.Upload, CarryoverKind.Share, CarryoverKind.Variant];
    private static readonly CarryoverKind[] PrintKinds = [CarryoverKind.Print];
    private const int BoardEvents = 50;
    private const int ItemRows = 500;

    private readonly IEventSessionRepository _sessions;
    private readonly IUploadQueueRepository _uploads;
    private readonly IShareQueueRepository _shares;
    private readonly IPrintQueueRepository _prints;
    private readonly ITokenStore _tokenStore;
    private readonly TimeProvider _time;
    private readonly ILogger<CarryoverCoordinator> _log;

    public CarryoverCoordinator(
        IEventSessionRepository sessions,
        IUploadQueueRepository uploads,
        IShareQueueRepository shares,
        IPrintQueueRepository prints,
        ITokenStore tokenStore,
        TimeProvider time,
        ILogger<CarryoverCoordinator> log)
    {
        _sessions = sessions;
        _uploads = uploads;
        _shares = shares;
        _prints = prints;
        _tokenStore = tokenStore;
        _time = time;
        _log = log;
    }

    public void ContinueMedia(string eventId, bool interrupted)
    {
        Carry(eventId, MediaKinds);
        _log.LogInformation("Carry-over: event {EventId}'s media continues (interrupted={Interrupted})", eventId, interrupted);
    }

    public void ResumePrints(string eventId) => Carry(eventId, PrintKinds);

    public IReadOnlyList<CarryoverEventStatus> GetCarryoverBoard()
    {
        var board = new List<CarryoverEventStatus>();
        foreach (var eventId in _sessions.ListStoppedEvents(BoardEvents, _tokenStore.Current?.CompanyId))
        {
            // A dismissed event's leftovers were let go on purpose.
            if (_sessions.GetCarryoverState(eventId) == "dismissed") continue;
            var carried = _sessions.GetCarryoverKinds(eventId);
            var groups = new List<CarryoverGroupStatus>(2);
            var media = new CarryoverGroupStatus(CarryoverGroup.Media,
                _uploads.CountActive(eventId) + _shares.CountActive(eventId),
                _uploads.CountRetryableFailed(eventId) + _shares.CountRetryableFailed(eventId),
                carried.Contains(CarryoverKind.Upload) || carried.Contains(CarryoverKind.Share));
            var prints = new CarryoverGroupStatus(CarryoverGroup.Prints,
                _prints.CountActive(eventId), _prints.CountRetryableFailed(eventId), carried.Contains(CarryoverKind.Print));
            if (media.HasWork) groups.Add(media);
            if (prints.HasWork) groups.Add(prints);
            if (groups.Count > 0) board.Add(new CarryoverEventStatus(eventId, groups));
        }
        return board;
    }

    public IReadOnlyList<PendingItem> GetItems(string eventId, CarryoverGroup group)
    {
        var items = new List<PendingItem>();
        if (group == CarryoverGroup.Prints)
        {
            foreach (var row in _prints.ListActive(eventId))
                items.Add(new PendingItem(CarryoverItemKind.Print, row.LocalMediaKey, "Printer", "Waiting", false));
            return items;
        }

        foreach (var row in OpenUploads(eventId))
        {
            var failed = row.Status == UploadQueueStatus.Failed;
            items.Add(new PendingItem(CarryoverItemKind.Upload, Path.GetFileName(row.FilePath), "Gallery",
                failed ? "Failed" : "Waiting", failed));
        }
        foreach (var (row, failed) in _shares.ListActive(eventId, ItemRows).Select(r => (r, false))
                     .Concat(_shares.ListFailed(eventId, ItemRows).Select(r => (r, true))))
        {
            // The recipient is a guest's number or address: the board names only the channel.
            var photos = row.LocalMediaKeys.Split(',', StringSplitOptions.RemoveEmptyEntries).Length;
            items.Add(new PendingItem(CarryoverItemKind.Share, $"{photos} photo{(photos == 1 ? "" : "s")}",
                row.Type == ShareQueueType.Sms ? "Text message" : "E-mail", failed ? "Failed" : "Waiting", failed));
        }
        return items;
    }

    public void StartGroup(string eventId, CarryoverGroup group)
    {
        var now = _time.GetUtcNow();
        if (group == CarryoverGroup.Prints)
        {
            _prints.RearmAllFailed(eventId, now);
            Carry(eventId, PrintKinds);
        }
        else
        {
            _uploads.RearmAllFailed(eventId, now);
            _shares.RearmAllFailed(eventId, now);
            Carry(eventId, MediaKinds);
        }
        _log.LogInformation("Carry-over: {Group} of event {EventId} started", group, eventId);
    }

    public void SkipGroup(string eventId, CarryoverGroup group)
    {
        var now = _time.GetUtcNow();
        CarryoverKind[] skipped;
        if (group == CarryoverGroup.Prints)
        {
            _prints.ClearUnresolved(eventId, now);
            skipped = PrintKinds;
        }
        else
        {
            _uploads.ClearRemoved(eventId, OpenUploads(eventId).Select(r => r.LocalMediaKey).ToList(), now);
            _shares.ClearUnresolved(eventId, now);
            skipped = MediaKinds;
        }

        var left = _sessions.GetCarryoverKinds(eventId).Except(skipped).ToList();
        if (left.Count == 0) _sessions.DismissCarryover(eventId);
        else _sessions.SetCarryoverContinue(eventId, left);
        _log.LogInformation("Carry-over: {Group} of event {EventId} skipped", group, eventId);
    }

    private void Carry(string eventId, IEnumerable<CarryoverKind> kinds)
        => _sessions.SetCarryoverContinue(eventId, _sessions.GetCarryoverKinds(eventId).Union(kinds).ToList());

    // Uploads still owed: waiting ones and failures a retry can mend.
    private IEnumerable<UploadQueueRow> OpenUploads(string eventId)
    {
        var folder = _sessions.GetWatchFolder(eventId);
        if (folder is null) return [];
        return _uploads.ListByEventPagedScopedToWatchFolder(eventId, folder, 0, ItemRows)
            .Where(r => r.Status is UploadQueueStatus.Queued or UploadQueueStatus.Uploading
                || (r.Status == UploadQueueStatus.Failed && r.LastError is not ("operator_cleared" or "file_missing" or "file_gone_before_put")));
    }
}
