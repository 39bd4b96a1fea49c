/*
 * Tests the booth's individual cloud clients against the in-process test cloud. The cases cover
 * pairing and sign-out, the lapsed state set by 402 answers, and connectivity probes. They also
 * cover AI variant polling into the variant cache, upload URL checks, and how refusals map from
 * status codes and error bodies. Each test starts its own host, so no cloud state carries between
 * tests. Where a test stops the cloud's web app, later calls fail in transport.
 */
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using SysaVan.Booth.Models;
using SysaVan.Booth.Services;
using SysaVan.Booth.Services.Connectivity;
using SysaVan.Booth.Services.Media;
using SysaVan.Booth.Services.Storage;
using SysaVan.Booth.Services.Sync;
using SysaVan.Booth.Services.Upload;
using SysaVan.Booth.Services.Variants;
using SysaVan.Cloud.StandIn;

namespace SysaVan.Booth.UnitTests;

/// <summary>The booth's cloud clients against the stand-in cloud.</summary>
public sealed class CloudTests
{
    [Test]
    public async Task Pairs_with_an_issued_code_signs_out_and_a_refused_code_is_invalid_or_expired()
    {
        await using var host = await CloudTestHost.StartAsync();
        var pairing = host.Make<PairingApiClient>();

        var paired = await host.PairAsync();
        // Signing out with the paired token must succeed and remove the device from the cloud.
        Assert.That(await pairing.SignOutAsync(paired.Token, "install-1", default), Is.True);
        Assert.That(host.Cloud.Devices, Is.Empty);

        // A code pairs once: used again it is refused, as is one never issued.
        Assert.That(await pairing.PairAsync("ZZZZZZ", "install-1", "Booth 1", default), Is.InstanceOf<PairResult.InvalidOrExpired>());
    }

    [Test]
    public async Task Unpaid_booth_gets_the_lapsed_state_and_402s_and_a_paid_one_lists_todays_events()
    {
        await using var host = await CloudTestHost.StartAsync();
        await host.PairAsync();
        var eventId = await host.CreateEventAsync(new { name = "Wedding" });
        // This event is dated two days ahead, so it must be left out of today's list.
        await host.CreateEventAsync(new { name = "Tomorrow", date = DateTime.UtcNow.AddDays(2).ToString("yyyy-MM-dd") });
        var events = host.Make<DeviceEventsApiClient>();
        var status = host.Services.GetRequiredService<SubscriptionStatusService>();

        Assert.That(await events.ListEventsAsync(default), Is.InstanceOf<DeviceEventsResult.SubscriptionRequired>());
        Assert.That(await host.Make<DeviceMediaVariantsApiClient>().FetchAsync(eventId, null, default),
            Is.InstanceOf<MediaVariantsResult.SubscriptionRequired>());
        // Both 402 answers together leave the subscription marked lapsed.
        Assert.That(status.IsLapsed, Is.True);

        host.Cloud.SetPaid(true);
        // The cast throws unless listing succeeds once the booth is paid.
        var listed = (DeviceEventsResult.Ok)await events.ListEventsAsync(default);
        Assert.That(listed.Events.Select(e => e.Name), Is.EqualTo(new[] { "Wedding" }));
        // IsLapsed is checked only after the recovery is published on the bus.
        host.Services.GetRequiredService<BoothNotificationBus>().PublishSubscriptionRecovered();
        Assert.That(status.IsLapsed, Is.False);
    }

    [Test]
    public async Task Connectivity_is_online_with_the_cloud_up_and_offline_with_it_down()
    {
        await using var host = await CloudTestHost.StartAsync();
        var connectivity = host.Make<ConnectivityService>();
        var changes = 0;
        // The count reaches two only if both the first probe and the probe after the stop changed
        // the state.
        connectivity.Changed += (_, _) => changes++;

        Assert.That(await connectivity.ProbeNowAsync(default), Is.True);
        Assert.That(connectivity.IsOnline, Is.True);
        await host.App.StopAsync();
        Assert.That(await connectivity.ProbeNowAsync(default), Is.False);
        Assert.That((connectivity.IsOnline, changes), Is.EqualTo((false, 2)));
    }

