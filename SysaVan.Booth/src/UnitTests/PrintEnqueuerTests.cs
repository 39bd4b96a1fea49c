using SysaVan.Booth.Models;
using SysaVan.Booth.Services.Capture;
using SysaVan.Booth.Services.Print;
using SysaVan.Booth.Services.Storage;
using SysaVan.Booth.Services.Variants;

namespace SysaVan.Booth.UnitTests;

public sealed class PrintEnqueuerTests
{
    private sealed class Limit2 : ICaptureEventPrinting
    {
        /// <summary>
        /// The other members throw NotSupportedException, so any path that reaches them fails the
        /// test.
        /// </summary>
        public CaptureEventPrintingApplied? GetApplied(string eventId) => new(new CaptureEventPrinting { EventLimit = 2 }, null, null, null);
        public Task<CaptureEventPrinting?> PreviewAsync(string eventId, CancellationToken ct = default) => throw new NotSupportedException();
        public Task ApplyAsync(string eventId, CaptureEventPrinting? stepChoices, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<bool> ChangeAsync(string eventId, CaptureEventPrinting choices, CancellationToken ct = default) => throw new NotSupportedException();
    }

    private sealed class NoSpooler : ISpoolerGateway
    {
        public SpoolerQueueSnapshot? TryGetQueueSnapshot(string windowsPrinterName) => null;
        public string? TryGetPortName(string windowsPrinterName) => null;
        public bool? IsJobPresent(string windowsPrinterName, string documentName) => null;
        public bool TryCancelJob(string windowsPrinterName, string documentName) => false;
    }

    [Test]
    public void A_guest_print_is_queued_within_the_event_limit_and_the_rest_refused()
    {
        using var data = new TestData();
        var db = data.OpenDatabase();
        var queue = new PrintQueueRepository(db);
        var uploads = new UploadQueueRepository(db);
        uploads.TryEnqueue("ev1", "k1", "/p.jpg", 5, "image/jpeg", 1200, 1800, null, "print", DateTimeOffset.UtcNow);
        var woken = new PrintWorkerWakeSignal();
        var enqueuer = new PrintRequestEnqueuer(queue, uploads, new VariantMediaRepository(db), new NoSpooler(), woken,
            TimeProvider.System, new EventPrintBudget(queue, new Limit2(), TimeProvider.System));
        var printer = new[] { new PrinterConfig(1, "P", "P", "4x6", false, "fill", 0, 0, 0, true, DateTimeOffset.UtcNow, DateTimeOffset.UtcNow) };

        // Three copies are asked for against a limit of two. One job holding two sheets is queued,
        // so the request is cut down rather than refused.
        var first = enqueuer.Enqueue("ev1", printer, ["k1"], 3, spread: false, withinEventLimit: true);
        Assert.That((first.JobIds.Count, first.SheetsQueued), Is.EqualTo((1, 2)));
        // The first call used both sheets, so even one more copy is refused with EventLimit.
        Assert.That(enqueuer.Enqueue("ev1", printer, ["k1"], 1, spread: false, withinEventLimit: true).Reason, Is.EqualTo(PrintRejectReason.EventLimit));
        // "nope" has no upload row, so the enqueuer answers UnknownKey.
        Assert.That(enqueuer.Enqueue("ev1", printer, ["nope"], 1, spread: false).Reason, Is.EqualTo(PrintRejectReason.UnknownKey));
        // Only one row was queued, and its Copies of 2 shows the trim from three was stored.
        Assert.That(queue.ClaimDue("ev1", 5, DateTimeOffset.UtcNow.AddSeconds(1)).Single().Copies, Is.EqualTo(2));
    }
}
