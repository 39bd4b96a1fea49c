/*
 * Tests the SQLite device database and its queue repositories. Opening creates the file at
 * SchemaMigrator.HeadVersion and migrates an older file up to it without losing rows. The upload,
 * share and print queues are each taken through enqueue, claim, finish, retry and count. Upload
 * rows move from queued to uploading, then to succeeded or failed. Retries set a due time that
 * later claims respect, and removed media is kept out of counts, pages and bulk rearming.
 */
using Microsoft.Data.Sqlite;
using SysaVan.Booth.Services.Storage;

namespace SysaVan.Booth.UnitTests;

public class StorageTests
{
    /// <summary>
    /// A fixed UTC instant. Every due time and timestamp below is set relative to it, so
    /// comparisons against claim times are exact.
    /// </summary>
    private static readonly DateTimeOffset T0 = new(2025, 5, 1, 12, 0, 0, TimeSpan.Zero);

    private static long UserVersion(IDeviceDatabase db)
    {
        using var c = db.OpenConnection();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "PRAGMA user_version;";
        return (long)cmd.ExecuteScalar()!;
    }

    [Test]
    public void Open_CreatesDatabaseAtHead_AndMigratesAnOlderOneKeepingRows()
    {
        using var data = new TestData();
        var db = data.OpenDatabase();
        Assert.That(File.Exists(Path.Combine(data.Root, "sysavan.db")));
        Assert.That(UserVersion(db), Is.EqualTo(SchemaMigrator.HeadVersion));

        // An older file: a version-25 database without the columns 26 to 30 add.
        new UploadQueueRepository(db).TryEnqueue("e1", "k1", "/w/a.jpg", 10, "image/jpeg", 1, 1, null, null, T0);
        using (var c = db.OpenConnection())
        using (var cmd = c.CreateCommand())
        {
            // Dropping ai_consent and ai_video and setting the version to 25 makes the reopen run
            // the later steps. Those steps must add the columns back while the k1 row survives.
            cmd.CommandText = "ALTER TABLE upload_queue DROP COLUMN ai_consent; ALTER TABLE upload_queue DROP COLUMN ai_video; PRAGMA user_version = 25;";
            cmd.ExecuteNonQuery();
        }

        var reopened = data.OpenDatabase();
        Assert.That(UserVersion(reopened), Is.EqualTo(SchemaMigrator.HeadVersion));
        Assert.That(new UploadQueueRepository(reopened).TryGetByEventAndKey("e1", "k1")?.FilePath, Is.EqualTo("/w/a.jpg"));
    }

    [Test]
    public void UploadQueue_TakesClaimsFinishesAndCounts()
    {
        using var data = new TestData();
        var uploads = new UploadQueueRepository(data.OpenDatabase());
        // Enqueuing the same event and key a second time returns false and adds nothing, so a key
        // is unique within an event.
        Assert.That(uploads.TryEnqueue("e1", "k1", "/w/a.jpg", 10, "image/jpeg", 4, 3, null, "original", T0), Is.True);
        Assert.That(uploads.TryEnqueue("e1", "k1", "/w/a.jpg", 10, "image/jpeg", 4, 3, null, "original", T0), Is.False);
        uploads.TryEnqueue("e1", "k2", "/w/b.jpg", 10, "image/jpeg", 4, 3, null, null, T0);

        // The claim turns both rows to Uploading, so a second claim at the same instant finds
        // nothing ready.
        var claimed = uploads.ClaimReadyRows("e1", 5, T0);
        Assert.That(claimed.Select(r => r.Status), Is.All.EqualTo(UploadQueueStatus.Uploading));
        Assert.That(uploads.ClaimReadyRows("e1", 5, T0), Is.Empty);

        // claimed[0] is the k1 row, which is why the cloud id and the confirmed time T0+5s are
        // read back under k1. The event's last success time follows that same time.
        uploads.MarkSucceeded(claimed[0].Id, "cloud-1", T0.AddSeconds(5), true);
        uploads.MarkFailed(claimed[1].Id, "forbidden", T0);
        Assert.That(uploads.FindCloudMediaIdForKey("e1", "k1"), Is.EqualTo("cloud-1"));
        Assert.That(uploads.TryGetByEventAndKey("e1", "k1")!.ConfirmedAt, Is.EqualTo(T0.AddSeconds(5)));
        Assert.That(uploads.GetLastSucceededAt("e1"), Is.EqualTo(T0.AddSeconds(5)));
        // Neither the succeeded row nor the failed one counts as active, giving zero active and
        // one failed.
        Assert.That((uploads.CountActive("e1"), uploads.CountFailed("e1")), Is.EqualTo((0, 1)));
    }

