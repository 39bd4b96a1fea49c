using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Time.Testing;
using SysaVan.Booth.Models;
using SysaVan.Booth.Services;
using SysaVan.Booth.Services.Capture;
using SysaVan.Booth.Services.Capture.AiPrint;
using SysaVan.Booth.Services.Capture.Flow;
using SysaVan.Booth.Services.Capture.Session;
using SysaVan.Booth.Services.Capture.Studio;
using SysaVan.Booth.Services.Compositing;

namespace SysaVan.Booth.UnitTests;

public sealed class CaptureSessionTests
{
    [Test, CancelAfter(120_000)]
    public async Task A_guest_session_shoots_through_the_worker_and_its_kept_outputs_join_the_upload_queue(CancellationToken ct)
    {
        using var data = new TestData();
        await using var booth = new EventBooth(data);
        var manifests = JobRig.Manifest(data.Paths, new SyncManifest { EventId = "ev-1", Capture = new SyncCapture { MakeSingles = "plain" } });
        var db = data.OpenDatabase();
        var sessions = new CaptureSessionRepository(db);
        var outputs = new CaptureOutputRepository(db);
        using var writer = new CaptureOutputWriter(outputs, TimeProvider.System, NullLogger<CaptureOutputWriter>.Instance, sessions);
        var staging = new CaptureStaging(data.Paths, NullLogger<CaptureStaging>.Instance);
        var camera = new CameraControlSignal();
        var fake = Directory.CreateDirectory(Path.Combine(data.Root, "fake")).FullName;
        await using var supervisor = new CameraSupervisor(camera, new CameraWorkerLauncher(
            new CameraWorkerOptions(Path.Combine(AppContext.BaseDirectory, "SysaVan.CameraWorker"), fake, CaptureStaging.FolderFor(data.Paths)),
            TimeProvider.System, NullLogger<CameraWorkerLauncher>.Instance), TimeProvider.System, NullLogger<CameraSupervisor>.Instance);
        await supervisor.StartAsync(ct);
        // The camera starts as the app starts it: when the event session goes live on a Capture event.
        var follows = new CaptureEventCamera(booth.Service, new EffectiveEventType(booth.Service, manifests, NullLogger<EffectiveEventType>.Instance),
            camera, new CaptureStatus(camera), writer, staging, NullLogger<CaptureEventCamera>.Instance);
        await follows.StartAsync(ct);
        var watch = Directory.CreateDirectory(Path.Combine(data.Root, "Watch")).FullName;
        await booth.Service.StartAsync("ev-1", watch, ct);
        await JobRig.Until(() => camera.Status.State == CameraState.Ready, ct);

        var time = new FakeTimeProvider(DateTimeOffset.UtcNow);
        using var runner = new FlowRunner(time, NullLogger<FlowRunner>.Instance);
        using var engine = new CaptureSessionEngine(runner, camera, writer, sessions, new BoomerangComposer(NullLogger<BoomerangComposer>.Instance),
            staging, new CaptureAiPrintRepository(db), time, NullLogger<CaptureSessionEngine>.Instance,
            new JsonFileSettingsStore(data.Paths, NullLogger<JsonFileSettingsStore>.Instance));
        var seen = new HashSet<CaptureActivity>();
        var ended = false;
        engine.Changed += (_, _) => { lock (seen) seen.Add(engine.State.Activity); };
        engine.SessionEnded += (_, _) => ended = true;
        using var resolver = new StudioDesignResolver(manifests, data.Paths, new JobRig.Display(), NullLogger<StudioDesignResolver>.Instance);
        Assert.That(runner.Load(await resolver.ResolveAsync("ev-1", ct)), Is.True);
        engine.SetEvent(new CaptureEventSetup("ev-1", watch, (await manifests.ReadAsync("ev-1", ct))!.Capture!));
        Assert.That(runner.Start(new CaptureChoiceOffer(false, [], "landscape")), Is.True);
        var id = runner.Session!.Id;

        // Get ready, three countdowns and shots, Processing; Review times out as a keep; Thank you ends it.
        await time.RunUntil(() => ended, ct);
        await engine.Settled;

        Assert.That(seen, Is.SupersetOf(new[] { CaptureActivity.Countdown, CaptureActivity.Shot, CaptureActivity.QuickView, CaptureActivity.Processing }));
        var kept = Directory.GetFiles(watch).ToDictionary(path => path, path => outputs.FindOutput(path)?.Role);
        Assert.That(kept.Values.Order(), Is.EqualTo(new[] { "original", "original", "original", "print", "single", "single", "single" }));
        Assert.That(File.Exists(Path.Combine(watch, "originals", id, CaptureOutputWriter.SessionLogName)), Is.True);
        Assert.That(sessions.CountFinished("ev-1", time.GetUtcNow().AddDays(-1), time.GetUtcNow().AddDays(1)), Is.EqualTo(1));
        // The running event's watcher queues each output for upload with its kind.
        await JobRig.Until(() => kept.All(output => booth.Uploads.TryGetByEventAndPath("ev-1", output.Key)?.CaptureKind == output.Value), ct);

        await follows.StopAsync(ct);
        await supervisor.StopAsync(ct);
    }
}
