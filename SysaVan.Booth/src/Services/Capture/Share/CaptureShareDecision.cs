using SysaVan.Booth.Models;
using SysaVan.Booth.Services.Variants;

namespace SysaVan.Booth.Services.Capture.Share;

/// <summary>
/// The share decision for one Share all. The "is this kind transformed, should AI delay it" glue
/// of <c>CaptureKindRules</c>, folded into one verdict: send the carried ids now, wait for the
/// upload the guest just caused, or hold the AI derivatives a little longer. Await-free — every
/// input, the upload ledger and the "is there an AI version yet" fact, is looked up before the
/// call.
/// </summary>
public abstract partial record CaptureShareDecision
{
    /// <summary>What a guest can identify in a single link, open and scannable alike.</summary>
    public const int MaxIds = 50;

    /// <summary>
    /// How long a transformed photo may be held for its AI version when guests see only
    /// transformed media. The clock starts at <see cref="CaptureShareUpload.ConfirmedAt"/>, the
    /// queue's own confirmation of the camera upload.
    /// </summary>
    public static readonly TimeSpan AiOnlyLimit = TimeSpan.FromMinutes(30);

    /// <summary>How long the original waits when the show also releases its original.</summary>
    public static readonly TimeSpan OriginalsAndAiLimit = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Decides what one share does. A key the device never queued, or one whose upload has not
    /// happened yet, makes the share wait for uploads rather than throw.
    /// </summary>
    /// <param name="parentsWithAiVersion">
    /// Camera originals that have at least one AI version.
    /// </param>
    /// <param name="failedSourceIds">
    /// Camera originals whose AI processing ended without any variant; these are not waited on.
    /// </param>
    public static CaptureShareDecision Decide(
        CaptureShareMessage message,
        SyncBranding branding,
        SyncCapture capture,
        IReadOnlyCollection<CaptureShareUpload> uploads,
        IReadOnlySet<string> parentsWithAiVersion,
        IReadOnlySet<string> failedSourceIds,
        DateTimeOffset now,
        IReadOnlyDictionary<string, AiVideoState>? clips = null)
    {
        ArgumentNullException.ThrowIfNull(message);
        ArgumentNullException.ThrowIfNull(branding);
        ArgumentNullException.ThrowIfNull(capture);
        ArgumentNullException.ThrowIfNull(uploads);
        ArgumentNullException.ThrowIfNull(parentsWithAiVersion);
        ArgumentNullException.ThrowIfNull(failedSourceIds);

        // AI handling applies only when the message asks for it and the capture's kind rules use
        // the AI call; every later AI branch depends on this flag.
        var transformationEnabled = message.AiCall && CaptureKindRules.UsesAiCall(branding, capture);

        // The first row for a key wins; later duplicates in the ledger are ignored rather than
        // throwing.
        var byKey = new Dictionary<string, CaptureShareUpload>(StringComparer.Ordinal);
        foreach (var upload in uploads)
        {
            byKey.TryAdd(upload.LocalMediaKey, upload);
        }

        var shown = new List<CaptureShareUpload>();
        var carried = new List<CaptureShareUpload>();
        var pending = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var key in message.Keys)
        {
            // A key repeated in the message is handled once, so it cannot be waited on twice or
            // counted twice.
            if (!seen.Add(key))
            {
                continue;
            }
            // A key with no ledger row is treated as still pending, not as an error.
            if (!byKey.TryGetValue(key, out var upload))
            {
                pending.Add(key);
                continue;
            }
            if (CaptureKindRules.Surfaces(capture, upload.CaptureKind))
            {
                shown.Add(upload);
            }
            else if (
                !transformationEnabled
                || !CaptureKindRules.IsTransformedPhoto(branding, capture, upload.CaptureKind)
            )
            {
                // A hidden kind that is not a transformed photo under active AI is dropped
                // silently; it never makes the share wait.
                continue;
            }
            else
            {
                carried.Add(upload);
            }
            // Only kept items are checked for upload state, so a skipped item can never block the
            // share.
            if (!IsUploaded(upload))
            {
                pending.Add(key);
            }
        }

        // Upload waits come before everything else; later steps assume every kept item has a cloud
        // id and a confirmation time.
        if (pending.Count > 0)
        {
            return new WaitUpload(pending);
        }

        // Shown items come before carried ones, so when ids are capped, the carried items are the
        // first to be dropped.
        var sharedItems = shown.Concat(carried).ToList();
        if (sharedItems.Count == 0)
        {
            return new NothingToSend();
        }

        // The clip wait looks only at shown prints; carried items never wait for a video.
        if (message.AiVideo)
        {
            var waited = ClipsWaitedOn(shown, clips);
            if (waited is { Count: > 0 })
            {
                return new WaitAiVideo(waited);
            }
        }

