/*
 * Starts HeartbeatHostedService against the in-process test cloud and checks what the booth takes
 * from the cloud's answers. The trial watermark and the lapse flag must follow payment, and a
 * reported event version must trigger a sync of the running event. The dashboard's capture switch
 * and a show-guest-screens request must also arrive. Heartbeat builds the service on a 100 ms
 * tick, with a state provider over the booth's running event and fresh queue repositories. Each
 * test passes only the optional collaborator it watches. Until polls every 25 ms for about five
 * seconds.
 */
using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using SysaVan.Booth.Models;
using SysaVan.Booth.Services;
using SysaVan.Booth.Services.Capture;
using SysaVan.Booth.Services.Capture.Kiosk;
using SysaVan.Booth.Services.Imaging;
using SysaVan.Booth.Services.LocalMediaKey;
using SysaVan.Booth.Services.Storage;
using SysaVan.Booth.Services.Sync;
using SysaVan.Booth.Services.Upload;
using SysaVan.Booth.ViewModels;
using static SysaVan.Booth.UnitTests.ViewModelJob;

namespace SysaVan.Booth.UnitTests;

/// <summary>The heartbeat against the stand-in cloud: what the booth reads from its answer.</summary>
public sealed class CloudHeartbeatTests
{
    [Test]
    public async Task Heartbeat_turns_the_watermark_on_for_an_unpaid_booth_and_lifts_the_lapse_once_paid()
    {
        await using var host = await CloudTestHost.StartAsync();
        await host.PairAsync();
        await using var booth = new EventBooth(host.Data);
        var status = host.Services.GetRequiredService<SubscriptionStatusService>();
        var watermark = new TrialWatermarkState(host.Data.Paths, new TrialStampService(host.Data.Paths,
            new FfprobeDimensionExtractor("ffprobe", NullLogger<FfprobeDimensionExtractor>.Instance), NullLogger<TrialStampService>.Instance),
            NullLogger<TrialWatermarkState>.Instance);
        await using var heartbeat = Heartbeat(host, booth, trialWatermark: watermark);

        // Unpaid: any paid route answers 402, which marks the subscription lapsed.
        Assert.That(await host.Make<DeviceEventsApiClient>().ListEventsAsync(default), Is.InstanceOf<DeviceEventsResult.SubscriptionRequired>());
        // The 402 above has already marked the booth lapsed, and the heartbeat must then turn the
        // watermark on.
        await heartbeat.StartAsync(default);
        await Until(() => watermark.IsOn);
        Assert.That(status.IsLapsed, Is.True);

        // Payment is the only change between the two waits, so both the lapse and the watermark
        // must clear because the heartbeat saw the booth as paid.
        host.Cloud.SetPaid(true);
        await Until(() => !status.IsLapsed && !watermark.IsOn);
    }

    [Test]
    public async Task Heartbeat_version_syncs_the_online_event_the_wizard_started()
    {
        await using var host = await CloudTestHost.StartAsync();
        await host.PairAsync();
        host.Cloud.SetPaid(true);
        var eventId = await host.CreateEventAsync(new { name = "Expo", branding = new { primaryColor = "#112233" } });
        await using var booth = new EventBooth(host.Data);
        // OnlineWizard and Folder come from the static import of ViewModelJob.
        var wizard = OnlineWizard(booth, Folder(host.Data, "photos"));
        wizard.Context = new ContinueContext(HomeMode.Online, new EventSummary(eventId, "Expo", DateOnly.FromDateTime(DateTime.UtcNow), EventType.Share, null));
        await wizard.InitializeAsync();
        wizard.ChangeFolderCommand.Execute(null);
        await wizard.ContinueOrStartCommand.ExecuteAsync(null);
        await wizard.ContinueOrStartCommand.ExecuteAsync(null);
        // The booth must be running the chosen event before the heartbeat starts, so there is a
        // running event to report. On failure the wizard's error message is shown.
        Assert.That(booth.Service.CurrentEventId, Is.EqualTo(eventId), wizard.ErrorMessage);

        var store = host.Make<SyncManifestStore>();
        var versions = new EventVersionSignal();
        // RunningEventRefresh listens on the same EventVersionSignal handed to the heartbeat,
        // which is the path from a reported version to a sync. Its lapse check always answers
        // false.
        var refresh = new RunningEventRefresh(versions, new EventRefreshSignal(), booth.Service,
            host.Make<RealSyncService>(host.Make<DeviceSyncApiClient>(), host.Make<BrandingAssetDownloader>(), store, new Func<bool>(() => false)),
            store, TimeProvider.System, NullLogger<RunningEventRefresh>.Instance);
        await refresh.StartAsync(default);
        await using var heartbeat = Heartbeat(host, booth, eventVersion: versions);
        await heartbeat.StartAsync(default);

        // The manifest file appearing shows the sync ran without the test ever calling it.
        await Until(() => File.Exists(Path.Combine(store.GetEventDirectory(eventId), SyncManifestStore.ManifestFileName)));
        Assert.That((await store.ReadAsync(eventId, default))!.Branding.PrimaryColor, Is.EqualTo("#112233"));
    }

