/*
 * Checks CaptureShareDecision.Decide, which uses a share message, the event's branding and capture
 * settings, and each upload's state to choose one of four outcomes. The share either waits for
 * uploads, waits for the AI version, or goes out with AI or plain media ids. Decide fixes one
 * message over keys p and o, with automatic transforms on, guests shown only transformed media and
 * originals hidden. Each case therefore varies only the AI call flag, the send-now flag and the
 * upload states.
 */
using SysaVan.Booth.Models;
using SysaVan.Booth.Services.Capture.Share;
using SysaVan.Booth.Services.Storage;
using static SysaVan.Booth.Services.Capture.Share.CaptureShareDecision;

namespace SysaVan.Booth.UnitTests;

public sealed class CaptureShareTests
{
    private static readonly DateTimeOffset Now = new(2024, 5, 1, 12, 0, 0, TimeSpan.Zero);

    private static CaptureShareDecision Decide(bool aiCall, bool sendNow, params CaptureShareUpload[] uploads) =>
        CaptureShareDecision.Decide(new CaptureShareMessage(["p", "o"], aiCall, sendNow, false),
            new SyncBranding { AutoTransformEnabled = true, GuestMediaVisibility = "transformed_only" },
            new SyncCapture { GuestVisible = new SyncCaptureGuestVisible { Originals = false } }, uploads, new HashSet<string>(), new HashSet<string>(), Now);

    /// <summary>
    /// An upload with no confirmed time is still Uploading and has no cloud id. A confirmed one is
    /// Succeeded with cloud id "c-" plus its key, so key p becomes c-p.
    /// </summary>
    private static CaptureShareUpload Up(string key, string kind, DateTimeOffset? confirmed = null) =>
        new(key, kind, confirmed is null ? UploadQueueStatus.Uploading : UploadQueueStatus.Succeeded, confirmed is null ? null : "c-" + key, confirmed);

    [Test]
    public void A_share_waits_for_uploads_then_for_the_AI_version_unless_sent_now()
    {
        // Only o is unconfirmed, so the share waits on o alone while p is already done.
        Assert.That(Decide(true, false, Up("p", "print", Now), Up("o", "original")), Is.EqualTo(new WaitUpload(["o"])).Using<CaptureShareDecision>(SameIds));
        var ai = Decide(true, false, Up("p", "print", Now), Up("o", "original", Now.AddMinutes(-1)));
        // With the original confirmed one minute before Now, the wait ends at Now plus 29 minutes,
        // which is 30 minutes after the original's confirmation.
        Assert.That(ai, Is.EqualTo(new WaitAi(Now.AddMinutes(29))));
        // Send-now skips the AI wait and sends both cloud ids in key order, with nothing dropped.
        Assert.That(Decide(true, true, Up("p", "print", Now), Up("o", "original", Now)), Is.EqualTo(new Ai(["c-p", "c-o"], 0)).Using<CaptureShareDecision>(SameIds));
        // Without the AI call the original isn't shown, and isn't waited on either.
        Assert.That(Decide(false, false, Up("p", "print", Now), Up("o", "original")), Is.EqualTo(new Plain(["c-p"], 0)).Using<CaptureShareDecision>(SameIds));
    }

    /// <summary>
    /// Records holding arrays compare those arrays by reference, so this comparer matches decisions
    /// by case and by the sequence of keys or ids. Any other pairing, WaitAi included, returns
    /// false, which is why the WaitAi check uses plain equality.
    /// </summary>
    private static bool SameIds(CaptureShareDecision a, CaptureShareDecision b) => (a, b) switch
    {
        (WaitUpload x, WaitUpload y) => x.Keys.SequenceEqual(y.Keys),
        (Ai x, Ai y) => x.MediaIds.SequenceEqual(y.MediaIds) && x.Dropped == y.Dropped,
        (Plain x, Plain y) => x.MediaIds.SequenceEqual(y.MediaIds) && x.Dropped == y.Dropped,
        _ => false,
    };
}
