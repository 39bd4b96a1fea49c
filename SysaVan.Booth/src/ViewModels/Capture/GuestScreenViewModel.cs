using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using SysaVan.Booth.Services.Capture;
using SysaVan.Booth.Services.Capture.Flow;
using SysaVan.Booth.Services.Capture.Kiosk;
using SysaVan.Booth.Services.Capture.Session;
using SysaVan.Booth.Services.Capture.Studio;
using SysaVan.Booth.Services.Compositing;
using SysaVan.Booth.Services.Storage;

namespace SysaVan.Booth.ViewModels.Capture;

/// <summary>
/// What the kiosk window shows and does: the flow's step as a studio screen with its buttons and
/// tiles, the engine's shoot as <see cref="Smart"/>, the share sheet, the AI ask, and the
/// notices over them. A guest's taps go to the flow (start, choose, next, retake) or to the
/// share step's parts (text, e-mail, print). One is made per window (the DI factory).
/// </summary>
public sealed partial class GuestScreenViewModel : ObservableObject, IDisposable
{
    private readonly GuestScreen? _screen;
    private readonly FlowRunner _runner;
    private readonly CaptureSessionEngine? _engine;
    private readonly Func<CaptureChoiceOffer?> _offer;
    private readonly GuestQr? _qr;
    private readonly GuestPrint? _print;
    private readonly GuestShare? _share;
    private readonly GuestSounds? _sounds;
    private readonly Func<StudioPreset, StudioScreenKey, GuestDesignScreen?> _design;
    private readonly Func<Action, Task> _uiInvoke;
    private readonly ILogger _log;
    private readonly InputGate _gate;
    private readonly StaffCorner _staff;
    private readonly EventHandler<FlowChangedEventArgs> _onFlow;
    private readonly EventHandler _onEngine;
    private readonly EventHandler _onParts;
    private CaptureEngineState _state = CaptureEngineState.Idle;
    private string? _shownStep;
    private StudioDesign? _shownDesign;
    private int _copies = 1;
    private bool _disposed;

    public GuestScreenViewModel(GuestScreen screen, FlowRunner runner, CaptureSessionEngine engine, GuestQr qr, GuestPrint print,
        GuestShare share, IBoothSounds sounds, IGuestDisplay display, ICameraControl camera, CameraCheckViewModel cameraCheck,
        TimeProvider time, ILogger<GuestScreenViewModel> log, LiveViewProfiles? profiles = null)
        : this(runner, engine, screen.Offer, UiInvoke(System.Windows.Threading.Dispatcher.CurrentDispatcher), time, log, screen, qr, print, share, sounds, cameraCheck,
            DesignsFor(display, log), new GuestSmartState(time, new GuestLiveView(camera, time, UiInvoke(System.Windows.Threading.Dispatcher.CurrentDispatcher), log, profiles),
                new GuestPhotos(log), new GuestVideos(log)))
    {
    }

    /// <summary>The seam the tests build on: any part may be missing, and no screen design is drawn without <paramref name="design"/>.</summary>
    internal GuestScreenViewModel(FlowRunner runner, CaptureSessionEngine? engine, Func<CaptureChoiceOffer?> offer, Func<Action, Task> uiInvoke,
        TimeProvider time, ILogger log, GuestScreen? screen = null, GuestQr? qr = null, GuestPrint? print = null, GuestShare? share = null,
        IBoothSounds? sounds = null, object? cameraCheck = null,
        Func<StudioPreset, StudioScreenKey, GuestDesignScreen?>? design = null, GuestSmartState? smart = null)
    {
        _runner = runner;
        _engine = engine;
        _offer = offer;
        _uiInvoke = uiInvoke;
        _log = log;
        _screen = screen;
        _qr = qr;
        _print = print;
        _share = share;
        _sounds = sounds is null ? null : new GuestSounds(sounds, time, uiInvoke);
        _design = design ?? ((_, _) => null);
        _gate = new InputGate(time);
        _staff = new StaffCorner(time);
        CameraCheck = cameraCheck;
        Smart = smart;
        _onFlow = (_, _) => _uiInvoke(Follow);
        _onEngine = (_, _) => _uiInvoke(Follow);
        _onParts = (_, _) => _uiInvoke(ShowShooting);
        _runner.Changed += _onFlow;
        if (_engine is not null) _engine.Changed += _onEngine;
        if (_qr is not null) _qr.Changed += _onParts;
        if (_print is not null) _print.Changed += _onParts;
        if (_screen is not null) _screen.Changed += _onEngine;
        Follow();
    }

