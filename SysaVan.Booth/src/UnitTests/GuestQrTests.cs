/*
 * Tests the guest QR link against a cloud test host and a live event booth on the same data. An
 * original photo dropped into the watch folder is queued, then marked uploaded under the cloud id
 * m1. A kept capture state is then handed to GuestQr. With AutoTransformEnabled set in the
 * manifest, the link comes from an ai-collection share. After the manifest is rewritten without it
 * and the link restarted, a plain qr share carries m1 as its media id.
 */
using SysaVan.Booth.Models;
using SysaVan.Booth.Services.Capture.Kiosk;
using SysaVan.Booth.Services.Capture.Session;
using SysaVan.Booth.Services.LocalMediaKey;
using SysaVan.Booth.Services.Share;
using SysaVan.Booth.Services.Variants;

namespace SysaVan.Booth.UnitTests;

public sealed class GuestQrTests
{
    /// <summary>
    /// CancelAfter supplies the token that bounds every wait in the test to 60 seconds.
    /// </summary>
    [Test, CancelAfter(60_000)]
    public async Task The_guest_QR_links_the_AI_collection_and_the_plain_share_when_AI_is_off(CancellationToken ct)
    {
        await using var host = await CloudTestHost.StartAsync();
        await host.PairAsync();
        host.Cloud.SetPaid(true);
        var eventId = await host.CreateEventAsync(new { name = "Gala" });
        await using var booth = new EventBooth(host.Data);
        var watch = Directory.CreateDirectory(Path.Combine(host.Data.Root, "Watch")).FullName;
        var manifest = new SyncManifest
        {
            EventId = eventId, PublicGalleryUrl = "https://gallery.example/g/gala",
            Branding = new SyncBranding { AutoTransformEnabled = true }, Capture = new SyncCapture(),
        };
        var manifests = JobRig.Manifest(host.Data.Paths, manifest);
        await booth.Service.StartAsync(eventId, watch, ct);
        // A kept original, uploaded: the cloud knows it as m1.
        var original = JobRig.Jpeg(Path.Combine(watch, "original-01.jpg"));
        await JobRig.Until(() => booth.Uploads.TryGetByEventAndPath(eventId, original) is not null, ct);
        // Marking the row succeeded with m1 gives the share a cloud media id to send.
        booth.Uploads.MarkSucceeded(booth.Uploads.TryGetByEventAndPath(eventId, original)!.Id, "m1", DateTimeOffset.UtcNow, true);

        var share = host.Make<DeviceShareApiClient>();
        // The AI link is given the plain link; the second half shows the plain share being used
        // once AI is off in the manifest.
        var link = host.Make<AiCollectionGuestQrLink>(share, manifests, host.Make<PlainGuestQrLink>(share, manifests));
        using var qr = host.Make<GuestQr>(booth.Service, manifests, booth.Uploads, new VariantMediaRepository(host.Data.OpenDatabase()), link,
            host.Make<LocalMediaKeyComputer>(host.Make<FfprobeDimensionExtractor>()));
        var kept = CaptureEngineState.Idle with { Kept = true, Outputs = [new CaptureOutput("original", 1, original, original)] };
        qr.Follow(kept);
        // Settled completes once the link for the followed state has been resolved.
        await qr.Settled;
        Assert.That(qr.State.Link, Does.StartWith("https://gallery.example/"));
        Assert.That(host.Cloud.Shares.Last().Kind, Is.EqualTo("ai-collection"));

        // AI collection off: the plain share of what guests see.
        JobRig.Manifest(host.Data.Paths, manifest with { Branding = new SyncBranding() });
        // Stopping and following again makes GuestQr read the rewritten manifest and create a new
        // share.
        qr.Stop();
        qr.Follow(kept);
        await qr.Settled;
        Assert.That(qr.State.Link, Does.StartWith("https://gallery.example/"));
        Assert.That((host.Cloud.Shares.Last().Kind, host.Cloud.Shares.Last().Body["mediaIds"]![0]!.ToString()), Is.EqualTo(("qr", "m1")));
    }
}
