using SysaVan.Booth.Models;
using SysaVan.Booth.Services.Capture;
using SysaVan.Booth.Services.Storage;

namespace SysaVan.Booth.ViewModels;

/// <summary>The dashboard's poll, its upload rows, and what it takes from the event's synced manifest.</summary>
public sealed partial class ActiveEventDashboardViewModel
{
    // Print rows the operator took off the latest tile; they stay off for this dashboard's life.
    private readonly HashSet<long> _hiddenJobs = new();

    // One tile per picture: two rows of the same picture (a reprint) show once.
    private static string RowKey(PrintQueueRow row) => row.LocalMediaKey;

    /// <summary>Each second: upload rows, transforms, the print card, the watch folder and the speed.</summary>
    private void OnPollTick() => _ = _uiInvoke(() =>
    {
        if (_disposed || string.IsNullOrEmpty(_eventSession.CurrentEventId)) return;
        RefreshUploadRows();
        RefreshTransformCounts();
        RefreshPrintCard();
        // A capture event writes into its own library folder, so only a watched folder can go missing.
        if (!ShowsCameraSettings && _currentWatchFolderCache is { Length: > 0 } folder)
            IsWatchFolderMissing = !Directory.Exists(folder);
        if (_throughput.GetLastKnownMbps() is { } known)
        {
            _isUploadSpeedStale = false;
            UploadSpeedMbps = known.Mbps;
            UploadSpeedSubtext = FormatUploadSpeedSubtext(known.Age);
        }
    });

    /// <summary>The uploads list: rows not yet uploaded, newest state each poll; rebuilt only when it changed.</summary>
    private void RefreshUploadRows()
    {
        var eventId = _eventSession.CurrentEventId;
        var folder = _currentWatchFolderCache;
        if (string.IsNullOrEmpty(eventId) || string.IsNullOrEmpty(folder)) return;

        var total = _uploadRepo.CountByEventScopedToWatchFolder(eventId, folder);
        var rows = _uploadRepo.ListByEventPagedScopedToWatchFolder(eventId, folder, 0, total);
        var open = rows.Where(r => r.Status != UploadQueueStatus.Succeeded).ToList();
        UploadsDoneCount = rows.Count - open.Count;
        _anyUploadRowUploading = open.Any(r => r.Status == UploadQueueStatus.Uploading);

        var shown = open.Take(UploadRowViewModel.MaxRowsPerSnapshot).ToList();
        var signature = string.Join(",", shown.Select(r => $"{r.Id}:{r.Status}"));
        if (signature == _uploadRowsSignature) return;
        _uploadRowsSignature = signature;
        UploadRows.Clear();
        foreach (var row in shown)
        {
            // A failed row whose file is gone can never upload: it says so instead of "Failed".
            UploadRows.Add(row.Status == UploadQueueStatus.Failed && !File.Exists(row.FilePath)
                ? UploadRowViewModel.CantOpen(row.Id, row.FilePath, row.FileSizeBytes)
                : UploadRowViewModel.FromQueueRow(row));
        }
        RefreshTiles();
    }

    /// <summary>The guests' links and their QR codes, the print card and the AI counts, from the synced event.</summary>
    private void ApplyManifest(SyncManifest? manifest)
    {
        GalleryUrl = manifest?.PublicGalleryUrl ?? string.Empty;
        SharingStationUrl = manifest?.SharingStationUrl ?? string.Empty;
        GalleryQrCode = GalleryUrl.Length > 0 ? _qr.Render(GalleryUrl) : null;
        SharingStationQrCode = SharingStationUrl.Length > 0 ? _qr.Render(SharingStationUrl) : null;

        var capture = manifest?.Capture;
        ShowsCameraSettings = EffectiveEventType.Of(manifest) == EventType.Capture;
        // A share event prints when a printer is set up; a capture event when its flow prints.
        ShowPrintCard = capture is not null ? capture.Printing.Prints : _printerConfigs.ListEnabled().Count > 0;
        ShowTransformCounts = manifest is not null
            && (capture is null ? manifest.Branding.AutoTransformEnabled : CaptureKindRules.UsesAiCall(manifest.Branding, capture));
        _transformingKinds = CaptureKindFilter.Both;
    }
}