    [Test]
    public void UploadQueue_ClaimsEarliestDueFirst_AndHoldsBackedOffRowsUntilDue()
    {
        using var data = new TestData();
        var uploads = new UploadQueueRepository(data.OpenDatabase());
        foreach (var key in new[] { "k1", "k2", "k3" })
            uploads.TryEnqueue("e1", key, $"/w/{key}.jpg", 10, "image/jpeg", 1, 1, null, null, T0);
        // All three rows are due at T0, and k1 is claimed first.
        var first = uploads.ClaimReadyRows("e1", 1, T0).Single();
        Assert.That(first.LocalMediaKey, Is.EqualTo("k1"));

        // Rearming sets attempts to 1 and the due time to T0+1min. At T0 only k2 and k3 are
        // claimed. At T0+59s nothing is due. At T0+1min k1 returns with Attempts 1.
        uploads.RearmForRetry(first.Id, 1, T0.AddMinutes(1), "timeout", T0);
        Assert.That(uploads.ClaimReadyRows("e1", 5, T0).Select(r => r.LocalMediaKey), Is.EqualTo(new[] { "k2", "k3" }));
        Assert.That(uploads.ClaimReadyRows("e1", 5, T0.AddSeconds(59)), Is.Empty);
        Assert.That(uploads.ClaimReadyRows("e1", 5, T0.AddMinutes(1)).Single().Attempts, Is.EqualTo(1));

        // A process that died mid-upload leaves rows 'uploading'; the sweep spares this one's own.
        Assert.That(uploads.SweepInterruptedToQueued("e1", [first.Id], T0), Is.EqualTo(2));
    }

    [Test]
    public void UploadQueue_WatchFolderCountsAndPagesLeaveOutOtherFoldersAndRemovedMedia()
    {
        using var data = new TestData();
        var db = data.OpenDatabase();
        var uploads = new UploadQueueRepository(db);
        var folder = Path.Combine(data.Root, "Event");
        uploads.TryEnqueue("e1", "in1", Path.Combine(folder, "a.jpg"), 10, "image/jpeg", 1, 1, null, null, T0);
        // EVENT differs from Event only by case and is still counted, so the folder match here
        // ignores case. Event2 shares the prefix but is a different folder and stays out.
        uploads.TryEnqueue("e1", "in2", Path.Combine(data.Root, "EVENT", "b.jpg"), 10, "image/jpeg", 1, 1, null, null, T0.AddSeconds(1));
        uploads.TryEnqueue("e1", "out", Path.Combine(data.Root, "Event2", "c.jpg"), 10, "image/jpeg", 1, 1, null, null, T0);
        uploads.TryEnqueue("e2", "other", Path.Combine(folder, "d.jpg"), 10, "image/jpeg", 1, 1, null, null, T0);
        uploads.TryEnqueue("e1", "gone", Path.Combine(folder, "e.jpg"), 10, "image/jpeg", 1, 1, null, null, T0);
        // "gone" lies inside the folder but is recorded as removed, so it is left out. The e2 row
        // is left out because it belongs to another event.
        new RemovedMediaRepository(db).Record("e1", ["gone"], T0);

        Assert.That(uploads.CountByEventScopedToWatchFolder("e1", folder + Path.DirectorySeparatorChar), Is.EqualTo(2));
        // Pages come newest first. in2 was enqueued one second later and leads, so offset 1 leaves
        // only in1.
        Assert.That(uploads.ListByEventPagedScopedToWatchFolder("e1", folder, 0, 10).Select(r => r.LocalMediaKey),
            Is.EqualTo(new[] { "in2", "in1" }));
        Assert.That(uploads.ListByEventPagedScopedToWatchFolder("e1", folder, 1, 10).Single().LocalMediaKey, Is.EqualTo("in1"));
    }