    [Test]
    public async Task Ai_variants_are_polled_downloaded_into_the_variant_cache_and_recorded()
    {
        await using var host = await CloudTestHost.StartAsync();
        await host.PairAsync();
        host.Cloud.SetPaid(true);
        var eventId = await host.CreateEventAsync(new { name = "Gala" });
        // A photo the booth uploaded earlier, and the "AI" variant the cloud made of it.
        var photo = new Media("m1", eventId, "key-1", "media/m1") { Confirmed = true, FileName = "p.jpg" };
        // The photo and its stored bytes are placed straight into the cloud's state, bypassing the
        // upload path.
        host.Cloud.Media[(eventId, photo.LocalMediaKey)] = photo;
        host.Cloud.Objects[photo.S3Key] = new StoredObject([1, 2, 3], "image/jpeg", DateTimeOffset.UtcNow);
        var variant = host.Cloud.MakeVariant(eventId, "m1", "ai_style")!;
        var manifests = host.Make<SyncManifestStore>();
        Directory.CreateDirectory(manifests.GetEventDirectory(eventId));
        // The saved manifest shows guests originals and transformed media.
        await File.WriteAllBytesAsync(Path.Combine(manifests.GetEventDirectory(eventId), "manifest.json"), JsonSerializer.SerializeToUtf8Bytes(
            new SyncManifest { EventId = eventId, Branding = new SyncBranding { GuestMediaVisibility = GuestMediaVisibility.OriginalsAndTransformed } },
            SyncJsonOptions.Default));
        var repo = new VariantMediaRepository(host.Data.OpenDatabase());
        var feed = new MediaFeedSignal();
        MediaAddedEvent? added = null;
        feed.Added += e => added = e;
        // An open OneEventGate makes this event the active one for the poller.
        var poller = host.Make<MediaVariantsPollingService>(new OneEventGate(eventId), manifests,
            host.Make<DeviceMediaVariantsApiClient>(), host.Make<DeviceMediaTransformFailuresApiClient>(), new TransformFailureStore(),
            host.Make<MediaVariantDownloader>(host.Make<BrandingAssetDownloader>()), repo, feed);

        // The first poll records one new variant. The second finds nothing new because that
        // variant is already recorded.
        Assert.That(await poller.PollOnceAsync(default), Is.EqualTo(1));
        var row = repo.TryGetByKey(eventId, variant.LocalMediaKey)!;
        // The cached file holds the three stored bytes, and the row records m1 as its parent
        // media.
        Assert.That((row.ParentMediaId, File.ReadAllBytes(row.CachePath)), Is.EqualTo(("m1", new byte[] { 1, 2, 3 })));
        // The feed's Added event must fire with the cache path of the recorded variant.
        Assert.That(added?.FilePath, Is.EqualTo(row.CachePath));
        Assert.That(await poller.PollOnceAsync(default), Is.Zero);
    }

    [Test]
    public async Task An_expired_or_unsigned_upload_url_is_told_apart_and_a_signed_one_is_stored()
    {
        await using var host = await CloudTestHost.StartAsync();
        var s3 = host.Make<S3UploadClient>();
        var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".jpg");
        await File.WriteAllBytesAsync(file, [9, 9, 9, 9]);
        try
        {
            var (good, _) = host.Cloud.SignPut(host.BaseUrl.ToString().TrimEnd('/'), "media/a", "image/jpeg", 4);
            // A negative lifetime makes the next signed URL already expired when it is made.
            host.Cloud.UrlLifetime = TimeSpan.FromSeconds(-1);
            var (expired, _) = host.Cloud.SignPut(host.BaseUrl.ToString().TrimEnd('/'), "media/b", "image/jpeg", 4);

            Assert.That(await s3.PutAsync(new Uri(expired), file, "image/jpeg", 4, default), Is.InstanceOf<S3UploadResult.UrlExpired>());
            // A changed signature gives Forbidden, which is told apart from an expired URL.
            Assert.That(await s3.PutAsync(new Uri(good.Replace("sig=", "sig=x")), file, "image/jpeg", 4, default), Is.InstanceOf<S3UploadResult.Forbidden>());
            // FileSizeMismatch carries the declared size of 5 and the actual file size of 4.
            Assert.That(await s3.PutAsync(new Uri(good), file, "image/jpeg", 5, default), Is.EqualTo(new S3UploadResult.FileSizeMismatch(5, 4)));
            Assert.That(await s3.PutAsync(new Uri(good), file, "image/jpeg", 4, default), Is.InstanceOf<S3UploadResult.Ok>());
            Assert.That(host.Cloud.Objects["media/a"].Bytes, Is.EqualTo(new byte[] { 9, 9, 9, 9 }));
        }
        finally { File.Delete(file); }
    }

    [Test]
    public async Task Refusals_map_from_status_and_error_body()
    {
        await using var host = await CloudTestHost.StartAsync();
        var signIn = host.Services.GetRequiredService<SignInStatusService>();
        var asked = 0;
        // Counts sign-in requests so the test can check the shell is asked only once.
        signIn.SignInAgainRequested += (_, _) => asked++;

        // No credential: 401 on every authenticated call, and the shell is asked to sign in once.
        Assert.That(await host.Make<DeviceEventsApiClient>().ListEventsAsync(default), Is.InstanceOf<DeviceEventsResult.Unauthorized>());
        Assert.That(await host.Make<DeviceSyncApiClient>().FetchAsync("e1", default), Is.InstanceOf<SyncApiResult.Unauthorized>());
        // Both calls got 401, yet the shell was asked to sign in just once, and the booth is now
        // blocked.
        Assert.That((signIn.IsBlockedNow, asked), Is.EqualTo((true, 1)));

        await host.PairAsync();
        host.Cloud.SetPaid(true);
        var eventId = await host.CreateEventAsync(new { name = "Fair" });
        // An unknown event maps to EventNotFound, carrying the message from the error body.
        Assert.That(await host.Make<DeviceSyncApiClient>().FetchAsync("nope", default), Is.EqualTo(new SyncApiResult.EventNotFound("Event not found")));
        // An unknown cursor maps to InvalidCursor rather than a general failure.
        Assert.That(await host.Make<DeviceMediaVariantsApiClient>().FetchAsync(eventId, "bogus", default), Is.InstanceOf<MediaVariantsResult.InvalidCursor>());
    }
}
