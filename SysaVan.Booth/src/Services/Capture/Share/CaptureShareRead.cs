using System;
using SysaVan.Booth.Services.Storage;

namespace SysaVan.Booth.Services.Capture.Share;

/// One read of an event's capture settings and branding for the pass's texts
/// and emails. Three answers, and the caller may not collapse them: the
/// settings with their branding; an unreadable manifest (missing, failing or
/// without branding), which parks the row with
/// <see cref="CaptureShareSender.AwaitingManifest"/>; and a manifest that
/// synced without a capture block, which fails the row. Read only — the
/// caller settles the row.
internal sealed record CaptureShareRead(CaptureShareManifest? Manifest, bool NoBlock = false)
{
    /// The answer that parks the row: the manifest is missing, has no
    /// branding, or cannot be read right now.
    public static readonly CaptureShareRead Unreadable = new(null);

    /// The answer of settings that synced with no capture block at all; the
    /// row gives up on it at once.
    public static readonly CaptureShareRead WithoutBlock = new(null, NoBlock: true);

    /// Whether the row's wait for these settings is pointless. Three ways it is:
    ///
    /// - The pass carries a stopped event.
    /// - The event synced with no capture block.
    /// - The row has waited since it was queued for at least AiOnlyLimit.
    public bool GivesUp(ShareQueueRow row, bool carryover, DateTimeOffset now)
        => carryover || NoBlock || now - row.CreatedAt >= CaptureShareDecision.AiOnlyLimit;
}
