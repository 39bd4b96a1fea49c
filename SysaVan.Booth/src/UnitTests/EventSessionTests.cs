/*
 * Builds the event session service the way the app composes it. One database is shared by the
 * session, upload, share and capture-output repositories, alongside a folder watcher and a
 * connectivity provider that always reports online. The tests drive start, pause, resume, stop and
 * refusal cases through that service. A JPEG dropped into the watched folder must appear on the
 * media feed and as a queued upload row. An offline event left active when one booth is disposed
 * must be ended by the next booth built on the same data.
 */
using Microsoft.Extensions.Logging.Abstractions;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SysaVan.Booth.Models;
using SysaVan.Booth.Services;
using SysaVan.Booth.Services.Capture;
using SysaVan.Booth.Services.Connectivity;
using SysaVan.Booth.Services.EventSession;
using SysaVan.Booth.Services.FileWatcher;
using SysaVan.Booth.Services.Imaging;
using SysaVan.Booth.Services.LocalMediaKey;
using SysaVan.Booth.Services.Media;
using SysaVan.Booth.Services.Network.Models;
using SysaVan.Booth.Services.OfflineStation;
using SysaVan.Booth.Services.Storage;
using SysaVan.Booth.Services.Upload;

namespace SysaVan.Booth.UnitTests;

/// <summary>A cloud that always answers.</summary>
internal sealed class Online : IConnectivityProvider
{
    public bool IsOnline => true;
    /// <summary>
    /// The empty accessors drop subscribers, since the online state never changes.
    /// </summary>
    public event EventHandler? Changed { add { } remove { } }
    /// <summary>
    /// Every probe succeeds at once, with no network call.
    /// </summary>
    public Task<bool> ProbeNowAsync(CancellationToken cancellationToken) => Task.FromResult(true);
}

/// <summary>The event session as the app wires it: its watcher, queues and mode store.</summary>
internal sealed class EventBooth : IAsyncDisposable
{
    public readonly TestData Data;
    public readonly EventSessionRepository Sessions;
    public readonly UploadQueueRepository Uploads;
    public readonly MediaFeedSignal Feed = new();
    public readonly EventSessionService Service;
    public readonly BoothModeStore Modes;

    /// <summary>
    /// Every repository here uses the same open database, so rows written by the watcher are
    /// visible through Sessions and Uploads.
    /// </summary>
    public EventBooth(TestData data)
    {
        Data = data;
        var db = Data.OpenDatabase();
        Sessions = new EventSessionRepository(db);
        Uploads = new UploadQueueRepository(db);
        var publisher = new UploadQueuePublisher(Uploads, new ShareQueueRepository(db),
            new UploadQueueObserver(NullLogger<UploadQueueObserver>.Instance, TimeProvider.System));
        // A minFileBytes of 1 lets the tiny test JPEGs through the size minimum.
        var watcher = new WatchFolderService(Uploads,
            new LocalMediaKeyComputer(new FfprobeDimensionExtractor("ffprobe", NullLogger<FfprobeDimensionExtractor>.Instance),
                NullLogger<LocalMediaKeyComputer>.Instance),
            publisher, new UploadEngineWakeSignal(), Feed, new BlurhashEncoder(), new CaptureOutputRepository(db),
            NullLogger<WatchFolderService>.Instance, TimeProvider.System, TimeSpan.FromSeconds(30),
            TimeSpan.FromMilliseconds(100), TimeSpan.FromSeconds(5), TimeSpan.FromMilliseconds(50), minFileBytes: 1);
        // Modes is passed as a lambda because BoothModeStore needs Service and is built after it;
        // the lambda reads the field only when called, by which time it is set.
        Service = new EventSessionService(Sessions, watcher, publisher, new DpapiTokenStore(Data.Paths, NullLogger<DpapiTokenStore>.Instance),
            new SubscriptionStatusService(new BoothNotificationBus()), new Online(), () => Modes!, Feed,
            NullLogger<EventSessionService>.Instance, TimeProvider.System);
        // The mode store starts in Online mode, persisted through the JSON settings store under
        // the test data paths.
        Modes = new BoothModeStore(new JsonFileSettingsStore(Data.Paths, NullLogger<JsonFileSettingsStore>.Instance),
            Service, BoothMode.Online, NullLogger<BoothModeStore>.Instance);
    }

    /// <summary>
    /// Disposes only the service; the TestData it was given is disposed by whoever created it.
    /// </summary>
    public ValueTask DisposeAsync() => Service.DisposeAsync();
}

