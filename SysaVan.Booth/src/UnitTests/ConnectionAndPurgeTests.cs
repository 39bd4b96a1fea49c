/*
 * Exercises two services against CloudTestHost and a test database. The first is the connection
 * test, which is refused until the cloud marks the booth paid and then reports a positive upload
 * speed. The second is the share-queue purger, which on start deletes sent and failed rows older
 * than their separate retention periods and leaves active rows untouched.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Time.Testing;
using SysaVan.Booth.Services.Diagnostics;
using SysaVan.Booth.Services.Share;
using SysaVan.Booth.Services.Storage;
using SysaVan.Booth.Services.Upload;

namespace SysaVan.Booth.UnitTests;

/// <summary>The dashboard's speed test against the stand-in cloud, and the share queue's PII purge.</summary>
public class ConnectionAndPurgeTests
{
    [Test]
    public async Task SpeedTest_MeasuresTwoUploads_AndAnUnpaidBoothIsRefused()
    {
        await using var host = await CloudTestHost.StartAsync();
        // Pairing comes first so the device API client has credentials for the speed test.
        await host.PairAsync();
        var eventId = await host.CreateEventAsync(new { name = "Party" });
        var test = new ConnectionTestService(host.Make<DeviceMediaApiClient>(), host.Services.GetRequiredService<IHttpClientFactory>(),
            new UploadThroughputTracker(TimeProvider.System), NullLogger<ConnectionTestService>.Instance);

        // Unpaid, the run fails with no speed and the reason text instead of measuring.
        Assert.That(await test.RunAsync(eventId, default), Is.EqualTo(new ConnectionTestResult(false, null, "subscription required")));
        host.Cloud.SetPaid(true);
        var measured = await test.RunAsync(eventId, default);
        // The failure reason is the assertion message, so a failed measurement shows why.
        Assert.That(measured.Ok, Is.True, measured.FailureReason);
        Assert.That(measured.UploadMbps, Is.GreaterThan(0));
    }

    [Test]
    public async Task Purge_DeletesSentAndFailedRowsPastTheirRetention_Only()
    {
        using var data = new TestData();
        await using var booth = new EventBooth(data);
        var shares = new ShareQueueRepository(data.OpenDatabase());
        var t0 = DateTimeOffset.UtcNow;
        var sent = shares.Enqueue("ev", ShareQueueType.Sms, "+15551234567", "k1", true, "ok", t0);
        shares.MarkSent(sent, ["log-1"], t0, t0);
        var failed = shares.Enqueue("ev", ShareQueueType.Email, "a@b.c", "k2", true, "ok", t0);
        shares.MarkFailed(failed, "bounced", t0);
        // This third row stays queued, and the purge must leave active rows alone.
        shares.Enqueue("ev", ShareQueueType.Email, "c@d.e", "k3", true, "ok", t0);

        // Forty days on: past the 30-day retention of sent rows, within the 90 days of failed ones.
        var time = new FakeTimeProvider(t0.AddDays(40));
        // Retention is 30 days for sent rows and 90 days for failed ones, with a 24-hour interval.
        // The fake clock never advances, so only the start-up purge runs.
        await using var purger = new SharePiiPurgerHostedService(shares, new UploadQueuePublisher(new UploadQueueRepository(data.OpenDatabase()), shares,
            new UploadQueueObserver(NullLogger<UploadQueueObserver>.Instance, time)), booth.Service,
            NullLogger<SharePiiPurgerHostedService>.Instance, time, TimeSpan.FromDays(30), TimeSpan.FromDays(90), TimeSpan.FromHours(24));
        await purger.StartAsync(default);

        // The first purge runs at start, on the purger's own task.
        for (var i = 0; i < 100 && shares.CountSent("ev") > 0; i++) await Task.Delay(20);
        Assert.That((shares.CountSent("ev"), shares.CountFailed("ev"), shares.CountActive("ev")), Is.EqualTo((0, 1, 1)));
    }
}
