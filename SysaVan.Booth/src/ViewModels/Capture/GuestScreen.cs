using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SysaVan.Booth.Models;
using SysaVan.Booth.Services.Capture;
using SysaVan.Booth.Services.Capture.Flow;
using SysaVan.Booth.Services.Capture.Kiosk;
using SysaVan.Booth.Services.Capture.Session;
using SysaVan.Booth.Services.Capture.Studio;
using SysaVan.Booth.Services.EventSession;
using SysaVan.Booth.Services.Sync;

namespace SysaVan.Booth.ViewModels.Capture;

/// <summary>
/// The guest screen as the booth runs it: it follows the live event, and while that is a Capture
/// event it reads the event's design, loads it into the flow, hands the engine the event, and puts
/// the kiosk window up on the guest's display when asked (the dashboard's Open, the cloud's
/// "show on my booth"). Camera Check holds it so no guest session starts under the operator;
/// Preview shows the design's screens as samples. <see cref="Changed"/> may be raised on any thread.
/// </summary>
public sealed class GuestScreen : IHostedService, IShowOnMyBooth, IRefreshBetweenSessions, IDisposable
{
    private readonly IEventSessionService _session;
    private readonly IEffectiveEventType _eventType;
    private readonly ISyncManifestStore _manifests;
    private readonly IStudioDesignResolver _designs;
    private readonly FlowRunner _runner;
    private readonly CaptureSessionEngine _engine;
    private readonly BoothHealthMonitor _health;
    private readonly ICameraControl _camera;
    private readonly IGuestDisplay _display;
    private readonly IGuestWindowHost _window;
    private readonly ILogger<GuestScreen> _log;
    private readonly object _queueGate = new();
    private readonly EventHandler _onChanged;
    private readonly EventHandler<FlowChangedEventArgs> _onFlow;
    private Task _queue = Task.CompletedTask;
    private int _previews;
    private bool _stopped;

    public GuestScreen(IEventSessionService session, IEffectiveEventType eventType, ISyncManifestStore manifests,
        IStudioDesignResolver designs, FlowRunner runner, CaptureSessionEngine engine, BoothHealthMonitor health,
        ICameraControl camera, IGuestDisplay display, IGuestWindowHost window, ILogger<GuestScreen> log)
    {
        _session = session;
        _eventType = eventType;
        _manifests = manifests;
        _designs = designs;
        _runner = runner;
        _engine = engine;
        _health = health;
        _camera = camera;
        _display = display;
        _window = window;
        _log = log;
        _onChanged = (_, _) => Raise();
        // A session's end is the moment between guests: the design is read again then.
        _onFlow = (_, e) =>
        {
            if (e.Ended is not null) Enqueue(RefreshAsync);
        };
    }

    public event EventHandler? Changed;

    /// <summary>The live Capture event; null while the live event is any other, or none.</summary>
    public string? CaptureEventId { get; private set; }

    /// <summary>The live event's synced manifest, read with it.</summary>
    public SyncManifest? Manifest { get; private set; }

    /// <summary>Whether there is a Capture event the guest screen can open on.</summary>
    public bool CanOpen => CaptureEventId is not null;

    /// <summary>Whether the kiosk is up for guests.</summary>
    public bool IsOpen { get; private set; }

    /// <summary>Whether Camera Check holds the screen.</summary>
    public bool IsHeld { get; private set; }

    public BoothHealth? Health => _health.Current;

    /// <summary>What about the camera stops the event's modes, in the operator's words.</summary>
    public IReadOnlyList<string> CameraLines =>
        CanOpen ? CaptureProblemLines.For(_camera.Status, VideoClips, Modes, StartCheck.CantRun) : [];

    /// <summary>The design the event runs, once read.</summary>
    public StudioDesignChoice? Choice { get; private set; }

    /// <summary>The settings preview on screen; null when none is.</summary>
    public GuestScreensPreview? Preview { get; private set; }

    public bool VideoClips => Manifest?.Capture?.VideoClips ?? false;

    /// <summary>The take modes the design can start: its own and those its buttons and boxes set.</summary>
    public IReadOnlyList<string> Modes { get; private set; } = [];

    /// <summary>When a break ends; nothing in the booth sets a break yet, so it stays null.</summary>
    public DateTimeOffset? ClosedUntil { get; private set; }

    /// <summary>Whether a guest may start now, and what the camera can't run.</summary>
    public GuestStartCheck StartCheck { get; private set; } = new(false, CameraModes.None, false);