/// <summary>Running an event through EventSessionService, its watcher and queues as the app wires them.</summary>
public class EventSessionTests
{
    [Test]
    public async Task OnlineEvent_TurnsADroppedJpegIntoAnUploadRow_AndPausesResumesStops()
    {
        using var data = new TestData();
        await using var booth = new EventBooth(data);
        var folder = Directory.CreateDirectory(Path.Combine(booth.Data.Root, "photos")).FullName;
        // Continuations run asynchronously, so the test never resumes on the watcher's thread
        // inside the Added handler.
        var added = new TaskCompletionSource<MediaAddedEvent>(TaskCreationOptions.RunContinuationsAsynchronously);
        // TrySetResult keeps the first event and ignores any later ones.
        booth.Feed.Added += e => added.TrySetResult(e);

        var started = await booth.Service.StartAsync("ev-1", folder, CancellationToken.None);
        Assert.That(started, Is.EqualTo(new EventSessionStartResult.Ok("ev-1", folder)));
        Assert.That(booth.Sessions.GetActive()?.EventId, Is.EqualTo("ev-1"));

        // The image is disposed once saved; the watcher then picks up the 32×24 file.
        using (var image = new Image<Rgb24>(32, 24)) await image.SaveAsJpegAsync(Path.Combine(folder, "IMG_1.jpg"));
        // The wait is bounded so a watcher that never fires fails the test instead of hanging it.
        var feed = await added.Task.WaitAsync(TimeSpan.FromSeconds(15));
        // The path from the feed event is the key under which the upload row was queued.
        Assert.That(booth.Uploads.TryGetByEventAndPath("ev-1", feed.FilePath)?.Status, Is.EqualTo(UploadQueueStatus.Queued));

        await booth.Service.PauseAsync(CancellationToken.None);
        Assert.That(booth.Service.IsPaused, Is.True);
        await booth.Service.ResumeAsync(CancellationToken.None);
        Assert.That(booth.Service.IsPaused, Is.False);

        // After stopping, no current event is held in memory and no active row is left in the
        // database.
        await booth.Service.StopAsync(TimeSpan.Zero, CancellationToken.None);
        Assert.That((booth.Service.CurrentEventId, booth.Sessions.GetActive()), Is.EqualTo(((string?)null, (EventSessionRow?)null)));
    }

    [Test]
    public async Task MissingFolder_IsRefused_AndARunningEventRefusesASecond()
    {
        using var data = new TestData();
        await using var booth = new EventBooth(data);
        var missing = Path.Combine(booth.Data.Root, "nowhere");
        // The folder was never created, and the refusal carries its path.
        Assert.That(await booth.Service.StartAsync("ev-1", missing, CancellationToken.None),
            Is.EqualTo(new EventSessionStartResult.FolderMissing(missing)));

        var folder = Directory.CreateDirectory(Path.Combine(booth.Data.Root, "photos")).FullName;
        await booth.Service.StartAsync("ev-1", folder, CancellationToken.None);
        // A second start is refused while the first runs, and the result names the running event
        // rather than the requested one.
        Assert.That(await booth.Service.StartAsync("ev-2", folder, CancellationToken.None),
            Is.EqualTo(new EventSessionStartResult.AlreadyActive("ev-1")));
    }

    [Test]
    public async Task OfflineEvent_LeftRunning_IsEndedAtTheNextStart()
    {
        using var data = new TestData();
        var folder = Directory.CreateDirectory(Path.Combine(data.Root, "photos")).FullName;
        // Not wrapped in a using: it is disposed by hand partway through, so its session row stays
        // active.
        var first = new EventBooth(data);
        var started = await first.Service.StartOfflineAsync("Party", folder,
            new WifiCredentials("BoothNet", WifiSecurity.Wpa2, "secret123"), CancellationToken.None);
        Assert.That((started is EventSessionStartResult.Ok, first.Service.CurrentOfflineEventName), Is.EqualTo((true, "Party")));
        // Shutting down leaves the row active, as a crash would.
        await first.DisposeAsync();

        await using var next = new EventBooth(data);
        // The next booth ends the leftover event and returns its id, which must equal the id the
        // first start reported.
        var ended = await next.Service.EndLeftRunningAsync(CancellationToken.None);
        Assert.That((ended, next.Sessions.GetActive()), Is.EqualTo((started is EventSessionStartResult.Ok ok ? ok.EventId : null, (EventSessionRow?)null)));

        // Stopped by the operator, an offline event leaves no row to resume or end at the next start.
        await next.Service.StartOfflineAsync("Party", folder, new WifiCredentials("BoothNet", WifiSecurity.Wpa2, "secret123"), CancellationToken.None);
        // StopAsync is called with null here, unlike the online test's TimeSpan.Zero.
        await next.Service.StopAsync(null, CancellationToken.None);
        Assert.That(next.Sessions.GetActive(), Is.Null);
    }
}
