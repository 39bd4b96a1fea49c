using Microsoft.Extensions.DependencyInjection;
using SysaVan.Booth.Models;
using SysaVan.Booth.Services.Capture;
using SysaVan.Booth.Services.Capture.Session;

namespace SysaVan.Booth.UnitTests;

public sealed class CaptureSessionTests
{
    [Test, CancelAfter(120_000)]
    public async Task A_guest_session_shoots_through_the_worker_and_its_kept_outputs_join_the_upload_queue(CancellationToken ct)
    {
        using var data = new TestData();
        await using var booth = new EventBooth(data);
        JobRig.Manifest(data.Paths, new SyncManifest { EventId = "ev-1", Capture = new SyncCapture { MakeSingles = "plain" } });
        await using var services = JobRig.Services(booth);
        var watch = Directory.CreateDirectory(Path.Combine(data.Root, "Watch")).FullName;
        await booth.Service.StartAsync("ev-1", watch, ct);

        var seen = new HashSet<CaptureActivity>();
        var id = await JobRig.ShootAsync(services, seen, ct);

        Assert.That(seen, Is.SupersetOf(new[] { CaptureActivity.Countdown, CaptureActivity.Shot, CaptureActivity.QuickView, CaptureActivity.Processing }));
        var outputs = services.GetRequiredService<ICaptureOutputRepository>();
        var kept = Directory.GetFiles(watch).ToDictionary(path => path, path => outputs.FindOutput(path)?.Role);
        Assert.That(kept.Values.Order(), Is.EqualTo(new[] { "original", "original", "original", "print", "single", "single", "single" }));
        Assert.That(File.Exists(Path.Combine(watch, "originals", id, CaptureOutputWriter.SessionLogName)), Is.True);
        Assert.That(services.GetRequiredService<ICaptureSessionRepository>().CountFinished("ev-1", DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1)), Is.EqualTo(1));
        // The running event's watcher queues each output for upload with its kind.
        await JobRig.Until(() => kept.All(output => booth.Uploads.TryGetByEventAndPath("ev-1", output.Key)?.CaptureKind == output.Value), ct);
    }
}
