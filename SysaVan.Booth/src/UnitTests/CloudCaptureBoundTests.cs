/*
 * Runs the upload engine and event sync against the in-process test cloud. In the first test, a
 * queued photo is presigned, put to storage and confirmed. After the cloud stops, a second photo
 * fails in transport until its retry budget runs out. In the second test, RealSyncService writes
 * the manifest and assets into one event folder and falls back to the saved manifest when the
 * cloud is down, unless the booth is lapsed. WaitForAsync returns the value it polled, so
 * assertions can read the very row it waited for.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using SysaVan.Booth.Models;
using SysaVan.Booth.Services;
using SysaVan.Booth.Services.Storage;
using SysaVan.Booth.Services.Sync;
using SysaVan.Booth.Services.Upload;

namespace SysaVan.Booth.UnitTests;

/// <summary>Uploads and event sync against the stand-in cloud.</summary>
public sealed class CloudCaptureBoundTests
{
    [Test]
    public async Task A_queued_photo_is_presigned_put_and_confirmed_and_a_failing_one_backs_off_until_failed()
    {
        await using var host = await CloudTestHost.StartAsync();
        await host.PairAsync();
        host.Cloud.SetPaid(true);
        var eventId = await host.CreateEventAsync(new { name = "Party" });
        var db = host.Data.OpenDatabase();
        var queue = new UploadQueueRepository(db);
        var photo = Path.Combine(host.Data.Root, "photo.jpg");
        await File.WriteAllBytesAsync(photo, [1, 2, 3, 4, 5]);
        // The gate starts shut so the engine begins as if signed out and has to sweep the claimed
        // row back once the gate opens.
        var gate = new OneEventGate(eventId) { Shut = true };
        await using var engine = new UploadEngineHostedService(queue, host.Make<DeviceMediaApiClient>(), host.Make<S3UploadClient>(),
            gate, new UploadQueuePublisher(queue, new ShareQueueRepository(db), host.Make<UploadQueueObserver>()),
            host.Services.GetRequiredService<BoothNotificationBus>(), new UploadThroughputTracker(TimeProvider.System), new UploadEngineWakeSignal(),
            NullLogger<UploadEngineHostedService>.Instance, TimeProvider.System, maxConcurrent: 1, maxAttempts: 3,
            baseBackoff: TimeSpan.FromMilliseconds(20), maxBackoff: TimeSpan.FromMilliseconds(50), tickInterval: TimeSpan.FromMilliseconds(50));

        // The size 5 matches the five bytes written to the photo file.
        queue.TryEnqueue(eventId, "key-1", photo, 5, "image/jpeg", 1, 1, null, null, DateTimeOffset.UtcNow);
        // Left uploading by a run that crashed, and the booth starts signed out: once the gate opens,
        // the photo is swept back and sent.
        queue.ClaimReadyRows(eventId, 1, DateTimeOffset.UtcNow);
        await engine.StartAsync(default);
        // Several gate calls while shut show the engine kept polling instead of stopping.
        await WaitForAsync(() => gate.Asked, asked => asked > 2);
        gate.Shut = false;
        var done = await WaitForAsync(() => queue.TryGetByEventAndKey(eventId, "key-1")!, r => r.Status == UploadQueueStatus.Succeeded);
        // The stored cloud id must be the one the cloud gave the media for this event and key, and
        // the object put must hold exactly the five bytes written.
        Assert.That(done.CloudMediaId, Is.EqualTo(host.Cloud.Media[(eventId, "key-1")].Id));
        Assert.That(host.Cloud.Objects[host.Cloud.Media[(eventId, "key-1")].S3Key].Bytes, Is.EqualTo(new byte[] { 1, 2, 3, 4, 5 }));

        // The cloud goes away: each attempt fails in transport and backs off, until the limit.
        await host.App.StopAsync();
        queue.TryEnqueue(eventId, "key-2", photo, 5, "image/jpeg", 1, 1, null, null, DateTimeOffset.UtcNow);
        // With three attempts, backoff of 20 to 50 ms and a 50 ms tick, the row reaches Failed
        // well within the ten-second poll limit.
        var failed = await WaitForAsync(() => queue.TryGetByEventAndKey(eventId, "key-2")!, r => r.Status == UploadQueueStatus.Failed);
        // The last error begins with the exhausted budget and names presign_network, so the
        // attempts failed at presigning, before any put.
        Assert.That(failed.LastError, Does.StartWith("retry_budget_exhausted: presign_network"));
    }

    [Test]
    public async Task Event_sync_writes_the_event_folder_and_falls_back_to_the_saved_manifest_when_the_cloud_is_down()
    {
        await using var host = await CloudTestHost.StartAsync();
        await host.PairAsync();
        host.Cloud.SetPaid(true);
        var eventId = await host.CreateEventAsync(new
        {
            name = "Expo",
            branding = new { primaryColor = "#112233" },
            assets = new[] { new { logicalName = "logo", contentType = "image/png", base64 = Convert.ToBase64String([7, 7, 7]) } },
        });
        // The sync service reads lapsed through the Func captured here, so flipping it later
        // changes what the service sees without rebuilding it.
        var lapsed = false;
        var store = host.Make<SyncManifestStore>();
        var sync = host.Make<RealSyncService>(host.Make<DeviceSyncApiClient>(), host.Make<BrandingAssetDownloader>(), store,
            new Func<bool>(() => lapsed));

        Assert.That(await sync.SyncAsync(eventId, default), Is.InstanceOf<SyncResult.Ok>());
        var dir = store.GetEventDirectory(eventId);
        var manifest = (await store.ReadAsync(eventId, default))!;
        // The logo asset named logo with type image/png is recorded at the relative path
        // assets/logo.png.
        Assert.That((manifest.Name, manifest.Branding.PrimaryColor, manifest.Assets.Single().RelativePath), Is.EqualTo(("Expo", "#112233", "assets/logo.png")));
        Assert.That(File.ReadAllBytes(Path.Combine(dir, "assets", "logo.png")), Is.EqualTo(new byte[] { 7, 7, 7 }));
        // The events root holds exactly one folder, so the sync wrote only into this event's
        // folder.
        Assert.That(Directory.GetDirectories(Path.GetDirectoryName(dir)!), Has.Length.EqualTo(1));

        await host.App.StopAsync();
        // With the cloud down, the result must carry the SyncedAt of the manifest saved by the
        // first sync.
        Assert.That(await sync.SyncAsync(eventId, default), Is.EqualTo(new SyncResult.UsingSaved(manifest.SyncedAt)));
        // A booth known to be lapsed doesn't reopen the event from its saved sync.
        lapsed = true;
        Assert.That(await sync.SyncAsync(eventId, default), Is.InstanceOf<SyncResult.Failed>());
    }

    /// <summary>
    /// Checks up to 200 times, 50 ms apart. On timeout Assert.Fail throws, so the default return is
    /// never reached.
    /// </summary>
    private static async Task<T> WaitForAsync<T>(Func<T> read, Func<T, bool> done)
    {
        for (var i = 0; i < 200; i++)
        {
            var value = read();
            if (done(value)) return value;
            await Task.Delay(50);
        }
        Assert.Fail("Timed out waiting");
        return default!;
    }
}
