using Microsoft.Extensions.DependencyInjection;
using SysaVan.Booth.Models;
using SysaVan.Booth.Services.Capture;
using SysaVan.Booth.Services.Print;
using SysaVan.Booth.Services.Storage;

namespace SysaVan.Booth.UnitTests;

public sealed class AutoPrintTests
{
    [Test, CancelAfter(60_000)]
    public async Task Auto_print_queues_a_capture_events_new_prints_and_not_the_photos_it_left_off(CancellationToken ct)
    {
        using var data = new TestData();
        await using var booth = new EventBooth(data);
        JobRig.Manifest(data.Paths, new SyncManifest
        {
            EventId = "ev-1",
            Branding = new SyncBranding { PrintEnabled = true },
            Capture = new SyncCapture { Printing = new SyncCapturePrinting { AutoPrint = true, Prints = true, Photos = false, Copies = 2 } },
        });
        await using var services = JobRig.Services(booth);
        var watch = Directory.CreateDirectory(Path.Combine(data.Root, "Watch")).FullName;
        await booth.Service.StartAsync("ev-1", watch, ct);
        await services.GetRequiredService<ICaptureEventPrinting>().ApplyAsync("ev-1", null, ct);
        services.GetRequiredService<IPrinterConfigRepository>().Insert(
            new PrinterConfig(0, "Photo", "Photo", "4x6", false, "fill", 0, 0, 0, true, DateTimeOffset.UtcNow, DateTimeOffset.UtcNow), DateTimeOffset.UtcNow);
        var auto = ActivatorUtilities.CreateInstance<AutoPrintHostedService>(services);
        await auto.StartAsync(ct);

        // A session keeps its print and a single into the watch folder.
        var outputs = services.GetRequiredService<ICaptureOutputRepository>();
        var print = Path.Combine(watch, "PS_20240101-120000_s1_print.jpg");
        var single = Path.Combine(watch, "PS_20240101-120000_s1_single-01.jpg");
        outputs.Register(print, "print", "s1", "ev-1", DateTimeOffset.UtcNow);
        outputs.Register(single, "single", "s1", "ev-1", DateTimeOffset.UtcNow);
        JobRig.Jpeg(print);
        JobRig.Jpeg(single);

        var queue = services.GetRequiredService<IPrintQueueRepository>();
        await JobRig.Until(() => queue.ListActive("ev-1").Count > 0 && booth.Uploads.TryGetByEventAndPath("ev-1", single) is not null, ct);
        await auto.StopAsync(ct);
        Assert.That(await auto.SweepOnceAsync(ct), Is.Zero);
        var queued = queue.ListActive("ev-1").Single();
        Assert.That((queued.LocalMediaKey, queued.Copies), Is.EqualTo((booth.Uploads.TryGetByEventAndPath("ev-1", print)!.LocalMediaKey, 2)));
    }
}
