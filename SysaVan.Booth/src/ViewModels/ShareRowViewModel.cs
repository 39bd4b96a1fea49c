/*
 * Turns a share queue row into a fixed display row for the sending roster. FromShareQueueRow first
 * maps the queue status to a display status. The progress percent and status label then come from
 * that display status, and the channel label comes from the row type. It counts comma-separated
 * media keys for the item count. It also humanizes the last error through UploadErrorLabels, but
 * only for failed rows. Every property is init-only, so each row is built once in a single
 * projection and a later status change needs a fresh projection.
 */
using System.Globalization;
using SysaVan.Booth.Services.Storage;

namespace SysaVan.Booth.ViewModels;

/// <summary>
/// One in-flight share — what the Activity "Sending" roster renders.
/// </summary>
public sealed class ShareRowViewModel
{
    /// <summary>
    /// Upper bound on rows shown in one roster snapshot.
    /// </summary>
    public const int MaxRowsPerSnapshot = 50;

    public long Id { get; init; }
    public ShareRowDisplayStatus Status { get; init; }
    public int ProgressPercent { get; init; }
    public string? ErrorMessage { get; init; }
    public string RecipientDisplay { get; init; } = string.Empty;
    public string ChannelLabel { get; init; } = string.Empty;
    public string MediaCountDisplay { get; init; } = string.Empty;
    public string StatusLabel { get; init; } = string.Empty;

    /// <summary>
    /// Derived from Status, so it is true only when the display status is Failed.
    /// </summary>
    public bool IsFailed => Status == ShareRowDisplayStatus.Failed;

    /// <summary>
    /// Pure projection of a queue row. <c>Sent</c> maps to queued-equivalent (an already-sent
    /// row should not appear in this roster — defensive fallback only).
    /// </summary>
    public static ShareRowViewModel FromShareQueueRow(ShareQueueRow row)
    {
        // Sent and any status not listed here both fall back to Queued, so later steps only ever
        // see five display states.
        ShareRowDisplayStatus status = row.Status switch
        {
            ShareQueueStatus.Queued => ShareRowDisplayStatus.Queued,
            ShareQueueStatus.WaitingUpload => ShareRowDisplayStatus.WaitingUpload,
            ShareQueueStatus.WaitingAi => ShareRowDisplayStatus.WaitingAi,
            ShareQueueStatus.Sending => ShareRowDisplayStatus.Sending,
            ShareQueueStatus.Failed => ShareRowDisplayStatus.Failed,
            ShareQueueStatus.Sent => ShareRowDisplayStatus.Queued,
            _ => ShareRowDisplayStatus.Queued,
        };

        // Progress is a fixed step per display status, not a measured transfer amount; Failed
        // reads 100 while Queued reads 0.
        int progress = status switch
        {
            ShareRowDisplayStatus.Queued => 0,
            ShareRowDisplayStatus.WaitingUpload => 25,
            ShareRowDisplayStatus.WaitingAi => 40,
            ShareRowDisplayStatus.Sending => 50,
            ShareRowDisplayStatus.Failed => 100,
            _ => 0,
        };

        // The default arm cannot be reached with the current mapping above, but it keeps the label
        // non-null.
        string label = status switch
        {
            ShareRowDisplayStatus.Queued => "Queued",
            ShareRowDisplayStatus.WaitingUpload => "Waiting for upload",
            ShareRowDisplayStatus.WaitingAi => "Waiting on AI",
            ShareRowDisplayStatus.Sending => "Sending",
            ShareRowDisplayStatus.Failed => "Failed",
            _ => "Queued",
        };

        string channel = row.Type switch
        {
            ShareQueueType.Sms => "SMS",
            ShareQueueType.Email => "Email",
            _ => "Share",
        };

        // For example, "a.jpg, ,b.jpg," counts 2 and shows "2 items", while a null key list shows
        // "0 items".
        int mediaCount = CountLocalMediaKeys(row.LocalMediaKeys);
        string mediaDisplay = mediaCount == 1 ? "1 item" : string.Create(CultureInfo.InvariantCulture, $"{mediaCount} items");

        return new ShareRowViewModel
        {
            Id = row.Id,
            RecipientDisplay = row.Recipient,
            ChannelLabel = channel,
            MediaCountDisplay = mediaDisplay,
            Status = status,
            StatusLabel = label,
            ProgressPercent = progress,
            ErrorMessage = status == ShareRowDisplayStatus.Failed ? TrimError(row.LastError) : null,
        };
    }

    private static int CountLocalMediaKeys(string? raw)
    {
        // Null, empty or whitespace-only input counts as zero media.
        if (string.IsNullOrWhiteSpace(raw))
        {
            return 0;
        }

        // TrimEntries with RemoveEmptyEntries drops blank pieces, so stray commas and spaces do
        // not inflate the count.
        return raw.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Length;
    }

    private static string? TrimError(string? raw)
    {
        // Known codes become plain copy, unknown ones a shortened fallback; nulls stay null
        // (and the UI shows no error line).
        return UploadErrorLabels.Humanize(raw);
    }
}
