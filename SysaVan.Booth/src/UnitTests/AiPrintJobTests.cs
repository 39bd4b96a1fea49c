using Microsoft.Extensions.DependencyInjection;
using SysaVan.Booth.Models;
using SysaVan.Booth.Services.Capture;
using SysaVan.Booth.Services.Capture.AiPrint;
using SysaVan.Booth.Services.Storage;
using SysaVan.Booth.Services.Variants;

namespace SysaVan.Booth.UnitTests;

public sealed class AiPrintJobTests
{
    [Test, CancelAfter(60_000)]
    public async Task A_kept_AI_session_waits_for_its_AI_version_then_its_AI_print_is_made_and_queued_within_the_limit(CancellationToken ct)
    {
        using var data = new TestData();
        await using var booth = new EventBooth(data);
        var watch = Directory.CreateDirectory(Path.Combine(data.Root, "Watch")).FullName;
        JobRig.Manifest(data.Paths, new SyncManifest
        {
            EventId = "ev-1",
            Branding = new SyncBranding { AutoTransformEnabled = true, PrintEnabled = true },
            Capture = new SyncCapture { Printing = new SyncCapturePrinting { AutoPrint = true, AiPrint = true, EventLimit = 1 } },
        });
        await using var services = JobRig.Services(booth);
        await booth.Service.StartAsync("ev-1", watch, ct);
        // The event's print choices, as the sync applies them.
        await services.GetRequiredService<ICaptureEventPrinting>().ApplyAsync("ev-1", null, ct);

        // Two kept sessions on one uploaded original, recorded for their AI print as the engine records them.
        var original = JobRig.Jpeg(Path.Combine(watch, "original-01.jpg"));
        await JobRig.Until(() => booth.Uploads.TryGetByEventAndPath("ev-1", original) is not null, ct);
        booth.Uploads.MarkSucceeded(booth.Uploads.TryGetByEventAndPath("ev-1", original)!.Id, "m1", DateTimeOffset.UtcNow, true);
        var aiPrints = services.GetRequiredService<ICaptureAiPrintRepository>();
        aiPrints.Add("s1", "ev-1", DateTimeOffset.UtcNow, "original", [original]);
        aiPrints.Add("s2", "ev-1", DateTimeOffset.UtcNow.AddSeconds(1), "original", [original]);
        var maker = ActivatorUtilities.CreateInstance<CaptureAiPrintMaker>(services);

        Assert.That(await maker.PassOnceAsync(ct), Is.Zero);
        Assert.That(aiPrints.TryGet("s1")?.Status, Is.EqualTo("waiting"));

        // The AI version arrives, as the variants poller records it.
        var cached = JobRig.Jpeg(Path.Combine(data.Root, "ai.jpg"));
        services.GetRequiredService<IVariantMediaRepository>().Upsert("ai-1", "v1", "m1", "ev-1", "ai_style", "ai.jpg", "image/jpeg", 64, 48, cached, DateTimeOffset.UtcNow);
        Assert.That(await maker.PassOnceAsync(ct), Is.EqualTo(1));

        var sheet = Path.Combine(watch, "originals", "s1", CaptureAiPrint.SheetFileName);
        var queued = services.GetRequiredService<IPrintQueueRepository>().ClaimDue("ev-1", 5, DateTimeOffset.UtcNow.AddSeconds(1)).Single();
        Assert.That((aiPrints.TryGet("s1")?.Status, aiPrints.TryGet("s1")?.SheetPath, File.Exists(sheet)), Is.EqualTo(("queued", sheet, true)));
        Assert.That((queued.LocalMediaKey, aiPrints.TryGet("s1")?.PrintQueueId), Is.EqualTo((CaptureAiPrint.Key("s1"), queued.Id)));
        // The event's limit of one print leaves none for the second session.
        Assert.That((aiPrints.TryGet("s2")?.Status, aiPrints.TryGet("s2")?.Reason), Is.EqualTo(("skipped", "event_limit")));
    }
}
