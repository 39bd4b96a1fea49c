using System.Threading;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using SysaVan.Booth.Models;
using SysaVan.Booth.Services;
using SysaVan.Booth.Services.EventSession;
using SysaVan.Booth.Services.OfflineStation;
using SysaVan.Booth.ViewModels.Capture;

namespace SysaVan.Booth.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    private readonly ITokenStore _tokenStore;
    private readonly BoothNotificationBus _bus;
    private readonly IBoothModeStore _modeStore;
    private readonly IEventSessionService _eventSession;
    private readonly Func<PairingViewModel> _pairingFactory;
    private readonly Func<HomeViewModel> _homeFactory;
    private readonly Func<SettingsViewModel> _settingsFactory;
    private readonly Func<OnlineWizardViewModel> _onlineWizardFactory;
    private readonly Func<OfflineWizardViewModel> _offlineWizardFactory;
    private readonly Func<ActiveEventDashboardViewModel> _dashboardFactory;
    private readonly Func<OfflineActiveDashboardViewModel> _offlineDashboardFactory;
    private readonly Func<SetupGuideViewModel> _setupGuideFactory;
    private readonly ISettingsStore _settingsStore;
    private readonly IPairingApiClient _pairingApi;
    private readonly IInstallIdProvider _installIds;
    private readonly IToastNotifier _toastNotifier;
    private readonly IConfirmationDialogService _confirmDialog;
    private readonly TimeProvider _time;
    private readonly ILogger<MainWindowViewModel> _log;
    private readonly Func<Action, Task> _uiInvoke;
    private readonly WaitingAiPrompt _waitingAi;

    private bool _quitAfterSendNow;

    // Retained refs to the active pair screen's event subscription. UnpairAndReturnToPairingAsync swaps CurrentViewModel to the setup guide, which disposes the pair step but would leave its PairingSucceeded subscription on the singleton event bus.
    private PairingViewModel? _activePairing;

    // Retained refs to the singleton home + settings screens Same swap-without-unsubscribe lifecycle hazard as above for instance event subscriptions on a singleton bus.
    private HomeViewModel? _home;
    private SettingsViewModel? _settings;

    // Retained ref + flag dance: RequestNavigateToResumedEventAsync subscribes the dashboard once, so resumed sessions reuse the instance instead of going back through OnWizardStartEventRequested.
    private ActiveEventDashboardViewModel? _dashboard;

    // Offline-mode equivalent of the _dashboard pair.
    private OfflineActiveDashboardViewModel? _offlineDashboard;

    // Subscription and one-time-initialization flags for the retained screens.
    private bool _homeWired;
    private bool _homeInitialized;
    private bool _settingsWired;
    private bool _settingsInitialized;
    private bool _dashboardWired;
    private bool _offlineDashboardWired;
    private bool _showDashboardForResumedSession;

    [ObservableProperty]
    private ObservableObject _currentViewModel;

    public MainWindowViewModel(
        ITokenStore tokenStore,
        BoothNotificationBus bus,
        IBoothModeStore modeStore,
        IEventSessionService eventSession,
        Func<PairingViewModel> pairingFactory,
        Func<HomeViewModel> homeFactory,
        Func<SettingsViewModel> settingsFactory,
        Func<OnlineWizardViewModel> onlineWizardFactory,
        Func<OfflineWizardViewModel> offlineWizardFactory,
        Func<ActiveEventDashboardViewModel> dashboardFactory,
        Func<OfflineActiveDashboardViewModel> offlineDashboardFactory,
        Func<LoadingViewModel> loadingFactory,
        Func<SetupGuideViewModel> setupGuideFactory,
        ISettingsStore settingsStore,
        IPairingApiClient pairingApi,
        IInstallIdProvider installIds,
        IToastNotifier toastNotifier,
        IConfirmationDialogService confirmDialog,
        TimeProvider time,
        ILogger<MainWindowViewModel> log,
        WaitingAiPrompt? waitingAi = null)
        : this(
            tokenStore, bus, modeStore, eventSession,
            pairingFactory, homeFactory, settingsFactory,
            onlineWizardFactory, offlineWizardFactory,
            dashboardFactory, offlineDashboardFactory, loadingFactory, setupGuideFactory, settingsStore,
            pairingApi, installIds, toastNotifier, confirmDialog,
            time, log, BuildDispatcherInvoker(System.Windows.Threading.Dispatcher.CurrentDispatcher), waitingAi)
    {
    }

    // Internal seam: the dispatcher-invocation delegate is the only thread-bound dependency left. Production wiring above resolves the constructing thread's Dispatcher; tests inject a passthrough delegate so the pair→home swap and singleton-subscription teardown are exercisable from a worker thread without needing a live Dispatcher pump.
    internal MainWindowViewModel(
        ITokenStore tokenStore,
        BoothNotificationBus bus,
        IBoothModeStore modeStore,
        IEventSessionService eventSession,
        Func<PairingViewModel> pairingFactory,
        Func<HomeViewModel> homeFactory,
        Func<SettingsViewModel> settingsFactory,
        Func<OnlineWizardViewModel> onlineWizardFactory,
        Func<OfflineWizardViewModel> offlineWizardFactory,
        Func<ActiveEventDashboardViewModel> dashboardFactory,
        Func<OfflineActiveDashboardViewModel> offlineDashboardFactory,
        Func<LoadingViewModel> loadingFactory,
        Func<SetupGuideViewModel> setupGuideFactory,
        ISettingsStore settingsStore,
        IPairingApiClient pairingApi,
        IInstallIdProvider installIds,
        IToastNotifier toastNotifier,
        IConfirmationDialogService confirmDialog,
        TimeProvider time,
        ILogger<MainWindowViewModel> log,
        Func<Action, Task> uiInvoke,
        WaitingAiPrompt? waitingAi = null)
    {
        // Null-forgiving only; the field can still be null when no prompt is supplied, and
        // RequestQuit checks for that before use.
        _waitingAi = waitingAi!;
        _tokenStore = tokenStore;
        _bus = bus;
        _modeStore = modeStore;
        _eventSession = eventSession;
        _pairingFactory = pairingFactory;
        _homeFactory = homeFactory;
        _settingsFactory = settingsFactory;
        _onlineWizardFactory = onlineWizardFactory;
        _offlineWizardFactory = offlineWizardFactory;
        _dashboardFactory = dashboardFactory;
        _offlineDashboardFactory = offlineDashboardFactory;
        _setupGuideFactory = setupGuideFactory;
        _settingsStore = settingsStore;
        _pairingApi = pairingApi;
        _installIds = installIds;
        _toastNotifier = toastNotifier;
        _confirmDialog = confirmDialog;
        _time = time;
        _log = log;
        _uiInvoke = uiInvoke;

        // These handlers sit on window-lifetime singletons and are never removed, so this view
        // model must live as long as the bus and mode store.
        _bus.DeviceRevoked += OnDeviceRevokedFromServer;
        _bus.DeviceMetadataChanged += OnDeviceMetadataChangedFromServer;
        _modeStore.ModeChanged += OnBoothModeChanged;

        // The loading screen stays until InitializeAsync routes to the guide, home or pairing.
        CurrentViewModel = loadingFactory();
    }

    // Called every time CurrentViewModel reassigns. The wire-next-screen helpers below subscribe events on the new screen but never unsubscribe from the old, so transient screens forming a linear chain (pair→guide→home) would accumulate orphan subscriptions on the singletons. Home and Settings are themselves transient, several per visit (guide mount + return-to-home swaps) but RequestNavigateToSettingsAsync re-shows the retained instance, so their window-lifetime subscriptions are reused rather than added. Unsubscription is keyed off the leaving value: only transient screens clean up after themselves.
    //
    // ViewModels that expose Dispose have it called here - a disposable panel must not outlive its time on screen, so its background resources (a scan loop, an open channel, a held camera) are released by whatever pattern swaps to the next screen rather than by the panel remembering to clean up on sign-out. The facilitator wizard is the exemplar: it holds the capture scanner's camera origination slot. ViewModels without resources to release keep the pure navigation hook.
    private void DetachIfTransient(ObservableObject? vm)
    {
        switch (vm)
        {
            case OnlineWizardViewModel onlineWizard:
                onlineWizard.BackRequested -= OnWizardBackRequested;
                onlineWizard.StartEventRequested -= OnWizardStartEventRequested;
                onlineWizard.Dispose();
                break;
            case OfflineWizardViewModel offlineWizard:
                offlineWizard.BackRequested -= OnWizardBackRequested;
                offlineWizard.StartOfflineEventRequested -= OnOfflineWizardStartEventRequested;
                break;
            case PairingViewModel pairing:
                pairing.PairingSucceeded -= OnPairingSucceeded;
                break;
            case SetupGuideViewModel setupGuide:
                // The guide hosts the embedded pair step, whose ShowIdentity loop holds a capture session, an open token response channel and a scan loop. Navigating away must release them - a dead operator's panel left running is exactly the camera lock that strands the hardware under QR scanning. Its Dispose disposes the pair step; a guide revisited after return-to-home is recreated by the factory with a fresh pair step, so disposal never reaches an instance anyone still holds.
                setupGuide.BackRequested -= OnSetupGuideBackRequested;
                setupGuide.Completed -= OnSetupGuideCompleted;
                setupGuide.Dispose();
                break;
        }
    }

    partial void OnCurrentViewModelChanging(ObservableObject? oldValue, ObservableObject newValue)
    {
        // Runs before the new value is stored, so the screen being left is still reachable here
        // and its handlers come off before the replacement shows. Retained screens (home,
        // settings, dashboards) fall through the switch untouched and keep their subscriptions.
        DetachIfTransient(oldValue);
    }

    public bool IsQuitting { get; private set; }

    public bool RequestQuit()
    {
        // Repeat quit requests return true without asking again. This covers a second close during
        // the Send-now drain, which must not reopen the prompt or start a second drain.
        if (IsQuitting || _quitAfterSendNow)
        {
            return true;
        }

        var eventId = _eventSession.CurrentEventId;
        if (!string.IsNullOrEmpty(eventId))
        {
            var confirmed = _confirmDialog.Confirm(
                title: "Quit SysaVan?",
                message: "An event is running. Quitting ends it.",
                confirmLabel: "Quit",
                destructive: true);

            if (!confirmed)
            {
                _log.LogInformation(
                    "Quit declined -- an event is running and the operator kept the app open");
                return false;
            }

            // AI-call texts queue on the laptop and only send when it reads the event's stage -- quitting now strands them until the booth process happens to run again, which on a fresh dev launch is never for a stale event. Operator's choice decides:
            // - Wait: stay open and drain; the indicator's tooltip polls client-status
            // - Send now: drain for ~5s, then quit
            // - Cancel: the wait panel's Cancel button already resolved the instance as not-quitting.
            var answer = _waitingAi is null || _modeStore.Current == BoothMode.OfflineStation
                ? WaitingAiAnswer.Cancel
                : _waitingAi.Ask(eventId);
            if (answer == WaitingAiAnswer.Wait)
            {
                _log.LogInformation(
                    "Quit declined -- AI-call texts haven't sent yet and the operator kept the app open");
                return false;
            }

            if (answer == WaitingAiAnswer.SendNow)
            {
                // The flag is set before the drain starts so that any quit request arriving
                // meanwhile short-circuits above. Returning true lets the caller proceed as if
                // quitting; the real Shutdown is posted once the drain ends.
                _quitAfterSendNow = true;
                _ = QuitAfterSendNowAsync(eventId);
                return true;
            }
        }

        IsQuitting = true;
        _log.LogInformation("Quit requested; dispatching Application.Shutdown()");

        // Application.Shutdown() tears down the Dispatcher; posting it rather than calling inline lets the caller finish its current message-pump iteration (e.g. updating the window's StateChanged -> tray balloon decision) without racing the Dispatcher going away underneath it
        _ = InvokeOnDispatcherAsync(() => System.Windows.Application.Current?.Shutdown());
        return true;
    }

    private async Task QuitAfterSendNowAsync(string eventId)
    {
        try
        {
            await _waitingAi!.SendNowAsync(eventId, CancellationToken.None);
        }
        finally
        {
            // This is in finally so the app still shuts down when SendNowAsync throws. A failed
            // drain never leaves the window open with quitting half-done.
            IsQuitting = true;
            _log.LogInformation("Quit after Send now; dispatching Application.Shutdown()");
            _ = InvokeOnDispatcherAsync(() => System.Windows.Application.Current?.Shutdown());
        }
    }

    // Restores the window from hide-to-tray and steals activation
    // Show() alone leaves it behind the operator's current window when it comes from a tray click; the Topmost flip is what actually forces it to the foreground, then clearing it restores normal z-order
    public void ShowMainWindow()
    {
        _ = InvokeOnDispatcherAsync(() =>
        {
            var window = System.Windows.Application.Current?.MainWindow;
            if (window is null)
            {
                return;
            }
            if (!window.IsVisible)
            {
                window.Show();
            }
            if (window.WindowState == WindowState.Minimized)
            {
                SystemCommands.RestoreWindow(window);
            }
            window.Activate();
            // Setting Topmost and clearing it straight away brings the window to the front without
            // leaving it pinned above other windows.
            window.Topmost = true;
            window.Topmost = false;
            window.Focus();
        });
    }

    // Wizard reopen path: resuming the checkpoint that IS the running event routes straight to its dashboard instead of replaying the wizard. Online and offline have separate dashboard VMs, so the target VM is picked off BoothMode here. When the setup guide is up (the checkpoint interruption arrives before the guide - the booth opens on the panel), the event check is deferred to InitializeAsync and the flag carries it to whatever screen initialization completes on => if the pair step ends up running they run first, with the dashboard then fading in.
    public Task RequestNavigateToResumedEventAsync()
    {
        return InvokeOnDispatcherAsync(() =>
        {
            // The flag is what lets a setup guide that's mid-load reach the event check - the checkpoint interruption can arrive before the pair step's ShowIdentity call has returned, in which case InitializeAsync hasn't run yet and the event id isn't published => so the request is deferred to InitializeAsync's tail through this flag. It must be unconditional, not only applied on the False arm: if the guide ends up actually running the pair step, it runs first and the dashboard is the operator's reward when the pair completes.
            _showDashboardForResumedSession = true;

            // Home is only retained once the booth has reached it, so the dashboard can be shown
            // directly. Otherwise the flag waits for InitializeAsync or ShowHomeAsync to pick it
            // up.
            if (_home is not null)
            {
                ShowResumedEventDashboard();
                return;
            }
            // A guide hosting the pair step is left running, because the device still has to sign
            // in; the flag routes to the dashboard after pairing reaches home.
            if (CurrentViewModel is SetupGuideViewModel setupGuide && !setupGuide.IncludesPairStep)
            {
                _log.LogInformation(
                    "Resumed event session while the setup guide was up; abandoning the guide for this launch");
                _ = ShowHomeAsync(CancellationToken.None);
            }
        });
    }

    // Routes to whichever dashboard matches the running session's mode, off the singleton's RetainedContext - it outlives the wizard instance, so the return-to-event route doesn't need the wizard's context (which a reopened wizard's fresh instance wouldn't have). The retained dashboards are BoothMode-scoped singletons and the mode flips through pairing and setup-guide routing, so each subscribes independently of the other.
    private void ShowResumedEventDashboard()
    {
        // The flag is cleared before routing, so a later ShowHomeAsync does not route to the
        // dashboard a second time for the same resume.
        _showDashboardForResumedSession = false;

        if (_modeStore.Current == BoothMode.OfflineStation)
        {
            // The wired flag makes the subscription happen once per retained instance. Reusing the
            // instance on later resumes therefore adds no handlers.
            _offlineDashboard ??= _offlineDashboardFactory();
            if (!_offlineDashboardWired)
            {
                _offlineDashboard.BackToEventsRequested += OnOfflineDashboardBackToEventsRequested;
                _offlineDashboardWired = true;
            }
            CurrentViewModel = _offlineDashboard;
            return;
        }

        _dashboard ??= _dashboardFactory();
        if (!_dashboardWired)
        {
            _dashboard.BackToEventsRequested += OnDashboardBackToEventsRequested;
            _dashboard.ChangeAutoPrintRequested += OnDashboardChangeAutoPrintRequested;
            _dashboardWired = true;
        }

        // The event id stays published until the wizard's Stop card - a retained dashboard whose context is set for a different event (one ended on another launch when the wizard could reopen) must not be reused under the wrong heading and facilitator.
        if (_dashboard.Context?.SelectedEvent?.Id != _eventSession.CurrentEventId)
        {
            _dashboard.Context = null;
        }
        CurrentViewModel = _dashboard;
        _log.LogInformation("Routed to the dashboard for the running event session");
    }

    // Tray "Settings" command. Mid-event opens the Event tab rather than routing through the guide - the pair step's embedded ShowIdentity would happily re-claim the same device id and reload the same event, but the guide is the first-time flow and an event operator wants their controls.
    public Task RequestNavigateToSettingsAsync(CancellationToken cancellationToken = default)
    {
        ShowMainWindow();

        // Unpaired booth has no business showing Settings (a stray tray click just restores the window).
        if (_tokenStore.Current is null)
        {
            _log.LogDebug("Tray Settings command suppressed -- device is not paired");
            return Task.CompletedTask;
        }

        return ShowSettingsAsync(cancellationToken);
    }

    public Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        // Token loading and the setup probe run off the UI thread. Only the screen swaps are
        // marshalled back through the dispatcher.
        return Task.Run(async () =>
        {
            try
            {
                var token = await _tokenStore.LoadAsync(cancellationToken).ConfigureAwait(false);
                if (token is null)
                {
                    _log.LogInformation("No token found; routing to the first-time setup guide");
                    await ShowSetupGuideAsync(includePairStep: true).ConfigureAwait(false);
                    return;
                }

                // A completed flag proves setup finished before, but every launch re-runs the whole guide against the live API - so a paired device whose device row was deleted server-side (separate from revocation, so no signal reaches us) would otherwise sit on Home and only surface the failure deep inside the wizard with no path back to a working setup. The cheap pair-existence probe gates the resume.
                var setupCompleted = await HasCompletedSetupAsync(cancellationToken).ConfigureAwait(false);
                await InvokeOnDispatcherAsync(() =>
                {
                    // A pending resume request wins over an incomplete setup, so a running event
                    // reaches its dashboard even when the setup flag is missing.
                    if (_showDashboardForResumedSession || setupCompleted)
                    {
                        _log.LogInformation(
                            "Resumed paired session for device {DeviceId}", token.DeviceId);
                        _ = ShowHomeAsync(cancellationToken);
                    }
                    else
                    {
                        _log.LogInformation(
                            "Paired device {DeviceId} has not completed setup; routing to the setup guide",
                            token.DeviceId);
                        ShowSetupGuideCore(false);
                    }
                }).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Initialize failed; falling back to pairing screen");
                // Any failure, including cancellation of the token load or the probe, lands on the
                // plain pairing screen.
                await ShowPairingAsync().ConfigureAwait(false);
            }
        }, cancellationToken);
    }

    // Routes to the pairing screen but leaves the device token intact - used when sign-in isn't confirmed (the revocation notification can be lost, the token can roll over) and the operator may just need to sign in again. Swaps the subscribed instances rather than constructing new ones: the embedded pair step would appear to work either way, but it holds its own confirmed-device-id CTS, so a second instance would plumb the block clock's identity into the operator's first instance and let its snapshots reshuffle the screen while the banner is up. If the operator does sign back in, the pair step's ShowIdentity swaps the guide body to home. This is also the signed-in guard the guide's Back button relies on.
    public Task ShowSignInAgainAsync()
    {
        return InvokeOnDispatcherAsync(() =>
        {
            // Already on the sign-in loop - re-routing would null _activePairing and re-subscribe the guide's instances on every clock tick while blocked. An unconfirmed return *to* a guide that still hosts its pair step (returning to home while the clock still reads deactivated) re-swaps like any other sign-in needed; a guide without the step counts as having left the pair step behind.
            if (CurrentViewModel is SetupGuideViewModel { IsSignInAgain: true })
            {
                return;
            }
            ShowSetupGuideCore(includePairStep: true, signInAgain: true);
        });
    }

    private Task ShowSetupGuideAsync(bool includePairStep, bool signInAgain = false)
    {
        return InvokeOnDispatcherAsync(() => ShowSetupGuideCore(includePairStep, signInAgain));
    }

    private void ShowSetupGuideCore(bool includePairStep, bool signInAgain = false)
    {
        var guide = _setupGuideFactory();
        // Configure runs before the guide is shown and before its handlers are attached, so the
        // first render already reflects the pair-step and sign-in-again choices.
        guide.Configure(includePairStep, signInAgain);
        guide.BackRequested += OnSetupGuideBackRequested;
        guide.Completed += OnSetupGuideCompleted;
        CurrentViewModel = guide;
        // Only faults are logged. A cancelled guide initialization ends silently, and success
        // needs no continuation.
        _ = guide.InitializeAsync(CancellationToken.None).ContinueWith(
            t => _log.LogError(t.Exception, "SetupGuideViewModel.InitializeAsync threw"),
            CancellationToken.None,
            TaskContinuationOptions.OnlyOnFaulted,
            TaskScheduler.Default);
    }

    // Back from the wizard family lands on whatever screen was there behind it. Mid-event the operator backing out of Advanced modes shouldn't drop into the setup guide (which would re-pair / re-mint nonces) - routing through ShowHomeAsync keeps the wizard's interruption-resume path intact (the checkpoint is still there, the next click on its tile re-offers Resume) and the operator's running-event context (dashboard XAML, photo monitor, debounce state) is reused as-is.
    private void OnSetupGuideBackRequested(object? sender, EventArgs e)
    {
        _ = ShowHomeAsync(CancellationToken.None);
    }

    // Setup guide finished. Settings re-initialize on their next show so they pick up what the guide has just written; home is shown through the retained instance.
    private void OnSetupGuideCompleted(object? sender, EventArgs e)
    {
        // Cleared so the next Settings show reloads from the store instead of keeping values
        // loaded before the guide wrote new ones.
        _settingsInitialized = false;
        _ = ShowHomeAsync(CancellationToken.None);
    }

    private Task ShowPairingAsync()
    {
        return InvokeOnDispatcherAsync(() =>
        {
            // A fresh pair screen supersedes any still-wired one - unsubscribe its predecessor so the singleton event bus doesn't keep both alive across the swap.
            var prior = _activePairing;
            // Only one pair screen stays subscribed at a time. A handler left on the old instance
            // could fire OnPairingSucceeded twice.
            if (prior is not null)
            {
                prior.PairingSucceeded -= OnPairingSucceeded;
            }

            var pair = _pairingFactory();
            pair.PairingSucceeded += OnPairingSucceeded;
            _activePairing = pair;
            CurrentViewModel = pair;
        });
    }

    private Task ShowHomeAsync(CancellationToken cancellationToken)
    {
        return InvokeOnDispatcherAsync(() =>
        {
            // Release whichever pair screen we came off - transient, and its state-machine subscriptions to the singleton bus would otherwise survive the swap.
            var priorPairing = _activePairing;
            if (priorPairing is not null)
            {
                // Clearing _activePairing makes a later unpair or re-pair start from no tracked
                // pair screen.
                priorPairing.PairingSucceeded -= OnPairingSucceeded;
                _activePairing = null;
            }

            // Home and Settings are both retained for window lifetime => Settings opens aren't transient, and re-creating Home per visit would leak its two instance subscriptions (settings + token store) onto singletons stacking across every guide-to-home swap.
            _home ??= _homeFactory();
            if (!_homeWired)
            {
                _home.ContinueRequested += OnHomeContinueRequested;
                _home.SettingsRequested += OnHomeSettingsRequested;
                _homeWired = true;
            }
            CurrentViewModel = _home;

            // A live session shows its dashboard, which overlays the home content; a session that began on home (Quick start) or that survived an unpair only loses the overlay while Advanced drives an idle setter - RetainedContext keeps the VM subscribed after the dashboard XAML unmounts, so restoring the VMs here doesn't double-subscribe. Refreshes queued while the dashboard held the UI thread settle in the pass enqueued after it, since DispatcherPriority.Loaded queues in order.
            if (_showDashboardForResumedSession || IsEventRunning)
            {
                ShowResumedEventDashboard();
            }

            // The VM is a sealed singleton - its avatar loop touches a per-user backing store and its catalog reload both cost real latency we'd rather not pay again on the second visit, so bootstrap fires once.
            if (!_homeInitialized)
            {
                // The flag is set before the call starts, so a failed initialization is not
                // retried on later visits until an unpair resets it.
                _homeInitialized = true;
                _ = _home.InitializeAsync(cancellationToken).ContinueWith(
                    t => _log.LogError(t.Exception, "HomeViewModel.InitializeAsync threw"),
                    CancellationToken.None,
                    TaskContinuationOptions.OnlyOnFaulted,
                    TaskScheduler.Default);
            }
        });
    }

    /// <summary>
    /// async void is needed for the event signature. The try/catch keeps a failed swap from
    /// escaping onto the synchronization context.
    /// </summary>
    private async void OnPairingSucceeded(object? sender, DeviceTokenInfo info)
    {
        try
        {
            // Order matters: the flag must land before the swap so the existing singletons rebuild via the data-dependent current-VM signal rather than only their binding-driven queries, and so the guide's ShowIdentity (first writer on a fresh flag file) inherits migrate-all-legacy - the intended one-time migration of pre-upgrade per-mode settings.
            _bus.PublishDeviceMetadataChanged();

            // Clear any sign-in-again block.
            _bus.PublishSignInRecovered();
            // The delay goes through TimeProvider so tests can advance it instead of waiting the
            // success display time.
            await Task.Delay(PairingViewModel.SuccessDelay, _time).ConfigureAwait(false);
            await ShowHomeAsync(System.Threading.CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Failed to swap to home after successful pair");
        }
    }

    private async void OnHomeSettingsRequested(object? sender, EventArgs e)
    {
        try
        {
            await ShowSettingsAsync(CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Failed to swap to settings");
        }
    }

    private async Task ShowSettingsAsync(CancellationToken cancellationToken)
    {
        await InvokeOnDispatcherAsync(() =>
        {
            // Settings is created and wired once. The instance keeps the operator's unsaved edits
            // across opens until an unpair drops it.
            _settings ??= _settingsFactory();
            if (!_settingsWired)
            {
                _settings.SettingsClosed += OnSettingsClosed;
                _settings.UnpairRequested += OnSettingsUnpairRequested;
                _settings.SetupGuideRequested += OnSettingsSetupGuideRequested;
                _settingsWired = true;
            }

            // The Back button label depends on whether an event is running. Set on every show, not just first: a running event's dashboard can host Settings, and targeting-only save calls leave an already-initialized instance untouched, so a guide-only binding would claim "Guided setup" with a running event.
            _settings.BackLabel = IsEventRunning ? "Back to event" : "Back";
            CurrentViewModel = _settings;
        }).ConfigureAwait(false);

        // Settings bootstrap runs once per process lifetime - every re-show past the first reads what's already on screen, which the operator just dirtied. Outside the dispatcher wrap because the VM's LoadAsync spawns DismissAsyncModalWithCancelAsync on a partially-rendered visual tree.
        if (!_settingsInitialized && _settings is not null)
        {
            // Set before awaiting so an overlapping show cannot start a second initialization. A
            // failed initialization is only logged and is not retried.
            _settingsInitialized = true;
            try
            {
                await _settings.InitializeAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "SettingsViewModel.InitializeAsync threw");
            }
        }
    }

    private void OnSettingsClosed(object? sender, EventArgs e)
    {
        _ = InvokeOnDispatcherAsync(() =>
        {
            // A running event's dashboard hosts Settings, so closing must return to it rather than dropping to the working-state home.
            if (IsEventRunning)
            {
                ShowResumedEventDashboard();
                return;
            }
            // Without a retained home, for example after an unpair, closing leaves the current
            // screen unchanged.
            if (_home is not null)
            {
                CurrentViewModel = _home;
            }
        });
    }

    private bool IsEventRunning => !string.IsNullOrEmpty(_eventSession.CurrentEventId);

    private async void OnSettingsUnpairRequested(object? sender, EventArgs e)
    {
        // UnpairAndReturnToPairingAsync catches its own failures, so this async void handler has
        // nothing to leak.
        await UnpairAndReturnToPairingAsync(UnpairReason.UserInitiated).ConfigureAwait(false);
    }

    private void OnSettingsSetupGuideRequested(object? sender, EventArgs e)
    {
        // Mid-life return into the guide: pair step is excluded here because the operator already proved themselves once and the pair step's repeat ShowIdentity would redo work the guide's first-time flow trusts complete => they re-walk the station / share skips instead.
        _ = ShowSetupGuideAsync(includePairStep: false);
    }

    /// <summary>
    /// The guide was finished on this PC (its completion time is saved); an unreadable settings
    /// file counts as not finished, so the guide runs again rather than a half-set-up home.
    /// </summary>
    internal async Task<bool> HasCompletedSetupAsync(CancellationToken cancellationToken)
    {
        try
        {
            var settings = await _settingsStore.LoadAsync(cancellationToken).ConfigureAwait(false);
            return settings.Onboarding.CompletedAt is not null;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.LogWarning(ex, "Couldn't read the settings to see whether setup was completed");
            return false;
        }
    }

    internal async Task UnpairAndReturnToPairingAsync(UnpairReason reason)
    {
        try
        {
            // Already on a pairing screen (the pair screen itself, or a guide hosting its pair step outside a sign-in-again loop)? Re-routing would re-mint a nonce or restart the long-poll.
            if (CurrentViewModel is PairingViewModel
                || CurrentViewModel is SetupGuideViewModel { IncludesPairStep: true, IsSignInAgain: false })
            {
                _log.LogDebug("Unpair flow ({Reason}) skipped -- already on a pairing screen", reason);
                return;
            }

            // An event tied to the device being signed out of can't keep reporting against a dead token - close it out (uploader drain bounded inside the service) before clearing. ServerRevoked skips this: the service is already mid-stop from the revocation notification, and a token-less stop couldn't report the event's end anyway. The return-to-home unpair is the same party ending its own end-of-day event, so it bounds the identical drain.
            if (reason == UnpairReason.UserInitiated && !string.IsNullOrEmpty(_eventSession.CurrentEventId))
            {
                _log.LogInformation(
                    "Unpair: stopping the running event {EventId} first",
                    _eventSession.CurrentEventId);
                await _eventSession.StopAsync(null, CancellationToken.None).ConfigureAwait(false);
            }

            // The token is captured before ClearAsync because the cloud sign-out below still needs
            // it after the local copy is gone.
            var signedInAs = _tokenStore.Current;
            await _tokenStore.ClearAsync(CancellationToken.None).ConfigureAwait(false);

            // Each send owns its transient retry (slow long-poll wakeups, so its own cadence), and their first wakeups fire off the restored device id's alignment event, which must not follow ClearAsync.
            _bus.PublishSignInRecovered();
            _bus.PublishUnpaired();

            // Server-initiated revocation already removed the device on the cloud side and would 401 here; the interactive sign-out removes it server-side too, so the strip's log shows the laptop seat released rather than an ended session on a device that stays listed as signed in.
            if (reason == UnpairReason.UserInitiated)
            {
                // The cloud call runs after the local clear and never throws out. The booth ends
                // up signed out locally even when the server cannot be reached.
                await SignOutInCloudAsync(signedInAs).ConfigureAwait(false);
            }

            // The retained screens belong to the device that just signed out: drop their subscriptions so the next sign-in builds fresh ones.
            var home = _home;
            if (home is not null)
            {
                home.ContinueRequested -= OnHomeContinueRequested;
                home.SettingsRequested -= OnHomeSettingsRequested;
            }
            _home = null;
            _homeWired = false;
            _homeInitialized = false;

            var settings = _settings;
            if (settings is not null)
            {
                settings.SettingsClosed -= OnSettingsClosed;
                settings.UnpairRequested -= OnSettingsUnpairRequested;
                settings.SetupGuideRequested -= OnSettingsSetupGuideRequested;
            }
            _settings = null;
            _settingsWired = false;
            _settingsInitialized = false;

            var dashboard = _dashboard;
            if (dashboard is not null)
            {
                dashboard.BackToEventsRequested -= OnDashboardBackToEventsRequested;
                dashboard.ChangeAutoPrintRequested -= OnDashboardChangeAutoPrintRequested;
                // Dashboards are disposed here because DetachIfTransient never disposes retained
                // screens.
                dashboard.Dispose();
            }
            _dashboard = null;
            _dashboardWired = false;

            var offlineDashboard = _offlineDashboard;
            if (offlineDashboard is not null)
            {
                offlineDashboard.BackToEventsRequested -= OnOfflineDashboardBackToEventsRequested;
                offlineDashboard.Dispose();
            }
            _offlineDashboard = null;
            _offlineDashboardWired = false;

            // The guide is shown only after the retained screens are dropped, so nothing it
            // triggers can route back into the old home or dashboards.
            await ShowSetupGuideAsync(includePairStep: true).ConfigureAwait(false);
            if (reason == UnpairReason.ServerRevoked)
            {
                // Runs after the swap resolves CurrentViewModel against the freshly-shown guide, so ShowRevocationBanner lands on the new pair instance and not the one we just disposed.
                await InvokeOnDispatcherAsync(() =>
                {
                    if (CurrentViewModel is SetupGuideViewModel { Pairing: { } pairing })
                    {
                        pairing.ShowRevocationBanner();
                    }
                }).ConfigureAwait(false);
            }
            // Published last, so listeners refreshing device details see the cleared token and the
            // new guide.
            _bus.PublishDeviceMetadataChanged();
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Unpair flow ({Reason}) failed", reason);
        }
    }

    // Server-side deletion of the pair the device is leaving, so the superuser's active-sessions strip drops it at once. Bounded independently of the (already signaled) sign-out cancel - same eyes-closed shape as the end-of-day close - and failure just means the device signed itself out while remote sign-outs stayed open.
    private async Task SignOutInCloudAsync(DeviceTokenInfo? current)
    {
        // There is nothing to revoke without a stored token, and an empty token is skipped the
        // same way.
        if (current is null || string.IsNullOrEmpty(current.Token))
        {
            return;
        }

        try
        {
            // One five-second budget covers both the install-id lookup and the sign-out call, not
            // five seconds each.
            using var budget = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            var installId = await _installIds.GetOrCreateAsync(budget.Token).ConfigureAwait(false);
            var ok = await _pairingApi.SignOutAsync(current.Token, installId, budget.Token).ConfigureAwait(false);
            _log.LogInformation(
                "Unpair: cloud sign-out {Outcome} for device {DeviceId}",
                ok ? "succeeded" : "did not complete", current.DeviceId);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Unpair: cloud sign-out threw; continuing with the local unpair");
        }
    }

    private async void OnDeviceRevokedFromServer(object? sender, EventArgs e)
    {
        await UnpairAndReturnToPairingAsync(UnpairReason.ServerRevoked).ConfigureAwait(false);
    }

    private void OnDeviceMetadataChangedFromServer(object? sender, EventArgs e)
    {
        _log.LogInformation("Device record changed -- refreshing token-derived views");
        _ = InvokeOnDispatcherAsync(() => _settings?.NotifyDeviceNameChanged());
    }

    // Mode changes don't drive a CurrentViewModel swap on their own: the boundary where we commit to a mode is the wizard's start step, and that wizard will navigate to the right Online/Offline dispatcher VM once one exists
    private void OnBoothModeChanged(object? sender, BoothMode newMode)
    {
        _log.LogInformation("BoothMode flipped to {Mode}", newMode);
    }

    private void OnHomeContinueRequested(object? sender, ContinueContext context)
    {
        // Offline wizards get no context, and their start event goes to the offline dashboard
        // instead of the online one.
        if (context.Mode == HomeMode.Offline)
        {
            _ = InvokeOnDispatcherAsync(async () =>
            {
                var wizard = _offlineWizardFactory();
                wizard.BackRequested += OnWizardBackRequested;
                wizard.StartOfflineEventRequested += OnOfflineWizardStartEventRequested;
                CurrentViewModel = wizard;
                try
                {
                    await wizard.InitializeAsync(CancellationToken.None).ConfigureAwait(true);
                }
                catch (Exception ex)
                {
                    _log.LogError(ex, "OfflineWizardViewModel.InitializeAsync threw");
                }
            });
            return;
        }

        _ = InvokeOnDispatcherAsync(async () =>
        {
            var wizard = _onlineWizardFactory();
            // The context is set before InitializeAsync runs, so initialization sees the home
            // selection that opened this wizard.
            wizard.Context = context;

            wizard.BackRequested += OnWizardBackRequested;
            wizard.StartEventRequested += OnWizardStartEventRequested;

            CurrentViewModel = wizard;

            try
            {
                await wizard.InitializeAsync(CancellationToken.None).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "OnlineWizardViewModel.InitializeAsync threw");
            }
        });
    }

    private void OnOfflineWizardStartEventRequested(object? sender, ContinueContext context)
    {
        _ = InvokeOnDispatcherAsync(() =>
        {
            _offlineDashboard ??= _offlineDashboardFactory();
            if (!_offlineDashboardWired)
            {
                _offlineDashboard.BackToEventsRequested += OnOfflineDashboardBackToEventsRequested;
                _offlineDashboardWired = true;
            }
            CurrentViewModel = _offlineDashboard;
        });
    }

    private void OnOfflineDashboardBackToEventsRequested(object? sender, EventArgs e)
    {
        _ = InvokeOnDispatcherAsync(() =>
        {
            if (_home is not null)
            {
                CurrentViewModel = _home;
            }
        });
    }

    private void OnWizardBackRequested(object? sender, EventArgs e)
    {
        _ = InvokeOnDispatcherAsync(() =>
        {
            if (_home is not null)
            {
                CurrentViewModel = _home;
            }
        });
    }

    private void OnWizardStartEventRequested(object? sender, ContinueContext context)
    {
        _ = InvokeOnDispatcherAsync(() =>
        {
            _dashboard ??= _dashboardFactory();
            if (!_dashboardWired)
            {
                _dashboard.BackToEventsRequested += OnDashboardBackToEventsRequested;
                _dashboard.ChangeAutoPrintRequested += OnDashboardChangeAutoPrintRequested;
                _dashboardWired = true;
            }
            // Each wizard start overwrites the retained dashboard's context, so the dashboard
            // always shows the event just started.
            _dashboard.Context = context;
            CurrentViewModel = _dashboard;
        });
    }

    private void OnDashboardBackToEventsRequested(object? sender, EventArgs e)
    {
        _ = InvokeOnDispatcherAsync(() =>
        {
            if (_home is not null)
            {
                // Home is reset before it is shown, so returning from an event does not show the
                // state left when the wizard was opened.
                _home.ResetForReturnFromEvent();
                CurrentViewModel = _home;
            }
        });
    }

    // Auto-print turning provisional (checkout settings are host-local) sends the operator to Settings' Printing tab. Targeting-only save: check-in and share run concurrently against live higher-capability devices.
    private async void OnDashboardChangeAutoPrintRequested(object? sender, EventArgs e)
    {
        try
        {
            await ShowSettingsAsync(CancellationToken.None).ConfigureAwait(false);
            // Runs after ShowSettingsAsync has completed, so the tab switch applies to the
            // instance now on screen, once its first initialization has run.
            await InvokeOnDispatcherAsync(() => _settings?.SwitchTabCommand.Execute(SettingsTab.Printing))
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Failed to open Settings › Printing from the dashboard");
        }
    }

    private Task InvokeOnDispatcherAsync(Action action)
    {
        return _uiInvoke(action);
    }

    private static Func<Action, Task> BuildDispatcherInvoker(System.Windows.Threading.Dispatcher dispatcher)
    {
        return action =>
        {
            // Checking access first keeps UI-thread callers from queuing behind themselves. Nested
            // calls such as ShowHomeAsync inside InitializeAsync's dispatcher block therefore run
            // in order rather than after the outer block.
            if (dispatcher.CheckAccess())
            {
                action();
                return Task.CompletedTask;
            }
            // When called on the UI thread the action runs inline and the returned task is already
            // complete, so callers observe the swap synchronously. From any other thread the
            // action is queued. Either way the task finishes when the action returns, not when any
            // work it starts finishes.
            return dispatcher.InvokeAsync(action).Task;
        };
    }

}