    /// <summary>The step on screen; null before a design is loaded.</summary>
    [ObservableProperty]
    private GuestStepScreen? _screenShown;

    /// <summary>The SMS/e-mail sheet over the share step; null while closed.</summary>
    [ObservableProperty]
    private GuestShareSheet? _sheet;

    /// <summary>The AI ask standing in for the ai_choice step.</summary>
    [ObservableProperty]
    private GuestAiChoiceScreen? _aiChoice;

    /// <summary>A notice over everything: the camera down, the disk full.</summary>
    [ObservableProperty]
    private GuestOverlay? _overlay;

    /// <summary>The shoot's running state for the smart boxes; null where there is no camera to show (tests).</summary>
    public GuestSmartState? Smart { get; }

    /// <summary>
    /// Camera Check (its view model), shown over the kiosk when the staff corner opens it. Held as
    /// an object, so the guest view model loads where WPF's own types don't (the tests).
    /// </summary>
    public object? CameraCheck { get; }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _runner.Changed -= _onFlow;
        if (_engine is not null) _engine.Changed -= _onEngine;
        if (_qr is not null) _qr.Changed -= _onParts;
        if (_print is not null) _print.Changed -= _onParts;
        if (_screen is not null) _screen.Changed -= _onEngine;
        _qr?.Stop();
        _print?.Stop();
        _sounds?.Dispose();
        Smart?.Dispose();
    }

    /// <summary>A tile of a start or choose screen's box.</summary>
    [RelayCommand]
    private void ChooseTile(GuestTile? tile)
    {
        if (tile is null || tile.Dimmed || !Tapped() || _runner.Step is not { } step) return;
        if (step.Kind == "start") Start(tile.Box, tile.Item);
        else if (step.Kind == "choose") _runner.Choose(step.Id, tile.Box, tile.Item, _engine?.CanRun);
    }

    /// <summary>A button that names its own pictures: a v2 start button or a choose screen's button.</summary>
    [RelayCommand]
    private void Choose(StudioButtonElement button)
    {
        if (!Offered(button.Action) || !Tapped() || _runner.Step is not { } step) return;
        if (step.Kind == "start") Start(button.Id, null);
        else if (step.Kind == "choose") _runner.Choose(step.Id, button.Id, null, _engine?.CanRun);
    }

    /// <summary>Any other button, by its action.</summary>
    [RelayCommand]
    private void Act(string action)
    {
        if (!Offered(action) || !Tapped()) return;
        Do(action, plainStart: false);
    }

    /// <summary>The copies stepper: one more or one fewer print, between one and the share step's most.</summary>
    public void ChangeCopies(int by)
    {
        var share = Smart?.Shooting.Share;
        if (share is not { PrintOffered: true } || !Tapped()) return;
        _copies = Math.Clamp(_copies + by, 1, share.CopiesMax);
        ShowShooting();
    }

    /// <summary>A part of the screen failed to show: logged, and the rest goes on.</summary>
    public void ScreenProblem(string what, Exception? ex) =>
        _log.LogWarning(ex, "Capture: the guest screen couldn't show {What}", what);

    /// <summary>A tap on no button: the design's tap-anywhere action, if it has one.</summary>
    public void TapAnywhere()
    {
        // A settings preview turns its pages on any tap.
        if (_screen?.Preview is not null)
        {
            _ = _screen.NextPreviewPageAsync();
            return;
        }
        _runner.Touch();
        if (_shownDesign?.TapAnywhere is { Length: > 0 } action && _gate.IsOpen && _screen?.IsHeld != true)
            Do(action, plainStart: true);
    }

    /// <summary>A tap on one thumbnail: retake that shot (on review), or the quick view's (on the shoot).</summary>
    public void RetakeOne(int shot)
    {
        if (!Tapped() || _runner.Step is not { } step) return;
        if (step.Kind == "take_photos") _engine?.RetakeQuickView();
        else _runner.Retake(step.Id, shot);
    }

    /// <summary>A tap in the staff corner: the third in a row opens Camera Check over the kiosk.</summary>
    public void StaffCornerTap()
    {
        if (_staff.Tap() && CameraCheck is CameraCheckViewModel check) _ = check.OpenAsync(CameraCheckHost.Guest);
    }

    /// <summary>Counts a tap as the guest's: the idle clock restarts, and a tap too soon after a screen change is dropped.</summary>
    private bool Tapped()
    {
        _runner.Touch();
        // While Camera Check holds the screen, the operator's, not a guest's, taps land here.
        return _gate.IsOpen && _screen?.IsHeld != true;
    }

    private bool Offered(string action) => _shownDesign is null || ScreenShown is null || ScreenShown.Offers(action);

    private void Start(string? element, string? item)
    {
        if (_offer() is { } offer) _runner.Start(offer, element, item);
    }

    private void Do(string action, bool plainStart)
    {
        if (_runner.Step is not { } step) return;
        switch (action)
        {
            case "start" when step.Kind == "start":
                if (_offer() is { } offer) _runner.Start(offer, plainStart: plainStart);
                break;
            case "disagree":
                _runner.Cancel();
                break;
            case "retake" when step.Kind == "take_photos":
                _engine?.RetakeQuickView();
                break;
            case "retake" or "retake_all":
                _runner.Retake(step.Id, null);
                break;
            case "stop_recording":
                _engine?.StopRecording();
                break;
            case "share_text":
                OpenSheet(step, ShareQueueType.Sms);
                break;
            case "share_email":
                OpenSheet(step, ShareQueueType.Email);
                break;
            case "print":
                if (Smart?.Shooting.Share is { PrintOffered: true } && _state.Outputs.FirstOrDefault(output => output.Role == "print") is { } print)
                    _print?.Print(print, _copies);
                break;
            default:
                // agree, keep, show_camera, done and the rest move the step on.
                _runner.Next(step.Id, "default");
                break;
        }
    }

    private void OpenSheet(StudioFlowStep step, ShareQueueType channel)
    {
        if (Sheet is not null || _screen?.Manifest?.Branding is not { } branding) return;
        var switches = GuestShareSwitches.From(branding, _screen.Manifest.Capture);
        var colors = ScreenShown?.Design?.Colors ?? GuestColors.Default;
        Sheet = new GuestShareSheet(channel, switches.Consent, GuestSheetLook.From(colors), Smart?.Copy ?? CaptureGuestCopy.English,
            () => _gate.IsOpen, Send, _ => CloseSheet(step), _ => _runner.Touch());
        // The sheet holds the share step open while the guest types.
        _runner.Hold(step.Id, true);
    }

    private void Send(GuestShareSheet sheet)
    {
        var switches = GuestShareSwitches.From(_screen?.Manifest?.Branding, _screen?.Manifest?.Capture);
        var online = sheet.Recipient is { } recipient && _share is not null
            && _share.Send(sheet.Channel, recipient, switches.Sends(_state.Outputs), sheet.Consent ?? string.Empty, _state.AiStyle, _state.AiVideo);
        sheet.ShowSent(online, sheet.Copy.WhenReadyLine(_state.AiStyle is not null and not "off", _state.AiVideo is not null));
    }

    private void CloseSheet(StudioFlowStep step)
    {
        Sheet = null;
        _runner.Hold(step.Id, false);
    }

    /// <summary>The flow or the engine moved: the screen, the shoot and the sounds follow.</summary>
    private void Follow()
    {
        if (_disposed) return;
        _state = _engine?.State ?? _state;
        if (_screen?.Preview is { } preview)
        {
            // The design's screens one by one, each its own page, whatever the flow is doing.
            var page = preview.Step;
            _shownStep = null;
            ScreenShown = new GuestStepScreen(page.Id, page.Kind, (Smart?.Copy ?? CaptureGuestCopy.English).PreviewLine(preview.Page + 1, preview.Steps.Count),
                _design(preview.Preset, page.Kind == "choose" ? StudioScreenKey.ChooseScreen(page.Id) : StudioScreenKey.Step(page.Kind)));
            return;
        }
        var step = _runner.Step;
        var preset = _runner.Design?.Preset;
        if (step is null || preset is null)
        {
            ScreenShown = null;
            return;
        }
        var offer = _offer();
        var key = step.Kind == "choose" ? StudioScreenKey.ChooseScreen(step.Id) : StudioScreenKey.Step(step.Kind);
        _shownDesign = preset.Screens.Design(key, offer?.Orientation ?? StudioOrientations.Landscape);
        if (step.Id != _shownStep)
        {
            _shownStep = step.Id;
            _gate.ScreenChanged();
            _copies = 1;
            if (step.Kind != "share") Sheet = null;
            _sounds?.Step(step.Settings, preset.Files);
            AiChoice = step.Kind == "ai_choice" ? AiAsk(step, preset) : null;
            ScreenShown = StepScreen(step, preset, key, offer);
        }
        else if (ScreenShown is { } shown)
        {
            Offer(shown, preset, key, offer);
        }
        Overlay = _screen is null ? null : OverlayFor(_screen, step);
        Shoot(step);
        ShowShooting();
    }

    /// <summary>A notice over the step while the camera is down (apart, as it paints in WPF colours).</summary>
    private GuestOverlay? OverlayFor(GuestScreen screen, StudioFlowStep step) =>
        GuestOverlay.ForSession(screen.Health, step.Kind, Smart?.Copy ?? CaptureGuestCopy.English, ScreenShown?.Design?.Colors ?? GuestColors.Default);

    private GuestStepScreen StepScreen(StudioFlowStep step, StudioPreset preset, StudioScreenKey key, CaptureChoiceOffer? offer)
    {
        var copy = Smart?.Copy ?? CaptureGuestCopy.English;
        var screen = new GuestStepScreen(step.Id, step.Kind, copy.StepName(step), _design(preset, key));
        Offer(screen, preset, key, offer);
        return screen;
    }

    /// <summary>The screen's buttons and tiles as this moment offers them: faded ones hidden, ones the camera can't run dimmed.</summary>
    private void Offer(GuestStepScreen screen, StudioPreset preset, StudioScreenKey key, CaptureChoiceOffer? offer)
    {
        var copy = Smart?.Copy ?? CaptureGuestCopy.English;
        var elements = preset.Screens.Design(key, offer?.Orientation ?? StudioOrientations.Landscape)?.Elements ?? [];
        var mode = _runner.Session?.Mode ?? GuestScreen.TakePhotosOf(preset).Mode;
        screen.Buttons = [.. elements.OfType<StudioButtonElement>()
            .Where(button => !CaptureChoiceOffer.Fades(button))
            .Select(button => new GuestButton(button.Action, button.Label ?? copy.ButtonLabel(button.Action))
            {
                Dimmed = !Available(button, offer, mode),
            })];
        screen.Tiles = [.. elements.OfType<StudioSmartElement>().Where(box => box.Kind == "options")
            .SelectMany(box => (offer?.Items(box) ?? box.Items).Select(item => new GuestTile(box.Id, item, TileName(box.Choice, item, copy, offer))
            {
                Picture = box.Choice switch
                {
                    "look" => preset.LookTiles.GetValueOrDefault(item),
                    "print" => preset.PrintTiles.GetValueOrDefault(item),
                    _ => null,
                },
                Dimmed = offer is not null && offer.Dims(box, item, mode),
            }))];
    }

    /// <summary>Whether a button works now: start and choose as the camera runs their sets, a retake while one is left.</summary>
    private bool Available(StudioButtonElement button, CaptureChoiceOffer? offer, string mode) => button.Action switch
    {
        "start" or "choose" => offer is null || !offer.Dims(button, null, mode),
        "retake" or "retake_all" => _runner.CanRetake,
        "print" => Smart?.Shooting.Share.PrintOffered ?? true,
        _ => true,
    };

    private static string TileName(string? choice, string item, CaptureGuestCopy copy, CaptureChoiceOffer? offer) => choice switch
    {
        "look" => copy.LookNames.GetValueOrDefault(item, item),
        "mode" => copy.ModeNames.GetValueOrDefault(item, item),
        "ai" => offer?.AiStyles.FirstOrDefault(style => style.EffectId == item)?.Name ?? item,
        _ => item,
    };

    private GuestAiChoiceScreen? AiAsk(StudioFlowStep step, StudioPreset preset)
    {
        if (_runner.Session is not { AiChoice: { } ask } || _offer()?.AiConsent is not { } words) return null;
        return new GuestAiChoiceScreen(step.Id, ask, words, GuestColors.From(preset.Files.Studio.Colors), preset.Files.Studio.Fonts,
            () => _gate.IsOpen, (_, make) => _runner.AnswerAi(step.Id, make), (_, on) => _runner.Hold(step.Id, on));
    }

    /// <summary>The engine's parts the share step needs: the QR follows the kept capture, the printer is watched.</summary>
    private void Shoot(StudioFlowStep step)
    {
        if (step.Kind == "share" || step.Kind == "review")
        {
            _qr?.Follow(_state);
            if (_runner.Session?.PrintId is { } printId && _runner.Design?.Preset?.TryPrintFor(printId) is { } print
                && StudioArtboards.Find(print.Design.Artboard) is { } artboard)
                _print?.Watch(Services.Print.PrintClassifier.Classify(artboard.Width, artboard.Height));
        }
        if (_state is { Activity: CaptureActivity.Countdown, Until: { } zero })
            _sounds?.Countdown(zero, _runner.Design?.Preset is { } preset ? GuestScreen.TakePhotosOf(preset).CountdownSeconds : 3, _state.FiresAt);
        _sounds?.Recording(_state.Activity == CaptureActivity.Recording);
    }

    /// <summary>The shoot as the smart boxes see it.</summary>
    private void ShowShooting()
    {
        if (_disposed || Smart is null) return;
        Smart.Shooting = Shooting(_runner, _state, _qr?.State ?? GuestQrState.Nothing, _print?.State ?? GuestPrintState.Unknown, _copies);
    }

    /// <summary>
    /// The guest's shoot at this moment: the flow's step and session, the engine's state, the
    /// share step's QR and printer, and the copies asked for.
    /// </summary>
    internal static GuestShooting Shooting(FlowRunner runner, CaptureEngineState state, GuestQrState qr, GuestPrintState printer, int copies)
    {
        var step = runner.Step;
        var preset = runner.Design?.Preset;
        var session = runner.Session;
        if (step is null || preset is null) return GuestShooting.None;
        var takePhotos = GuestScreen.TakePhotosOf(preset);
        takePhotos = session is null ? takePhotos : takePhotos with { Mode = session.Mode, Look = session.Look };
        var print = session?.PrintId is { } printId ? preset.PrintFor(printId).Design : preset.Print;
        var share = step.Settings as StudioShareSettings;
        var printOffered = share is not null && printer.PrinterReady && printer.PrintsLeft is not 0
            && state.Outputs.Any(output => output.Role == "print");
        return new GuestShooting(step.Kind, state, takePhotos, print, session?.Photos ?? 0, session?.ShotsToTake ?? [],
            step.Kind == "review" && runner.CanRetake)
        {
            Look = CaptureLooks.FromWire(takePhotos.Look),
            Filmed = StudioTakeModes.IsMoving(takePhotos.Mode),
            Share = state.Activity == CaptureActivity.None && step.Kind is "share" or "review" or "thank_you"
                ? new GuestSharing(qr, printOffered, Math.Clamp(copies, 1, Math.Max(1, share?.CopiesMax ?? 1)), Math.Max(1, share?.CopiesMax ?? 1), false, false,
                    step.Kind == "share" ? runner.TimesOutAt : null) { PrintsRunOut = share is not null && printer.PrintsLeft is 0 }
                : GuestSharing.Waiting,
        };
    }

    private static Func<StudioPreset, StudioScreenKey, GuestDesignScreen?> DesignsFor(IGuestDisplay display, ILogger log)
    {
        var designs = new GuestDesignScreens();
        return (preset, key) => designs.For(preset, key, display.Read(), log);
    }

    private static Func<Action, Task> UiInvoke(System.Windows.Threading.Dispatcher dispatcher) => action =>
    {
        if (dispatcher.CheckAccess())
        {
            action();
            return Task.CompletedTask;
        }
        return dispatcher.InvokeAsync(action).Task;
    };
}
