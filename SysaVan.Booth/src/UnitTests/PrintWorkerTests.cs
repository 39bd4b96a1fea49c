using System.Drawing;
using Microsoft.Extensions.DependencyInjection;
using SysaVan.Booth.Models;
using SysaVan.Booth.Services.Capture;
using SysaVan.Booth.Services.Capture.Kiosk;
using SysaVan.Booth.Services.Capture.Session;
using SysaVan.Booth.Services.Print;
using SysaVan.Booth.Services.Storage;

namespace SysaVan.Booth.UnitTests;

public sealed class PrintWorkerTests
{
    /// <summary>A printer standing ready with an empty queue.</summary>
    private sealed class ReadyPrinter : ISpoolerGateway
    {
        /// <summary>
        /// Zero jobs queued and Ready reachability, so the worker treats the printer as free to
        /// take work.
        /// </summary>
        public SpoolerQueueSnapshot? TryGetQueueSnapshot(string windowsPrinterName) => new(0, PrinterReachability.Ready, null);
        public string? TryGetPortName(string windowsPrinterName) => null;
        public bool? IsJobPresent(string windowsPrinterName, string documentName) => false;
        public bool TryCancelJob(string windowsPrinterName, string documentName) => false;
    }

    private sealed class Spool : IPrintJobSubmitter
    {
        /// <summary>
        /// Counts Submit calls and never touches the image.
        /// </summary>
        public int Jobs;
        public void Submit(PrinterConfig config, int copies, Bitmap image, string documentName) => Jobs++;
    }

    [Test, CancelAfter(60_000)]
    public async Task A_guest_print_is_queued_within_the_limit_and_the_worker_claims_it(CancellationToken ct)
    {
        using var data = new TestData();
        await using var booth = new EventBooth(data);
        JobRig.Manifest(data.Paths, new SyncManifest { EventId = "ev-1", Capture = new SyncCapture { Printing = new SyncCapturePrinting { EventLimit = 1 } } });
        var spool = new Spool();
        await using var services = JobRig.Services(booth, more => more
            .AddSingleton<ISpoolerGateway, ReadyPrinter>().AddSingleton<IPrintJobSubmitter>(spool)
            .AddSingleton<IPrintRequestEnqueuer, PrintRequestEnqueuer>().AddSingleton<GuestPrint>());
        var watch = Directory.CreateDirectory(Path.Combine(data.Root, "Watch")).FullName;
        await booth.Service.StartAsync("ev-1", watch, ct);
        await services.GetRequiredService<ICaptureEventPrinting>().ApplyAsync("ev-1", null, ct);
        services.GetRequiredService<IPrinterConfigRepository>().Insert(
            new PrinterConfig(0, "Photo", "Photo", "4x6", false, "fill", 0, 0, 0, true, DateTimeOffset.UtcNow, DateTimeOffset.UtcNow), DateTimeOffset.UtcNow);
        var photo = JobRig.Jpeg(Path.Combine(watch, "photo.jpg"));

        // The share screen's Print: two copies asked, the event's limit of one queued once the photo is an upload.
        var print = services.GetRequiredService<GuestPrint>();
        print.Print(new CaptureOutput("print", null, photo, photo), 2);
        // Settled is awaited so the queue row exists before it is listed.
        await print.Settled;
        var queue = services.GetRequiredService<IPrintQueueRepository>();
        var row = queue.ListActive("ev-1").Single();
        // Copies is 1 rather than the 2 asked for, because the manifest's event limit is one.
        Assert.That((row.Copies, row.LocalMediaKey), Is.EqualTo((1, booth.Uploads.TryGetByEventAndPath("ev-1", photo)!.LocalMediaKey)));

        // The worker claims it for the ready printer; decoding it with GDI+ (new Bitmap) throws on Linux,
        // which the worker takes as a transient failure: the row waits for another try and nothing is spooled.
        var worker = ActivatorUtilities.CreateInstance<PrintWorkerHostedService>(services);
        await worker.StartAsync(ct);
        // Polls until the worker records an attempt. Stopping earlier would leave the row
        // untouched and nothing to check.
        await JobRig.Until(() => queue.GetById(row.Id)!.Attempts > 0, ct);
        await worker.StopAsync(ct);
        Assert.That((queue.GetById(row.Id)!.Status, queue.GetById(row.Id)!.LastError, spool.Jobs),
            Is.EqualTo((PrintQueueStatus.Queued, "decode_failed: TypeInitializationException", 0)));
    }
}