    /// <summary>What the start screen offers a guest now: the event's AI and the camera's modes.</summary>
    public CaptureChoiceOffer? Offer()
    {
        if (Choice?.Preset is not { } preset) return null;
        var capture = Manifest?.Capture;
        var switches = GuestShareSwitches.From(Manifest?.Branding, capture);
        return new CaptureChoiceOffer(switches.AiOn, capture?.AiStyles ?? [], preset.Screens.OrientationFor(_display.Read()?.Orientation),
            _engine.CanRun, capture?.AiVideos, preset, capture?.AiConsent is null ? null : AiConsentEvent.From(capture));
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        _session.StateChanged += OnSession;
        _runner.Changed += _onFlow;
        _health.Changed += _onChanged;
        _camera.StatusChanged += _onChanged;
        _health.Watch();
        Enqueue(ApplyAsync);
        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        _session.StateChanged -= OnSession;
        _runner.Changed -= _onFlow;
        _health.Changed -= _onChanged;
        _camera.StatusChanged -= _onChanged;
        _health.Stop();
        Task last;
        lock (_queueGate)
        {
            _stopped = true;
            last = _queue;
        }
        await last.ConfigureAwait(false);
        await CloseAsync().ConfigureAwait(false);
    }

    public void Dispose() => _stopped = true;

    /// <summary>The cloud asks for the guest screen on this booth: it opens when it names the live Capture event.</summary>
    public void Requested(ShowGuestScreensRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (!string.Equals(request.EventId, CaptureEventId, StringComparison.Ordinal))
        {
            _log.LogInformation("Capture: request {RequestId} to show the guest screen names event {EventId}, not the live Capture event", request.RequestId, request.EventId);
            return;
        }
        _ = OpenAsync();
    }

    /// <summary>Puts the kiosk up on the guest's display.</summary>
    public async Task OpenAsync()
    {
        if (!CanOpen || IsOpen) return;
        if (Choice is null) await RefreshAsync().ConfigureAwait(false);
        await StopPreviewAsync().ConfigureAwait(false);
        await _window.ShowAsync().ConfigureAwait(false);
        IsOpen = true;
        _log.LogInformation("Capture: the guest screen opens for event {EventId}", CaptureEventId);
        Raise();
    }

    /// <summary>Shows the design's screens one by one as samples, over the kiosk or in its own window.</summary>
    public async Task PreviewAsync()
    {
        if (!CanOpen || Choice?.Preset is not { } preset || _runner.Session is not null) return;
        var id = Interlocked.Increment(ref _previews);
        var folder = Path.Combine(Path.GetTempPath(), "SysaVan", "guest-samples", id.ToString(System.Globalization.CultureInfo.InvariantCulture));
        var samples = await GuestPreviewSamples.MakeAsync(preset, folder, _log).ConfigureAwait(false);
        Preview = new GuestScreensPreview(id, preset, 0, samples, ClosesAfter: !IsOpen);
        if (!_window.IsShown) await _window.ShowAsync().ConfigureAwait(false);
        Raise();
    }

    /// <summary>The next sample page; past the last the preview ends.</summary>
    public Task NextPreviewPageAsync()
    {
        if (Preview is not { } preview) return Task.CompletedTask;
        if (preview.IsLast) return StopPreviewAsync();
        Preview = preview with { Page = preview.Page + 1 };
        Raise();
        return Task.CompletedTask;
    }

    public async Task StopPreviewAsync()
    {
        if (Preview is not { } preview) return;
        Preview = null;
        preview.Samples.Sweep(_log);
        if (preview.ClosesAfter && !IsOpen && !IsHeld) await _window.CloseAsync().ConfigureAwait(false);
        Raise();
    }

    /// <summary>Camera Check takes the screen: refused while a guest is in a session.</summary>
    public Task<bool> HoldAsync()
    {
        if (_runner.Session is not null) return Task.FromResult(false);
        if (!IsHeld)
        {
            IsHeld = true;
            Raise();
        }
        return Task.FromResult(true);
    }

    public Task ReleaseHoldAsync()
    {
        if (IsHeld)
        {
            IsHeld = false;
            Raise();
        }
        return Task.CompletedTask;
    }