    [Test]
    public void UploadQueue_RearmsRetryableFailures_ButNotClearedOnes()
    {
        using var data = new TestData();
        var uploads = new UploadQueueRepository(data.OpenDatabase());
        foreach (var key in new[] { "k1", "k2", "k3" })
            uploads.TryEnqueue("e1", key, $"/w/{key}.jpg", 10, "image/jpeg", 1, 1, null, null, T0);
        var rows = uploads.ClaimReadyRows("e1", 3, T0);
        // k1 spends its retries and then fails as exhausted. k2 fails outright as forbidden. k3 is
        // rearmed without penalty and then cleared as removed, and the clear returns a count of 1.
        uploads.RearmForRetry(rows[0].Id, 3, T0, "timeout", T0);
        uploads.MarkFailed(rows[0].Id, "retry_budget_exhausted: timeout", T0);
        uploads.MarkFailed(rows[1].Id, "forbidden", T0);
        uploads.RearmWithoutPenalty(rows[2].Id, T0, "shutdown_abandon", T0);
        Assert.That(uploads.ClearRemoved("e1", ["k3"], T0), Is.EqualTo(1));

        // k1 and k2 are retryable failures. The cleared k3 counts as permanently unresolvable
        // instead, although its status reads Failed.
        Assert.That(uploads.CountRetryableFailed("e1"), Is.EqualTo(2));
        Assert.That(uploads.IsKeyPermanentlyUnresolvable("e1", "k3"), Is.True);
        Assert.That(uploads.IsKeyPermanentlyUnresolvable("e1", "k1"), Is.False);
        // Bulk rearming takes only k1 and k2, resetting their attempts to 0 and clearing the last
        // error.
        Assert.That(uploads.RearmAllFailed("e1", T0), Is.EqualTo(2));
        var rearmed = uploads.TryGetByEventAndKey("e1", "k1")!;
        Assert.That((rearmed.Status, rearmed.Attempts, rearmed.LastError), Is.EqualTo((UploadQueueStatus.Queued, 0, (string?)null)));
        Assert.That(uploads.TryGetByEventAndKey("e1", "k3")!.Status, Is.EqualTo(UploadQueueStatus.Failed));
        // Rearming by row id does take the cleared k3 row, which the bulk rearm passed over.
        Assert.That(uploads.RearmFailedRow(uploads.TryGetByEventAndKey("e1", "k3")!.Id, T0), Is.True);
    }

    [Test]
    public void ShareAndPrintQueues_TakeClaimFinishRearmAndCount()
    {
        using var data = new TestData();
        var db = data.OpenDatabase();
        var shares = new ShareQueueRepository(db);
        // Enqueue returns the row id, which MarkSent uses below.
        var sms = shares.Enqueue("e1", ShareQueueType.Sms, "+15550100", "k1", true, "ok", T0);
        shares.Enqueue("e1", ShareQueueType.Email, "a@b.example", "k1", true, "ok", T0);
        var sending = shares.ClaimDue("e1", 5, T0);
        Assert.That(sending.Select(r => r.Status), Is.All.EqualTo(ShareQueueStatus.Sending));
        shares.MarkSent(sms, ["log-1"], T0, T0);
        // The row that is not the SMS is the email, and it is the one marked failed.
        shares.MarkFailed(sending.Single(r => r.Id != sms).Id, "timeout", T0);
        // One sent, one failed and none active. Rearming all failed rows then brings back exactly
        // that one.
        Assert.That((shares.CountSent("e1"), shares.CountFailed("e1"), shares.CountActive("e1")), Is.EqualTo((1, 1, 0)));
        Assert.That(shares.RearmAllFailed("e1", T0), Is.EqualTo(1));

        var prints = new PrintQueueRepository(db);
        prints.Enqueue("e1", "k1", 2, "standard", T0);
        prints.Enqueue("e1", "k2", 1, "standard", T0);
        var printing = prints.ClaimDue("e1", 5, T0);
        Assert.That(printing.Select(r => r.Status), Is.All.EqualTo(PrintQueueStatus.Printing));
        prints.MarkDone(printing[0].Id, T0);
        prints.MarkFailed(printing[1].Id, "paper_out", T0);
        // With one row done and one failed, nothing is active. The rearm makes the failed row
        // active again, so the count becomes 1.
        Assert.That((prints.CountActive("e1"), prints.CountFailed("e1")), Is.EqualTo((0, 1)));
        Assert.That(prints.RearmAllFailed("e1", T0), Is.EqualTo(1));
        Assert.That(prints.CountActive("e1"), Is.EqualTo(1));

        // A spooled row that fails and is retried is claimed again as not yet spooled.
        var again = prints.ClaimDue("e1", 5, T0).Single();
        prints.MarkSpooled(again.Id, 7, T0);
        prints.RearmForRetry(again.Id, 1, T0, "submit_failed", T0);
        // This claim's result is not read; only its effect on the spooled list is checked.
        prints.ClaimDue("e1", 5, T0);
        Assert.That(prints.ListSpooled("e1"), Is.Empty);
    }
}