        // SendNow skips only the AI-version wait; the upload and clip waits above still apply.
        if (transformationEnabled && !message.SendNow)
        {
            var waitUntil = AiWaitUntil(
                sharedItems,
                branding,
                capture,
                parentsWithAiVersion,
                failedSourceIds,
                now
            );
            if (waitUntil is { } until)
            {
                return new WaitAi(until);
            }
        }

        var ids = new List<string>(sharedItems.Count);
        var uploadedIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var upload in sharedItems)
        {
            // Several keys can map to the same cloud id; each id is sent once, in first-seen
            // order.
            if (uploadedIds.Add(upload.CloudMediaId))
            {
                ids.Add(upload.CloudMediaId);
            }
        }

        // Example: 63 distinct ids gives dropped 13, keeps the first 50, and reports 13.
        var dropped = Math.Max(0, ids.Count - MaxIds);
        if (dropped > 0)
        {
            ids.RemoveRange(MaxIds, dropped);
        }

        if (!transformationEnabled)
        {
            return new Plain(ids, dropped);
        }

        return new Ai(ids, dropped);
    }

    /// <summary>
    /// The print's id for every shown print whose clip is not there yet; these ids become
    /// <see cref="CaptureShareDecision.WaitAiVideo.PrintIds"/>.
    /// </summary>
    private static List<string>? ClipsWaitedOn(
        List<CaptureShareUpload> shown,
        IReadOnlyDictionary<string, AiVideoState>? clips
    )
    {
        var waited = new List<string>();
        foreach (var upload in shown)
        {
            if (!string.Equals(upload.CaptureKind, "print", StringComparison.Ordinal))
            {
                continue;
            }

            var key = upload.CloudMediaId;

            // A clip absent from the map counts as none.
            if (clips is null || !clips.TryGetValue(key, out var state) || state == AiVideoState.None)
            {
                waited.Add(key);
            }
        }

        return waited;
    }

    /// <summary>
    /// The moment the last transformed photo in the share crosses its limit, or nothing once
    /// every one has an answer. The limit follows the guest media visibility policy and is
    /// measured from <see cref="CaptureShareUpload.ConfirmedAt"/>, the queue's own confirmation.
    /// </summary>
    private static DateTimeOffset? AiWaitUntil(
        List<CaptureShareUpload> sharedItems,
        SyncBranding branding,
        SyncCapture capture,
        IReadOnlySet<string> parentsWithAiVersion,
        IReadOnlySet<string> failedSourceIds,
        DateTimeOffset now
    )
    {
        // Any policy other than transformed_only, including one that normalizes to something
        // unexpected, gets the shorter limit.
        var policy = GuestMediaVisibility.Normalize(branding.GuestMediaVisibility);
        var limit = string.Equals(policy, "transformed_only", StringComparison.Ordinal)
            ? AiOnlyLimit
            : OriginalsAndAiLimit;

        DateTimeOffset? latest = null;
        foreach (var upload in sharedItems)
        {
            // A photo stops being waited on once it has an AI version or its processing failed.
            if (
                !CaptureKindRules.IsTransformedPhoto(branding, capture, upload.CaptureKind)
                || parentsWithAiVersion.Contains(upload.CloudMediaId)
                || failedSourceIds.Contains(upload.CloudMediaId)
            )
            {
                continue;
            }

            // This relies on the upload step above: only uploaded rows get here, and the lookup
            // fills ConfirmedAt for succeeded rows.
            var deadline = upload.ConfirmedAt!.Value + limit;
            // An item whose limit has passed no longer holds the share back; if every item has
            // expired, the result is null and the share sends.
            if (now >= deadline)
            {
                continue;
            }
            // Keeps the latest deadline, so one wait covers every photo still pending. For
            // example, confirmations at 10:00 and 10:04 with a 5-minute limit give 10:09.
            if (latest is { } latestDeadline && deadline <= latestDeadline)
            {
                continue;
            }
            latest = deadline;
        }

        return latest;
    }

    /// <summary>These keys are not queued or not uploaded yet.</summary>
    public sealed record WaitUpload(IReadOnlyList<string> Keys) : CaptureShareDecision;

    /// <summary>A transformed capture's upload just landed; hold the derivatives until this instant.</summary>
    public sealed record WaitAi(DateTimeOffset Until) : CaptureShareDecision;

    /// <summary>
    /// The print's AI video is still being made. A clip absent from the map counts as none.
    /// </summary>
    public sealed record WaitAiVideo(IReadOnlyList<string> PrintIds) : CaptureShareDecision;

    /// <summary>AI message; <see cref="Dropped"/> is measured against the 50-id cap.</summary>
    public sealed record Ai(IReadOnlyList<string> MediaIds, int Dropped) : CaptureShareDecision;

    /// <summary>
    /// Message for when AI handling is off; Dropped uses the same 50-id cap.
    /// </summary>
    public sealed record Plain(IReadOnlyList<string> MediaIds, int Dropped) : CaptureShareDecision;

    /// <summary>Every offered item is something the show does not surface here.</summary>
    public sealed record NothingToSend : CaptureShareDecision;
}
