/*
 * Covers the print budget and print classes. EventPrintBudget queues requests against the limit
 * that LimitedEvent supplies. PrintClassifier sorts images into strip or standard by their size
 * and tells printable stills by MIME type. EventPrintStanding reports how near an event is to its
 * limit. The first test then claims the queued rows by class, the way the print worker does for
 * its idle printers.
 */
using SysaVan.Booth.Services.Capture;
using SysaVan.Booth.Services.Print;
using SysaVan.Booth.Services.Storage;

namespace SysaVan.Booth.UnitTests;

public class PrintTests
{
    /// <summary>An event whose applied print choices carry a limit.</summary>
    private sealed class LimitedEvent(int? limit) : ICaptureEventPrinting
    {
        public CaptureEventPrintingApplied? GetApplied(string eventId) =>
            new(new CaptureEventPrinting { EventLimit = limit }, null, null, null);
        public Task<CaptureEventPrinting?> PreviewAsync(string eventId, CancellationToken ct = default) => throw new NotSupportedException();
        public Task ApplyAsync(string eventId, CaptureEventPrinting? stepChoices, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<bool> ChangeAsync(string eventId, CaptureEventPrinting choices, CancellationToken ct = default) => throw new NotSupportedException();
    }

    [Test]
    public void StripRequest_QueuesWithinTheEventLimit_AndTheWorkerClaimsIt()
    {
        using var data = new TestData();
        var queue = new PrintQueueRepository(data.OpenDatabase());
        var budget = new EventPrintBudget(queue, new LimitedEvent(3), TimeProvider.System);
        // A 600 by 1800 image classifies as a strip, and its wire form "strip" goes into every
        // request below.
        var wire = PrintClassWire.ToWire(PrintClassifier.Classify(600, 1800));

        // Traced through a limit of 3: "a" asks for 2 and gets 2. "b" asks for 2 with 1 left and
        // gets 1. "c" asks for 1 with none left, gets no job and has SkipWritten set.
        var first = budget.Queue("ev1", [new PrintQueueRequest("a", 2, wire)]);
        var partial = budget.Queue("ev1", [new PrintQueueRequest("b", 2, wire)], checkActivity: true);
        var refused = budget.Queue("ev1", [new PrintQueueRequest("c", 1, wire)], checkActivity: true);

        Assert.Multiple(() =>
        {
            Assert.That(wire, Is.EqualTo("strip"));
            Assert.That((first.SheetsQueued, partial.SheetsQueued, refused.JobIds!.Count), Is.EqualTo((2, 1, 0)));
            Assert.That(refused.SkipWritten, Is.True);
            // All three sheets are used out of three, so AtLimit holds.
            Assert.That(budget.Standing("ev1"), Is.EqualTo(new EventPrintStanding(3, 3, 1)));
            Assert.That(budget.Standing("ev1").AtLimit, Is.True);
            // The print worker claims due rows of the classes its idle printers take.
            Assert.That(queue.ClaimDue("ev1", 10, DateTimeOffset.UtcNow.AddSeconds(1), ["strip"]), Has.Count.EqualTo(2));
            Assert.That(queue.ClaimDue("ev1", 10, DateTimeOffset.UtcNow.AddSeconds(1), ["standard"]), Is.Empty);
        });
    }

    [Test]
    public void Classifier_SortsStripsFromPhotos_AndPrintsOnlyStills()
    {
        Assert.Multiple(() =>
        {
            // Both 1800x600 and 600x1800 count as strips, so orientation does not decide the
            // class. A square image and a 2:3 photo are standard.
            Assert.That(PrintClassifier.Classify(1800, 600), Is.EqualTo(PrintClass.Strip));
            Assert.That(PrintClassifier.Classify(1200, 1800), Is.EqualTo(PrintClass.Standard));
            Assert.That(PrintClassifier.Classify(1000, 1000), Is.EqualTo(PrintClass.Standard));
            // The MIME match ignores case. GIFs and videos are never printed.
            Assert.That(PrintClassifier.IsPrintableStill("image/JPEG"), Is.True);
            Assert.That(PrintClassifier.IsPrintableStill("image/gif"), Is.False);
            Assert.That(PrintClassifier.IsPrintableStill("video/mp4"), Is.False);
        });
    }

    [Test]
    public void Standing_IsNearInTheLimitsLastTenth_AndHasNoLeftWithoutALimit()
    {
        Assert.Multiple(() =>
        {
            // Near covers the last tenth before the limit: 90 of 100 is near and 89 is not. At 100
            // of 100 the standing is at the limit rather than near. With no limit there is no Left
            // and never an AtLimit.
            Assert.That(new EventPrintStanding(90, 100, 0).Near, Is.True);
            Assert.That(new EventPrintStanding(89, 100, 0).Near, Is.False);
            Assert.That(new EventPrintStanding(100, 100, 0).Near, Is.False);
            Assert.That(new EventPrintStanding(5, null, 0).Left, Is.Null);
            Assert.That(new EventPrintStanding(5, null, 0).AtLimit, Is.False);
        });
    }
}