    /// <summary>Reads the event's design again and loads it, unless a guest is in a session.</summary>
    public async Task RefreshAsync()
    {
        if (CaptureEventId is not { } eventId || _runner.Session is not null) return;
        var choice = await _designs.ResolveAsync(eventId).ConfigureAwait(false);
        if (choice.Preset is { } preset && StartButtonFaces.Has(preset))
        {
            // The start buttons and tiles show the design's own prints, drawn once per read.
            var folder = Path.Combine(Path.GetTempPath(), "SysaVan", "start-faces", eventId);
            var pictures = await StartButtonFaces.MakeAsync(preset, folder, _log).ConfigureAwait(false);
            choice = choice with { Preset = preset with { Faces = pictures.Faces, PrintTiles = pictures.PrintTiles, LookTiles = pictures.LookTiles } };
        }
        Choice = choice;
        if (choice.Preset is { } loaded)
        {
            _runner.Load(choice);
            Modes = ModesOf(loaded);
        }
        else
        {
            _log.LogWarning("Capture: event {EventId}'s design can't run: {Problem}", eventId, choice.Problem);
            Modes = [];
        }
        StartCheck = Check();
        Raise();
    }

    /// <summary>The live event changed: a Capture event is taken up, anything else closes the screen.</summary>
    private async Task ApplyAsync()
    {
        var eventId = _session.CurrentEventId;
        var capture = !string.IsNullOrEmpty(eventId) && string.IsNullOrEmpty(_session.CurrentOfflineEventName)
            && await _eventType.OfSyncedAsync(eventId).ConfigureAwait(false) == EventType.Capture;
        if (!capture)
        {
            if (CaptureEventId is null) return;
            await CloseAsync().ConfigureAwait(false);
            CaptureEventId = null;
            Manifest = null;
            Choice = null;
            Modes = [];
            StartCheck = new(false, CameraModes.None, false);
            _engine.SetEvent(null!);
            Raise();
            return;
        }
        if (eventId == CaptureEventId) return;
        var manifest = await _manifests.ReadAsync(eventId!).ConfigureAwait(false);
        Manifest = manifest;
        CaptureEventId = eventId;
        if (manifest?.Capture is { } setup && _session.CurrentWatchFolder is { } folder)
            _engine.SetEvent(new CaptureEventSetup(eventId!, folder, setup, GuestShareSwitches.From(manifest.Branding, setup).AiKind));
        await RefreshAsync().ConfigureAwait(false);
    }

    private async Task CloseAsync()
    {
        _runner.Cancel();
        Preview = null;
        if (_window.IsShown) await _window.CloseAsync().ConfigureAwait(false);
        if (IsOpen)
        {
            IsOpen = false;
            Raise();
        }
    }

    private GuestStartCheck Check()
    {
        if (Offer() is not { Preset: { } preset } offer) return new(false, CameraModes.None, false);
        var start = preset.Screens.Design(StudioScreenKey.Step("start"), offer.Orientation);
        var cantRun = offer.CantRun(start, TakePhotosOf(preset).Mode);
        var noAiVideo = offer.CantRunAiVideo(start);
        return new GuestStartCheck(cantRun == CameraModes.None && !noAiVideo, cantRun, noAiVideo);
    }

    internal static StudioTakePhotosSettings TakePhotosOf(StudioPreset preset) =>
        preset.Flow.Steps.Select(step => step.Settings).OfType<StudioTakePhotosSettings>().FirstOrDefault() ?? new StudioTakePhotosSettings();

    /// <summary>The take's own mode, and every mode a start or choose screen sets.</summary>
    internal static IReadOnlyList<string> ModesOf(StudioPreset preset)
    {
        var designs = preset.Screens.DeclaredOrientations
            .SelectMany(orientation => preset.Screens.Choose.Select(screen => screen.For(orientation))
                .Append(preset.Screens.Design(StudioScreenKey.Step("start"), orientation)))
            .OfType<StudioDesign>();
        var set = designs.SelectMany(design => design.Elements).SelectMany(element => element switch
        {
            StudioButtonElement { Sets.Mode: { } mode } => [mode],
            StudioButtonElement { Session.Mode: { } mode } => [mode],
            StudioSmartElement { Choice: "mode" } box => box.Items,
            _ => (IEnumerable<string>)[],
        });
        return [.. set.Prepend(TakePhotosOf(preset).Mode).Distinct(StringComparer.Ordinal)];
    }

    private void OnSession(object? sender, EventArgs e) => Enqueue(ApplyAsync);

    /// <summary>One pass at a time, so two event changes never interleave.</summary>
    private void Enqueue(Func<Task> pass)
    {
        lock (_queueGate)
        {
            if (_stopped) return;
            _queue = _queue.ContinueWith(async _ =>
            {
                try
                {
                    await pass().ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    _log.LogError(ex, "Capture: the guest screen couldn't follow the event");
                }
            }, CancellationToken.None, TaskContinuationOptions.DenyChildAttach, TaskScheduler.Default).Unwrap();
        }
    }

    private void Raise() => Changed?.Invoke(this, EventArgs.Empty);
}
