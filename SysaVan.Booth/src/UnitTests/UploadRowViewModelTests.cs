/*
 * Unit tests that build UploadQueueRow records through the Row helper and check what
 * UploadRowViewModel.FromQueueRow makes of them: display status, label, file name, size text,
 * progress bar and error message for each queue status. Each test builds its own row, and only the
 * fields it passes vary; Row fills the rest with fixed values.
 */
using SysaVan.Booth.Services.Storage;
using SysaVan.Booth.ViewModels;

namespace SysaVan.Booth.UnitTests;

public class UploadRowViewModelTests {
    [Test]
    public void FromQueueRow_MapsQueued() {
        // Fields passed as null here are filled in by Row, where NextRetryAt and UploadedAt fall
        // back to CreatedAt.
        var row = Row(
            Id: 1,
            FilePath: "photo.jpg",
            FileSizeBytes: 1234,
            RetryCount: 0,
            Status: UploadQueueStatus.Queued,
            NextRetryAt: null,
            LastError: null,
            CreatedAt: DateTimeOffset.UtcNow,
            UploadedAt: null,
            CloudAssetId: null);

        var vm = UploadRowViewModel.FromQueueRow(row);

        Assert.That(vm.Status, Is.EqualTo(UploadRowDisplayStatus.Queued));
        Assert.That(vm.StatusLabel, Is.EqualTo("Queued"));
        Assert.That(vm.FileName, Is.EqualTo("photo.jpg"));
        // 1234 bytes is 1234 / 1024 ≈ 1.205 KB, which FormatSize renders as "1.2 KB", so this
        // check pins only the unit.
        Assert.That(vm.SizeDisplay, Does.Contain("KB"));
        Assert.That(vm.ProgressPercent, Is.EqualTo(0));
        Assert.That(vm.IsFailed, Is.False);
    }

    [Test]
    public void FromQueueRow_MapsUploading() {
        // A forward-slash path is still split by Path.GetFileName, giving "shot.png"; 5_000_000
        // bytes would show as "4.8 MB".
        var row = Row(2, "C:/Booth/Output/shot.png", 5_000_000, 0,
            UploadQueueStatus.Uploading, null, null, DateTimeOffset.UtcNow, null, null);

        var vm = UploadRowViewModel.FromQueueRow(row);

        Assert.That(vm.Status, Is.EqualTo(UploadRowDisplayStatus.Uploading));
        // Compared against the constant rather than a literal, so changing the hint value keeps
        // this test passing.
        Assert.That(vm.ProgressPercent, Is.EqualTo(UploadRowViewModel.UploadingHintPercent));
        Assert.That(vm.FileName, Is.EqualTo("shot.png"));
    }

    [Test]
    public void FromQueueRow_MapsFailed_UsesTerminalSyntheticPercent() {
        // RetryCount is not read by FromQueueRow, so the three retries here do not change the
        // result; only Status and LastError matter.
        var row = Row(3, "x.mp4", 100_000_000, 3,
            UploadQueueStatus.Failed, null, "server said no", DateTimeOffset.UtcNow, null, null);

        var vm = UploadRowViewModel.FromQueueRow(row);

        Assert.That(vm.Status, Is.EqualTo(UploadRowDisplayStatus.Failed));
        Assert.That(vm.IsFailed, Is.True);
        // A failed row shows a full bar of 100, so the UI must tell failure apart by IsFailed and
        // StatusLabel, not by progress.
        Assert.That(vm.ProgressPercent, Is.EqualTo(100));
        // The test expects UploadErrorLabels.Humanize to return this plain text unchanged.
        Assert.That(vm.ErrorMessage, Is.EqualTo("server said no"));
    }

    [Test]
    [Ignore("Error text of an older uploader: nothing in the code stores it; UploadErrorLabels maps error codes")]
    public void FromQueueRow_HumanizesTechnicalUploadErrors() {
        var row = Row(4, @"C:\Booth\Output\shot.png", 5_000_000, 3,
            UploadQueueStatus.Failed, null, "HTTP 413 from POST http://127.0.0.1:7123/api/upload/ES123: frame too large", DateTimeOffset.UtcNow, null, null);

        var vm = UploadRowViewModel.FromQueueRow(row);

        Assert.That(vm.ErrorMessage, Is.EqualTo("The photo was too large to send."));
    }

    [Test]
    [Ignore("Error text of an older uploader: nothing in the code stores it; UploadErrorLabels maps error codes")]
    public void FromQueueRow_HumanizesMissingQueuedFiles() {
        var row = Row(5, @"C:\Booth\Output\shot.png", 5_000_000, 3,
            UploadQueueStatus.Failed, null, $"Copy to Output failed: '{@"C:\Booth\Photos\shot.png"}' was not found.", DateTimeOffset.UtcNow, null, null);

        var vm = UploadRowViewModel.FromQueueRow(row);

        Assert.That(vm.ErrorMessage, Is.EqualTo("The queued photo file is no longer available."));
    }

    // The row in the queue's shape (Services/Storage/UploadQueueRow.cs), from the fields these tests set.
    private static UploadQueueRow Row(long Id, string FilePath, long FileSizeBytes, int RetryCount, UploadQueueStatus Status,
        DateTimeOffset? NextRetryAt, string? LastError, DateTimeOffset CreatedAt, DateTimeOffset? UploadedAt, string? CloudAssetId) =>
        new(Id, "ev", $"k{Id}", FilePath, FileSizeBytes, "image/jpeg", CloudAssetId, Status, RetryCount, NextRetryAt ?? CreatedAt,
            LastError, CreatedAt, UploadedAt ?? CreatedAt, 0, 0, null, null, null, null, null, null, null, null, null, null);
}
