using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Time.Testing;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SysaVan.Booth.Models;
using SysaVan.Booth.Services;
using SysaVan.Booth.Services.Capture;
using SysaVan.Booth.Services.Capture.AiPrint;
using SysaVan.Booth.Services.Capture.Flow;
using SysaVan.Booth.Services.Capture.NewDesigns;
using SysaVan.Booth.Services.Capture.Session;
using SysaVan.Booth.Services.Capture.Share;
using SysaVan.Booth.Services.Capture.Studio;
using SysaVan.Booth.Services.Compositing;
using SysaVan.Booth.Services.EventSession;
using SysaVan.Booth.Services.Imaging;
using SysaVan.Booth.Services.LocalMediaKey;
using SysaVan.Booth.Services.Media;
using SysaVan.Booth.Services.Print;
using SysaVan.Booth.Services.Storage;
using SysaVan.Booth.Services.Sync;
using SysaVan.Booth.Services.Upload;
using SysaVan.Booth.Services.Variants;

namespace SysaVan.Booth.UnitTests;

/// <summary>What the job tests (capture session, AI print, new designs, guest QR, printing) share.</summary>
internal static class JobRig
{
    /// <summary>Writes an event's synced manifest where the sync leaves it.</summary>
    public static SyncManifestStore Manifest(IAppPaths paths, SyncManifest manifest)
    {
        var store = new SyncManifestStore(paths, NullLogger<SyncManifestStore>.Instance);
        Directory.CreateDirectory(store.GetEventDirectory(manifest.EventId));
        File.WriteAllText(Path.Combine(store.GetEventDirectory(manifest.EventId), SyncManifestStore.ManifestFileName),
            JsonSerializer.Serialize(manifest, SyncJsonOptions.Default));
        return store;
    }

    /// <summary>
    /// The booth's services below the UI on a running event session, registered as
    /// App.ConfigureBoothServices and AddCaptureServices register them; devices come from <paramref name="more"/>.
    /// </summary>
    public static ServiceProvider Services(EventBooth booth, Action<IServiceCollection>? more = null)
    {
        var services = new ServiceCollection().AddLogging();
        services.AddSingleton<IAppPaths>(booth.Data.Paths);
        services.AddSingleton(TimeProvider.System);
        services.AddSingleton<IConfiguration>(new ConfigurationBuilder().Build());
        services.AddSingleton(booth.Data.OpenDatabase());
        services.AddSingleton<IEventSessionService>(booth.Service);
        services.AddSingleton<IUploadEngineGate>(booth.Service);
        services.AddSingleton<IEventSessionRepository>(booth.Sessions);
        services.AddSingleton<IUploadQueueRepository>(booth.Uploads);
        services.AddSingleton<IMediaFeedSignal>(booth.Feed);
        services.AddSingleton<IShareQueueRepository, ShareQueueRepository>();
        services.AddSingleton<UploadQueueObserver>();
        services.AddSingleton<IUploadQueuePublisher, UploadQueuePublisher>();
        services.AddSingleton<IUploadEngineWaker, UploadEngineWakeSignal>();
        services.AddSingleton<IFfprobeDimensionExtractor, FfprobeDimensionExtractor>();
        services.AddSingleton<ILocalMediaKeyComputer, LocalMediaKeyComputer>();
        services.AddSingleton<IBlurhashEncoder, BlurhashEncoder>();
        services.AddSingleton<ISyncManifestStore, SyncManifestStore>();
        services.AddSingleton<IGuestDisplay, Display>();
        services.AddSingleton<IStudioDesignResolver, StudioDesignResolver>();
        services.AddSingleton<ITrialStampService, TrialStampService>();
        services.AddSingleton<ITrialWatermarkState, TrialWatermarkState>();
        services.AddHttpClient();
        services.AddSingleton<IBrandingAssetDownloader, BrandingAssetDownloader>();
        services.AddSingleton<IMediaVariantDownloader, MediaVariantDownloader>();
        services.AddSingleton<IVariantMediaRepository, VariantMediaRepository>();
        services.AddSingleton<ITransformFailureStore, TransformFailureStore>();
        services.AddSingleton<ICaptureOutputRepository, CaptureOutputRepository>();
        services.AddSingleton<ICaptureSessionRepository, CaptureSessionRepository>();
        services.AddSingleton<ICaptureOutputWriter, CaptureOutputWriter>();
        services.AddSingleton<ICaptureAiPrintRepository, CaptureAiPrintRepository>();
        services.AddSingleton<ICaptureShareLookup, CaptureShareLookup>();
        services.AddSingleton<CaptureAiPrintSheet>();
        services.AddSingleton<IPrintQueueRepository, PrintQueueRepository>();
        services.AddSingleton<IPrinterConfigRepository, PrinterConfigRepository>();
        services.AddSingleton<PrintWorkerWakeSignal>();
        services.AddSingleton<IPrintWorkerWaker>(sp => sp.GetRequiredService<PrintWorkerWakeSignal>());
        services.AddSingleton<AutoPrintWakeSignal>();
        services.AddSingleton<IAutoPrintWaker>(sp => sp.GetRequiredService<AutoPrintWakeSignal>());
        services.AddSingleton<ICaptureEventPrinting, CaptureEventPrintingService>();
        services.AddSingleton<IEventPrintBudget, EventPrintBudget>();
        services.AddSingleton<INewDesignFiles, NewDesignFiles>();
        services.AddSingleton<INewDesignMaker, NewDesignMaker>();
        services.AddSingleton<INewDesignUploads, NewDesignUploads>();
        services.AddSingleton<ISettingsStore, JsonFileSettingsStore>();
        services.AddSingleton<IEffectiveEventType, EffectiveEventType>();
        services.AddSingleton<CaptureStatus>();
        services.AddSingleton<CaptureStaging>();
        services.AddSingleton<IBoomerangComposer, BoomerangComposer>();
        services.AddSingleton<CameraControlSignal>();
        services.AddSingleton<ICameraControl>(sp => sp.GetRequiredService<CameraControlSignal>());
        // The worker's Linux apphost beside the tests, on its fake camera.
        services.AddSingleton<ICameraWorkerLauncher>(sp => new CameraWorkerLauncher(new CameraWorkerOptions(
                Path.Combine(AppContext.BaseDirectory, "SysaVan.CameraWorker"),
                Directory.CreateDirectory(Path.Combine(booth.Data.Root, "fake-camera")).FullName, CaptureStaging.FolderFor(booth.Data.Paths)),
            TimeProvider.System, NullLogger<CameraWorkerLauncher>.Instance));
        more?.Invoke(services);
        return services.BuildServiceProvider();
    }