    [Test]
    public async Task Heartbeat_brings_the_dashboards_capture_switch_and_a_show_request_once()
    {
        await using var host = await CloudTestHost.StartAsync();
        var paired = await host.PairAsync();
        await using var booth = new EventBooth(host.Data);
        using var capture = new CaptureEnabledState(host.Data.Paths, host.Services.GetRequiredService<BoothNotificationBus>(),
            NullLogger<CaptureEnabledState>.Instance);
        var shown = new ConcurrentQueue<ShowGuestScreensRequest>();
        await using var heartbeat = Heartbeat(host, booth, captureEnabled: capture, showOnMyBooth: new ShowsOnMyBooth(shown));
        // A plain client with none of the booth's auth handlers, used to call the dashboard
        // routes.
        using var dashboard = new HttpClient { BaseAddress = host.BaseUrl };
        // The capture switch and the show request are both set before the heartbeat starts, so its
        // first answers must carry them.
        await dashboard.PostAsJsonAsync($"dashboard/companies/{paired.Device.CompanyId}/capture", new { enabled = true });
        var asked = await (await dashboard.PostAsJsonAsync($"dashboard/devices/{paired.Device.Id}/show-guest-screens", new { eventId = "ev-1" }))
            .Content.ReadFromJsonAsync<JsonObject>();

        await heartbeat.StartAsync(default);
        await Until(() => capture.IsEnabled && !shown.IsEmpty);
        // Later heartbeats don't ask again.
        await Task.Delay(400);
        // Exactly one request is recorded, matching the cloud's requestId and ev-1, after roughly
        // four more 100 ms ticks.
        Assert.That(shown, Is.EqualTo(new[] { new ShowGuestScreensRequest((string)asked!["requestId"]!, "ev-1") }));
    }

    /// <summary>The heartbeat as the app wires it, on a 100 ms tick, reporting the booth's running event.</summary>
    private static HeartbeatHostedService Heartbeat(CloudTestHost host, EventBooth booth, ITrialWatermarkState? trialWatermark = null,
        IShowOnMyBooth? showOnMyBooth = null, EventVersionSignal? eventVersion = null, ICaptureEnabledState? captureEnabled = null)
    {
        // Each heartbeat opens its own database connection for the state provider's repositories.
        var db = host.Data.OpenDatabase();
        return new HeartbeatHostedService(host.Services.GetRequiredService<IHttpClientFactory>(),
            host.Services.GetRequiredService<ITokenStore>(), host.Services.GetRequiredService<SubscriptionStatusService>(),
            host.Services.GetRequiredService<BoothNotificationBus>(), host.Make<DeviceEventsApiClient>(), booth.Modes,
            NullLogger<HeartbeatHostedService>.Instance, TimeSpan.FromMilliseconds(100),
            new HeartbeatStateProvider(booth.Service, new UploadQueueRepository(db), new ShareQueueRepository(db), new UploadThroughputTracker(TimeProvider.System)),
            trialWatermark, showOnMyBooth: showOnMyBooth, eventVersion: eventVersion, captureEnabled: captureEnabled);
    }

    /// <summary>The guest screen's side of a show request: the requests it was handed.</summary>
    private sealed class ShowsOnMyBooth(ConcurrentQueue<ShowGuestScreensRequest> shown) : IShowOnMyBooth
    {
        /// <summary>
        /// Queues each request it receives so the test can check how many arrived.
        /// </summary>
        public void Requested(ShowGuestScreensRequest request) => shown.Enqueue(request);
    }

    private static async Task Until(Func<bool> done)
    {
        // Polls every 25 ms for at most 200 rounds, then asserts once more so a timeout fails the
        // test.
        for (var i = 0; i < 200 && !done(); i++) await Task.Delay(25);
        Assert.That(done(), Is.True);
    }
}
