/*
 * Drives the share relay hosted service end to end against the in-process test cloud. A text
 * queued for a photo waits for that photo's upload, then is sent with the photo's cloud id once
 * the upload succeeds. After the cloud is stopped, an email share for the same photo ends up
 * failed. The relay shares one database with the upload and share queue repositories, so the test
 * steers it only by writing rows and flipping the gate. The short backoff and tick values keep
 * every wait well inside the polling helper's limit of about ten seconds.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using SysaVan.Booth.Models;
using SysaVan.Booth.Services;
using SysaVan.Booth.Services.Share;
using SysaVan.Booth.Services.Storage;
using SysaVan.Booth.Services.Upload;
using SysaVan.Booth.Services.Variants;

namespace SysaVan.Booth.UnitTests;

/// <summary>The share relay sending the booth's texts to the stand-in cloud.</summary>
public sealed class CaptureShareRelayTests
{
    [Test]
    public async Task A_text_is_sent_once_its_photo_has_a_cloud_id_and_one_the_cloud_never_takes_backs_off_until_failed()
    {
        await using var host = await CloudTestHost.StartAsync();
        await host.PairAsync();
        host.Cloud.SetPaid(true);
        var eventId = await host.CreateEventAsync(new { name = "Party" });
        var db = host.Data.OpenDatabase();
        var shares = new ShareQueueRepository(db);
        var uploads = new UploadQueueRepository(db);
        // The gate starts shut, so the relay's first ticks see a signed-out booth and must keep
        // asking rather than drain anything.
        var gate = new OneEventGate(eventId) { Shut = true };
        await using var relay = new ShareRelayHostedService(shares, uploads, new VariantMediaRepository(db), host.Make<DeviceShareApiClient>(),
            gate, new UploadQueuePublisher(uploads, shares, host.Make<UploadQueueObserver>()), host.Make<UploadQueueObserver>(),
            host.Services.GetRequiredService<BoothNotificationBus>(), new ShareRelayWakeSignal(), NullLogger<ShareRelayHostedService>.Instance,
            TimeProvider.System, maxConcurrent: 1, maxAttempts: 3, baseBackoff: TimeSpan.FromMilliseconds(20),
            maxBackoff: TimeSpan.FromMilliseconds(50), tickInterval: TimeSpan.FromMilliseconds(50), bridgePerTickCap: 10);

        // The upload row and both shares name key-1, which is what ties each share to this photo.
        uploads.TryEnqueue(eventId, "key-1", "/p.jpg", 5, "image/jpeg", 1, 1, null, null, DateTimeOffset.UtcNow);
        var text = shares.Enqueue(eventId, ShareQueueType.Sms, "+15550100", "key-1", true, "ok", DateTimeOffset.UtcNow);
        // Left claimed by a run that crashed, and the booth starts signed out: once the gate opens,
        // the text is swept back and goes on.
        shares.ClaimDue(eventId, 1, DateTimeOffset.UtcNow);
        await relay.StartAsync(default);
        // More than two gate calls while shut shows the relay kept ticking before the gate opened.
        await WaitForAsync(() => gate.Asked > 2);
        gate.Shut = false;
        // Before the upload has a cloud id, the swept-back text must settle in WaitingUpload
        // rather than be sent.
        await WaitForAsync(() => shares.GetById(text)!.Status == ShareQueueStatus.WaitingUpload);
        // Marking the upload succeeded with cloud-1 is the only step that releases the waiting
        // text.
        uploads.MarkSucceeded(uploads.TryGetByEventAndKey(eventId, "key-1")!.Id, "cloud-1", DateTimeOffset.UtcNow, null);
        await WaitForAsync(() => shares.GetById(text)!.Status == ShareQueueStatus.Sent);
        // The cloud must receive the upload's cloud id as the first entry of mediaIds in the share
        // body.
        Assert.That(host.Cloud.Shares.Single().Body["mediaIds"]![0]!.GetValue<string>(), Is.EqualTo("cloud-1"));

        // Stopping the cloud's web app makes every later call fail in transport. The email share
        // reuses key-1, whose upload already has a cloud id, so the upload no longer holds it
        // back.
        await host.App.StopAsync();
        var lost = shares.Enqueue(eventId, ShareQueueType.Email, "a@b.example", "key-1", true, "ok", DateTimeOffset.UtcNow);
        await WaitForAsync(() => shares.GetById(lost)!.Status == ShareQueueStatus.Failed);
        // With maxAttempts set to 3, the failed share is asserted to have recorded exactly 2
        // attempts.
        Assert.That(shares.GetById(lost)!.Attempts, Is.EqualTo(2));
    }

    /// <summary>
    /// Polls every 50 ms for at most 200 rounds (about ten seconds), then asserts once more so a
    /// timeout fails with "timed out".
    /// </summary>
    private static async Task WaitForAsync(Func<bool> done)
    {
        for (var i = 0; i < 200 && !done(); i++) await Task.Delay(50);
        Assert.That(done(), Is.True, "timed out");
    }
}