    /// <summary>
    /// One guest session on the running Capture event's design: the camera starts as the app starts it
    /// for the event, the session runs through the engine on a fast clock, and Review's timeout keeps it.
    /// </summary>
    public static async Task<string> ShootAsync(IServiceProvider services, ISet<CaptureActivity> seen, CancellationToken ct)
    {
        var session = services.GetRequiredService<IEventSessionService>();
        var camera = services.GetRequiredService<CameraControlSignal>();
        await using var supervisor = ActivatorUtilities.CreateInstance<CameraSupervisor>(services);
        await supervisor.StartAsync(ct);
        var follows = ActivatorUtilities.CreateInstance<CaptureEventCamera>(services);
        await follows.StartAsync(ct);
        await Until(() => camera.Status.State == CameraState.Ready, ct);

        var time = new FakeTimeProvider(DateTimeOffset.UtcNow);
        using var runner = new FlowRunner(time, NullLogger<FlowRunner>.Instance);
        using var engine = ActivatorUtilities.CreateInstance<CaptureSessionEngine>(services, runner, time);
        var ended = false;
        engine.Changed += (_, _) => { lock (seen) seen.Add(engine.State.Activity); };
        engine.SessionEnded += (_, _) => ended = true;
        var eventId = session.CurrentEventId!;
        runner.Load(await services.GetRequiredService<IStudioDesignResolver>().ResolveAsync(eventId, ct));
        var manifest = await services.GetRequiredService<ISyncManifestStore>().ReadAsync(eventId, ct);
        engine.SetEvent(new CaptureEventSetup(eventId, session.CurrentWatchFolder!, manifest!.Capture!));
        runner.Start(new CaptureChoiceOffer(false, [], "landscape"));
        var id = runner.Session!.Id;
        // Get ready, a countdown and shot per photo, Processing; Review times out as a keep; Thank you ends it.
        await time.RunUntil(() => ended, ct);
        await engine.Settled;
        await follows.StopAsync(ct);
        await supervisor.StopAsync(ct);
        return id;
    }

    /// <summary>A small photo.</summary>
    public static string Jpeg(string path)
    {
        using var image = new Image<Rgb24>(64, 48, new Rgb24(200, 120, 40));
        image.SaveAsJpeg(path);
        return path;
    }

    /// <summary>Moves the fake clock on in small steps until the condition holds.</summary>
    public static async Task RunUntil(this FakeTimeProvider time, Func<bool> done, CancellationToken ct)
    {
        while (!done())
        {
            time.Advance(TimeSpan.FromMilliseconds(200));
            await Task.Delay(20, ct);
        }
    }

    /// <summary>Waits in real time until the condition holds.</summary>
    public static async Task Until(Func<bool> done, CancellationToken ct)
    {
        while (!done()) await Task.Delay(50, ct);
    }

    /// <summary>A landscape guest screen.</summary>
    public sealed class Display : IGuestDisplay
    {
        public GuestDisplayInfo? Read() => GuestDisplayInfo.From(1920, 1080, 96);
    }
}
