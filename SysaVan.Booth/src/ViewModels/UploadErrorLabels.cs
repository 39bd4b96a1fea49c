namespace SysaVan.Booth.ViewModels;

/// <summary>
/// Turns a stored upload/share error code into short plain copy. The tray window strip and
/// the Activity window failed rows surface the same error text, so both render the SAME
/// humanized line.
/// </summary>
public static class UploadErrorLabels
{
    /// <summary>
    /// Any unrecognized code still becomes one short line, cut at this length.
    /// </summary>
    private const int FallbackMaxLength = 80;

    /// <summary>
    /// Maps a raw error string to plain copy. Null/whitespace stay null. Anything not listed
    /// falls through to the shortened raw text.
    /// </summary>
    public static string? Humanize(string? raw)
    {
        // Null or whitespace stays null, which means no error line.
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        string trimmed = raw.Trim();

        // Some codes carry a reason suffix after a colon, e.g. "too_large:exceeds plan limit".
        // Match on the portion before the first colon.
        int colon = trimmed.IndexOf(':', StringComparison.Ordinal);
        // colon > 0, so a leading colon keeps the whole text as the head. "too_large:exceeds plan
        // limit" gives "too_large", and ":x" stays ":x".
        string head = colon > 0 ? trimmed[..colon].Trim() : trimmed;

        // Ordinal, case-sensitive. Exact codes win over the prefix checks below.
        string? exact = head switch
        {
            // Source file vanished between capture and send.
            "file_missing" => "File not found — it was moved or deleted",
            "s3_forbidden" or "forbidden" => "Upload refused — retry, then check the event on the dashboard",
            // A presigned upload URL expired in flight.
            "s3_url_expired" => "Upload link expired — retrying",
            // The presign call answered without a usable URL.
            "presign_uploadurl_invalid" => "Bad upload link from the cloud — retry",
            "retry_budget_exhausted" => "Gave up after several tries — check the internet, then retry",
            "unsupported_media_type" or "unsupported_type" => "File type not supported",
            "too_large" or "file_too_large" => "File too large for the plan",
            "event_not_active" or "event_ended" => "Event has ended — no longer uploading",
            "subscription_required" => "Subscription required — see the dashboard",
            "recipient_invalid" => "Recipient looks wrong — check the number or email",
            "consent_missing" => "Guest didn't consent to messages",
            "share_unknown" => "Not sure it sent",
            "size_mismatch" => "File changed while uploading — retry",
            _ => null,
        };

        if (exact is not null)
        {
            return exact;
        }

        // Prefix matches, so "presign_network_timeout" also maps here.
        if (head.StartsWith("presign_network", StringComparison.Ordinal)
            || head.StartsWith("confirm_network", StringComparison.Ordinal))
        {
            return "No connection to the cloud — retries when it's back";
        }

        if (head.StartsWith("presign_5xx", StringComparison.Ordinal))
        {
            return "SysaVan cloud error — retrying";
        }

        if (head.StartsWith("s3_network", StringComparison.Ordinal))
        {
            return "Upload interrupted — retrying";
        }

        // Matched on the whole trimmed text, not the head, so it still matches when a colon
        // appears later in the message.
        if (trimmed.StartsWith("Cloud storage limit exceeded", StringComparison.Ordinal))
        {
            return "Cloud storage full — free space or upgrade on the dashboard";
        }

        // The fallback keeps any suffix. Longer text becomes its first 80 characters plus "…", 81
        // in all.
        return trimmed.Length <= FallbackMaxLength
            ? trimmed
            : trimmed[..FallbackMaxLength] + "…";
    }
}
