using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using SysaVan.Booth.Models;
using SysaVan.Booth.Services;
using SysaVan.Booth.Services.Imaging;
using SysaVan.Booth.Services.LocalMediaKey;
using SysaVan.Booth.Services.OfflineStation;
using SysaVan.Booth.Services.Storage;
using SysaVan.Booth.Services.Upload;

namespace SysaVan.Booth.UnitTests;

/// <summary>The heartbeat against the stand-in cloud: the trial watermark and the lapsed state follow it.</summary>
public sealed class CloudHeartbeatTests
{
    [Test]
    public async Task Heartbeat_turns_the_watermark_on_for_an_unpaid_booth_and_lifts_the_lapse_once_paid()
    {
        await using var host = await CloudTestHost.StartAsync();
        await host.PairAsync();
        await using var booth = new EventBooth(host.Data);
        var db = host.Data.OpenDatabase();
        var status = host.Services.GetRequiredService<SubscriptionStatusService>();
        var watermark = new TrialWatermarkState(host.Data.Paths, new TrialStampService(host.Data.Paths,
            new FfprobeDimensionExtractor("ffprobe", NullLogger<FfprobeDimensionExtractor>.Instance), NullLogger<TrialStampService>.Instance),
            NullLogger<TrialWatermarkState>.Instance);
        var modes = new BoothModeStore(new JsonFileSettingsStore(host.Data.Paths, NullLogger<JsonFileSettingsStore>.Instance),
            booth.Service, BoothMode.Online, NullLogger<BoothModeStore>.Instance);
        await using var heartbeat = new HeartbeatHostedService(host.Services.GetRequiredService<IHttpClientFactory>(),
            host.Services.GetRequiredService<ITokenStore>(), status, host.Services.GetRequiredService<BoothNotificationBus>(),
            host.Make<DeviceEventsApiClient>(), modes, NullLogger<HeartbeatHostedService>.Instance, TimeSpan.FromMilliseconds(100),
            new HeartbeatStateProvider(booth.Service, new UploadQueueRepository(db), new ShareQueueRepository(db), new UploadThroughputTracker(TimeProvider.System)),
            watermark);

        // Unpaid: any paid route answers 402, which marks the subscription lapsed.
        Assert.That(await host.Make<DeviceEventsApiClient>().ListEventsAsync(default), Is.InstanceOf<DeviceEventsResult.SubscriptionRequired>());
        await heartbeat.StartAsync(default);
        await Until(() => watermark.IsOn);
        Assert.That(status.IsLapsed, Is.True);

        host.Cloud.SetPaid(true);
        await Until(() => !status.IsLapsed && !watermark.IsOn);
    }

    private static async Task Until(Func<bool> done)
    {
        for (var i = 0; i < 200 && !done(); i++) await Task.Delay(25);
        Assert.That(done(), Is.True);
    }
}
