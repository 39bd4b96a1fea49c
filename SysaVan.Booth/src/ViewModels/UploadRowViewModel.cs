/*
 * Turns one upload-queue record into an immutable display row for tablet pickers. FromQueueRow
 * maps the stored queue status onto a display status, then derives a fixed progress value and a
 * label from that status. SafeFileName and FormatSize turn the stored path and byte count into
 * short text. CantOpen builds the same kind of row directly for a file that cannot be opened, and
 * since every property is init-only, a changed upload needs a new row.
 */
using System.Globalization;

using CommunityToolkit.Mvvm.ComponentModel;
using SysaVan.Booth.Services.Storage;

namespace SysaVan.Booth.ViewModels;

/// <summary>
/// One upload line for tablet pickers. Immutable: build a new row for each change.
/// </summary>
public sealed class UploadRowViewModel : ObservableObject {
    public const int MaxRowsPerSnapshot = 50;

    /// <summary>The bar an uploading row shows, since the upload reports no real progress.</summary>
    public const int UploadingHintPercent = 50;

    public long Id { get; init; }

    public string FileName { get; init; } = string.Empty;

    public string SizeDisplay { get; init; } = string.Empty;

    /// <summary>Lifecycle bucket of the row.</summary>
    public UploadRowDisplayStatus Status { get; init; }

    public string StatusLabel { get; init; } = string.Empty;

    public int ProgressPercent { get; init; }

    public string? ErrorMessage { get; init; }

    public bool IsFailed => Status == UploadRowDisplayStatus.Failed;

    public bool IsCantOpen => Status == UploadRowDisplayStatus.CantOpen;

    public override string ToString() => FileName;

    /// <summary>
    /// Builds a row for an unopenable file without any queue record; like a failed row it shows a
    /// full bar of 100, but ErrorMessage stays null.
    /// </summary>
    public static UploadRowViewModel CantOpen(long id, string path, long sizeBytes) =>
        new UploadRowViewModel {
            Id            = id,
            FileName      = SafeFileName(path),
            SizeDisplay   = FormatSize(sizeBytes),
            ProgressPercent = 100,
            Status        = UploadRowDisplayStatus.CantOpen,
            StatusLabel   = "Can't open",
        };

    public static UploadRowViewModel FromQueueRow(UploadQueueRow row) {
        // Any queue status other than Queued, Uploading or Failed falls back to Queued, so such a
        // row shows as waiting with a bar at 0.
        var status = row.Status switch {
            UploadQueueStatus.Queued    => UploadRowDisplayStatus.Queued,
            UploadQueueStatus.Uploading => UploadRowDisplayStatus.Uploading,
            UploadQueueStatus.Failed    => UploadRowDisplayStatus.Failed,
            _                           => UploadRowDisplayStatus.Queued,
        };

        var progress = status switch {
            UploadRowDisplayStatus.Queued    => 0,
            UploadRowDisplayStatus.Uploading => UploadingHintPercent, // synthetic non-zero hint
            UploadRowDisplayStatus.Failed    => 100,
            _                                => 0,
        };

        var label = status switch {
            UploadRowDisplayStatus.Queued    => "Queued",
            UploadRowDisplayStatus.Uploading => "Uploading",
            UploadRowDisplayStatus.Failed    => "Failed",
            _                                => "Queued",
        };

        // LastError is shown only for Failed rows; a queued or uploading row that still carries an
        // older error shows none.
        return new UploadRowViewModel {
            Id              = row.Id,
            FileName        = SafeFileName(row.FilePath),
            SizeDisplay     = FormatSize(row.FileSizeBytes),
            ProgressPercent = progress,
            Status          = status,
            StatusLabel     = label,
            ErrorMessage    = status == UploadRowDisplayStatus.Failed
                ? TrimError(row.LastError)
                : null,
        };
    }

    /// <summary>
    /// A null or empty path gives "(unknown)". A path ending in a separator, such as "C:/dir/",
    /// yields an empty name, so the whole path is shown instead, as it also is when GetFileName
    /// throws ArgumentException.
    /// </summary>
    internal static string SafeFileName(string path) {
        if (string.IsNullOrEmpty(path)) {
            return "(unknown)";
        }
        try {
            var name = Path.GetFileName(path);
            return string.IsNullOrEmpty(name) ? path : name;
        }
        catch (ArgumentException) {
            return path;
        }
    }

    /// <summary>
    /// Steps by 1024 and uses the invariant culture, so the decimal mark is always a point: 1234
    /// gives "1.2 KB", 5_000_000 gives "4.8 MB", and zero or a negative count gives "0 B".
    /// </summary>
    private static string FormatSize(long bytes) {
        if (bytes <= 0) {
            return "0 B";
        }
        if (bytes < 1024) {
            return string.Create(CultureInfo.InvariantCulture, $"{bytes} B");
        }
        var kb = bytes / 1024.0;
        if (kb < 1024) {
            return string.Create(CultureInfo.InvariantCulture, $"{kb:0.#} KB");
        }
        var mb = kb / 1024.0;
        // From 1024 MB up the value switches to GB with up to two decimals, so 1_610_612_736 bytes
        // (1536 MB) gives "1.5 GB".
        if (mb < 1024) {
            return string.Create(CultureInfo.InvariantCulture, $"{mb:0.#} MB");
        }
        var gb = mb / 1024.0;
        return string.Create(CultureInfo.InvariantCulture, $"{gb:0.##} GB");
    }

    private static string TrimError(string? raw) => UploadErrorLabels.Humanize(raw);
}
