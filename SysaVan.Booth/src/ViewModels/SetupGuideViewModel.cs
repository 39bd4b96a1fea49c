using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using SysaVan.Booth.Models;
using SysaVan.Booth.Services;
using SysaVan.Booth.Services.Discovery;
using SysaVan.Booth.Services.LocalServer;
using SysaVan.Booth.Services.Network;

namespace SysaVan.Booth.ViewModels;

// The first-run shop-PC setup guide. For a fresh install it runs Welcome → Pair (reusing
// PairingViewModel wholesale) → PIN → Ready; for an already-paired upgrade it skips Pair.
public sealed partial class SetupGuideViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// This is the only message ErrorMessage is set to, which makes it a stable value for bindings
    /// to compare against.
    /// </summary>
    public const string SaveErrorCopy = "Couldn't save the PIN. Try again.";

    private readonly Func<PairingViewModel> _pairingFactory;
    private readonly ISettingsStore _settings;
    private readonly IStationSessionStore _sessions;
    private readonly IInstallIdProvider _installIds;
    private readonly INetworkProfileProvider _network;
    private readonly IExternalUrlOpener _urls;
    private readonly BoothNotificationBus _bus;
    private readonly IConfiguration _config;
    private readonly TimeProvider _time;
    private readonly ILogger<SetupGuideViewModel> _log;
    private readonly Func<Action, Task> _uiInvoke;
    private EventHandler _networkChangedHandler;
    private readonly SysaVan.Booth.Services.Capture.ICaptureEnabledState _captureEnabled;
    private EventHandler _captureChangedHandler;

    // Set once the Pair step completed, so navigation past it doesn't lead back into pairing.
    private bool _pairCompleted;
    private bool _disposed;

    /// <summary>
    /// Dispatcher.CurrentDispatcher binds to the constructing thread, so this overload must be
    /// constructed on the UI thread or property updates will be marshalled to the wrong dispatcher.
    /// </summary>
    public SetupGuideViewModel(
        Func<PairingViewModel> pairingFactory,
        ISettingsStore settings,
        IStationSessionStore sessions,
        IInstallIdProvider installIds,
        INetworkProfileProvider network,
        IExternalUrlOpener urls,
        BoothNotificationBus bus,
        IConfiguration configuration,
        TimeProvider time,
        ILogger<SetupGuideViewModel> log,
        SysaVan.Booth.Services.Capture.ICaptureEnabledState captureEnabled = null)
        : this(pairingFactory, settings, sessions, installIds, network, urls, bus, configuration, time, log,
            BuildDispatcherInvoker(Dispatcher.CurrentDispatcher), captureEnabled)
    {
    }

    /// <summary>
    /// This overload lets the caller supply the UI marshalling function. A pass-through that runs
    /// the action inline avoids any dispatcher.
    /// </summary>
    internal SetupGuideViewModel(
        Func<PairingViewModel> pairingFactory,
        ISettingsStore settings,
        IStationSessionStore sessions,
        IInstallIdProvider installIds,
        INetworkProfileProvider network,
        IExternalUrlOpener urls,
        BoothNotificationBus bus,
        IConfiguration configuration,
        TimeProvider time,
        ILogger<SetupGuideViewModel> log,
        Func<Action, Task> uiInvoke,
        SysaVan.Booth.Services.Capture.ICaptureEnabledState captureEnabled = null)
    {
        _pairingFactory = pairingFactory;
        _settings = settings;
        _sessions = sessions;
        _installIds = installIds;
        _network = network;
        _urls = urls;
        _bus = bus;
        _config = configuration;
        _time = time;
        _log = log;
        _uiInvoke = uiInvoke;

        _networkChangedHandler = OnNetworkChanged;
        _network.Changed += _networkChangedHandler;
        // The initial value is read after subscribing, so a profile change between the two steps
        // is still picked up by the handler.
        IsNetworkPublic = _network.IsPublicProfileActive;
        InstanceNameDisplay = Environment.MachineName;

        _captureEnabled = captureEnabled;
        if (captureEnabled != null)
        {
            _captureChangedHandler = OnCaptureEnabledChanged;
            captureEnabled.Changed += _captureChangedHandler;
        }
    }

    // --- navigation / step ------------------------------------------------

    // True for an install that has never completed onboarding (when Configure is called).
    public bool IncludesPairStep { get; private set; }

    // True when the guide was opened only to sign this PC in again; it starts on the Pair step.
    public bool IsSignInAgain { get; private set; }

    public string HeaderTitle => IsSignInAgain ? "Sign in again" : "First-time setup";

    public PairingViewModel Pairing { get; private set; }

    public void Configure(bool includePairStep, bool signInAgain = false)
    {
        IncludesPairStep = includePairStep;
        // Only meaningful when the Pair step is included.
        IsSignInAgain = signInAgain && includePairStep;
        if (IsSignInAgain)
            CurrentStep = SetupGuideStep.Pair;

        // Pairing is created and subscribed only once, so calling Configure again does not attach
        // a second PairingSucceeded handler.
        if (includePairStep && Pairing == null)
        {
            Pairing = _pairingFactory();
            Pairing.PairingSucceeded += OnPairingSucceeded;
        }

        // The derived properties depend on plain properties that raise no change notifications of
        // their own, so each one is announced here.
        OnPropertyChanged(nameof(IncludesPairStep));
        OnPropertyChanged(nameof(Pairing));
        OnPropertyChanged(nameof(TotalSteps));
        OnPropertyChanged(nameof(StepNumber));
        OnPropertyChanged(nameof(WelcomeBody));
        OnPropertyChanged(nameof(CanGoBack));
        OnPropertyChanged(nameof(IsSignInAgain));
        OnPropertyChanged(nameof(HeaderTitle));
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsWelcomeStep))]
    [NotifyPropertyChangedFor(nameof(IsPairStep))]
    [NotifyPropertyChangedFor(nameof(IsPinStep))]
    [NotifyPropertyChangedFor(nameof(IsReadyStep))]
    [NotifyPropertyChangedFor(nameof(StepNumber))]
    [NotifyPropertyChangedFor(nameof(PrimaryButtonLabel))]
    [NotifyPropertyChangedFor(nameof(ShowPrimaryButton))]
    [NotifyPropertyChangedFor(nameof(CanGoBack))]
    [NotifyCanExecuteChangedFor(nameof(ContinueCommand))]
    private SetupGuideStep _currentStep = SetupGuideStep.Welcome;

    // --- step content ------------------------------------------------------

    public bool IsWelcomeStep => CurrentStep == SetupGuideStep.Welcome;

    public bool IsPairStep => CurrentStep == SetupGuideStep.Pair;

    public bool IsPinStep => CurrentStep == SetupGuideStep.Pin;

    public bool IsReadyStep => CurrentStep == SetupGuideStep.Ready;

    // 1-based position of the current step; PIN and Ready sit one later when Pair is included.
    public int StepNumber
    {
        get
        {
            // Without the Pair step, Pin shows as step 2 of 3. With it, Pin shows as step 3 of 4.
            return CurrentStep switch
            {
                SetupGuideStep.Welcome => 1,
                SetupGuideStep.Pair => 2,
                SetupGuideStep.Pin => IncludesPairStep ? 3 : 2,
                SetupGuideStep.Ready => IncludesPairStep ? 4 : 3,
                _ => 1,
            };
        }
    }

    public int TotalSteps => IncludesPairStep ? 4 : 3;

    public string PrimaryButtonLabel => CurrentStep switch
    {
        SetupGuideStep.Welcome => "Get started",
        SetupGuideStep.Pin => "Continue",
        SetupGuideStep.Ready => "Go to events",
        _ => string.Empty
    };

    // The Pair step gets no footer action: the embedded pairing control carries its own.
    public bool ShowPrimaryButton => CurrentStep != SetupGuideStep.Pair;

    /// <summary>
    /// On Welcome, Back is offered only for sign-in-again or when the guide doesn't include the
    /// Pair step. Back() raises BackRequested in exactly those cases.
    /// </summary>
    public bool CanGoBack
        => IsSignInAgain
           || CurrentStep != SetupGuideStep.Welcome
           || !IncludesPairStep;

    public string WelcomeBody => IncludesPairStep
        ? "SysaVan watches your event folder, uploads each photo to your event, and feeds your sharing stations so guests can send photos to themselves. Let's connect this PC to your account and set the PIN your sharing stations use."
        : "This PC is already connected to your SysaVan account. Let's set the PIN your sharing stations use to connect.";

    // Shown unless capture is known to be disabled.
    public bool ShowStaffPinLine => _captureEnabled == null || _captureEnabled.IsEnabled;

    // --- PIN step ----------------------------------------------------------

    // The typed 4-digit sharing PIN. Seeded from settings in InitializeAsync with the default
    // "3757", because the 4-digit entry needs a valid starting value; the user can change or
    // generate it.
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsPinFourDigits))]
    [NotifyPropertyChangedFor(nameof(IsPinDefault))]
    [NotifyPropertyChangedFor(nameof(ShowPinError))]
    [NotifyCanExecuteChangedFor(nameof(ContinueCommand))]
    private string _pin = "3757";

    // Seeded in InitializeAsync; mirrors MdnsAdvertiserHostedService's own derivation.
    [ObservableProperty]
    private string _instanceNameDisplay = string.Empty;

    /// <summary>
    /// IsValid is the same rule CanContinue applies on the PIN step, so Continue and this indicator
    /// always agree.
    /// </summary>
    public bool IsPinFourDigits => LocalSharingPin.IsValid(Pin);

    /// <summary>
    /// An empty field counts as incomplete rather than invalid, so no error is shown for it.
    /// </summary>
    public bool ShowPinError => !string.IsNullOrEmpty(Pin) && !IsPinFourDigits;

    // Informational "You're using the default PIN." line -- shown only while the default is
    // still in the field.
    public bool IsPinDefault => string.Equals(Pin, "3757", StringComparison.Ordinal);

    // --- network / status -------------------------------------------------

    [ObservableProperty]
    private bool _isNetworkPublic;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasErrorMessage))]
    private string _errorMessage;

    // Doubles as the double-submit reentry guard: ContinueCommand can't re-run a
    // read-modify-write save while the previous one is still in flight.
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ContinueCommand))]
    private bool _isSaving;

    public bool HasErrorMessage => !string.IsNullOrEmpty(ErrorMessage);

    public event EventHandler BackRequested;

    public event EventHandler Completed;

    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var settings = await _settings.LoadAsync(cancellationToken).ConfigureAwait(true);
            var loadedPin = settings.Online.LocalSharingPin ?? "3757";
            // A first run (no completion timestamp and still the default PIN) seeds a blank
            // PIN field rather than the default, so the user picks their own.
            var firstRun = settings.Onboarding.CompletedAt == null
                && string.Equals(loadedPin, "3757", StringComparison.Ordinal);
            // An empty PIN keeps Continue disabled (IsValid is expected to reject it) while
            // ShowPinError stays false, so the blank field shows no error.
            Pin = firstRun ? string.Empty : loadedPin;
        }
        catch (Exception ex)
        {
            // On a load failure, Pin keeps its field initializer value, which is the default.
            _log.LogWarning(ex, "Setup guide: settings load failed; showing the default PIN");
        }

        // Honor a configured instance name override; otherwise mirror
        // MdnsAdvertiserHostedService's own derivation.
        var instanceOverride = _config["Mdns:InstanceNameOverride"];
        if (!string.IsNullOrWhiteSpace(instanceOverride))
        {
            InstanceNameDisplay = instanceOverride;
        }
        else
        {
            try
            {
                var installId = await _installIds.GetOrCreateAsync(cancellationToken).ConfigureAwait(true);
                InstanceNameDisplay = MdnsAdvertiserHostedService.BuildInstanceName(Environment.MachineName, installId);
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "Setup guide: install id unavailable; showing the plain machine name");
                InstanceNameDisplay = Environment.MachineName;
            }
        }
    }

    [RelayCommand(CanExecute = nameof(CanContinue))]
    private async Task ContinueAsync()
    {
        ErrorMessage = null;
        switch (CurrentStep)
        {
            case SetupGuideStep.Welcome:
                // An upgrade install, or a returning user who has already paired, goes straight
                // from Welcome to the PIN step.
                CurrentStep = IncludesPairStep && !_pairCompleted
                    ? SetupGuideStep.Pair
                    : SetupGuideStep.Pin;
                break;
            case SetupGuideStep.Pin:
                await SavePinAsync().ConfigureAwait(true);
                break;
            case SetupGuideStep.Ready:
                // Ready is the only step whose Continue finishes the guide. Welcome only
                // navigates.
                Completed?.Invoke(this, EventArgs.Empty);
                break;
        }
    }

    private bool CanContinue()
    {
        // While a save is in flight no step can continue, which blocks a second SavePinAsync from
        // starting.
        if (IsSaving) return false;
        return CurrentStep switch
        {
            // The Pair step advances on its own once pairing succeeds; Pin enforces its own
            // 4-digit rule.
            SetupGuideStep.Pair => false,
            SetupGuideStep.Pin => IsPinFourDigits,
            _ => true,
        };
    }

    // The setup's single terminal write, fired from the PIN step's Continue: saves the PIN and
    // the onboarding completion time together.
    private async Task SavePinAsync()
    {
        IsSaving = true;
        try
        {
            // Settings are reloaded rather than reused from InitializeAsync, so fields changed
            // elsewhere in the meantime survive this write. CancellationToken.None keeps the load
            // and save from being abandoned halfway.
            var current = await _settings.LoadAsync(CancellationToken.None).ConfigureAwait(true);
            // A null stored PIN never equals a typed four-digit PIN, so a first save with nothing
            // stored counts as a change and revokes sessions.
            var pinChanged = !string.Equals(current.Online.LocalSharingPin, Pin, StringComparison.Ordinal);
            var updated = current with
            {
                Online = current.Online with { LocalSharingPin = Pin },
                Onboarding = current.Onboarding with { CompletedAt = _time.GetUtcNow() },
            };
            // Revocation happens only after this save returns. If the save throws, existing
            // sessions stay valid and the guide stays on the PIN step with the error copy.
            await _settings.SaveAsync(updated, CancellationToken.None).ConfigureAwait(true);

            // Sessions paired under the old PIN are revoked before advancing to Ready.
            if (pinChanged)
            {
                // A revoke failure is logged but does not block completion, because the PIN and
                // completion time are already persisted.
                try { _sessions.RevokeAll(); }
                catch (Exception ex)
                {
                    _log.LogWarning(ex, "Setup guide: PIN saved but revoking paired sessions failed");
                }
            }

            _log.LogInformation("Setup guide completed (pinChanged={PinChanged})", pinChanged);
            // This is reached only after a successful save, so Ready always means the PIN is
            // stored.
            CurrentStep = SetupGuideStep.Ready;
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Setup guide: saving the PIN failed");
            ErrorMessage = SaveErrorCopy;
        }
        finally
        {
            // This runs on both success and failure, so Continue becomes executable again after a
            // failed save and the user can retry.
            IsSaving = false;
        }
    }

    [RelayCommand]
    private void Back()
    {
        ErrorMessage = null;
        if (IsSignInAgain)
        {
            // In sign-in-again mode Back always leaves the guide, whatever step is current.
            BackRequested?.Invoke(this, EventArgs.Empty);
            return;
        }
        switch (CurrentStep)
        {
            case SetupGuideStep.Ready:
                CurrentStep = SetupGuideStep.Pin;
                break;
            case SetupGuideStep.Pin:
                // After a completed Pair there is no pairing step to return to.
                CurrentStep = IncludesPairStep && !_pairCompleted
                    ? SetupGuideStep.Pair
                    : SetupGuideStep.Welcome;
                break;
            case SetupGuideStep.Pair:
                CurrentStep = SetupGuideStep.Welcome;
                break;
            default:
                // On Welcome, leaving is only offered when the guide doesn't own pairing.
                if (IncludesPairStep)
                    break;
                BackRequested?.Invoke(this, EventArgs.Empty);
                break;
        }
    }

    [RelayCommand]
    private void GeneratePin()
    {
        // Assigning Pin re-evaluates the validity and default flags and refreshes Continue's
        // CanExecute.
        Pin = LocalSharingPin.Generate();
    }

    [RelayCommand]
    private void OpenNetworkSettings()
    {
        // A failure to launch settings is only logged, because it never affects setup progress.
        try { _urls.Open(_network.NetworkSettingsUri); }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Setup guide: could not open Windows network settings");
        }
    }

    // A successful pair announces the sign-in, then advances past the pair panel (or finishes
    // the guide when it was opened only to sign in again).
    private async void OnPairingSucceeded(object sender, DeviceTokenInfo info)
    {
        try
        {
            _bus.PublishDeviceMetadataChanged();
            _bus.PublishSignInRecovered();

            // Gives the user a beat to register the change before the next screen appears.
            await Task.Delay(PairingViewModel.SuccessDelay, _time).ConfigureAwait(false);

            // The delay resumes with ConfigureAwait(false) and may continue off the UI thread. The
            // step change and the Completed event are therefore marshalled back through the UI
            // invoker.
            await _uiInvoke(() =>
            {
                // This is set before the sign-in-again exit so that Welcome and Back never route
                // into pairing again after a successful pair.
                _pairCompleted = true;
                if (IsSignInAgain)
                {
                    Completed?.Invoke(this, EventArgs.Empty);
                    return;
                }
                CurrentStep = SetupGuideStep.Pin;
            }).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Setup guide: failed to advance after a successful pair");
        }
    }

    // The capture state and network profile may change off the UI thread, so the property
    // updates are marshalled through the UI invoker.
    private void OnCaptureEnabledChanged(object sender, EventArgs args) => _uiInvoke(() =>
    {
        OnPropertyChanged(nameof(ShowStaffPinLine));
    });

    private void OnNetworkChanged(object sender, EventArgs args) => _uiInvoke(() =>
    {
        IsNetworkPublic = _network.IsPublicProfileActive;
    });

    private static Func<Action, Task> BuildDispatcherInvoker(Dispatcher dispatcher)
        => action =>
        {
            // On the UI thread the action runs synchronously and a completed task is returned.
            // From any other thread it is queued and the returned task finishes once the
            // dispatcher has run it.
            if (dispatcher.CheckAccess())
            {
                action();
                return Task.CompletedTask;
            }
            return dispatcher.InvokeAsync(action).Task;
        };

    public void Dispose()
    {
        // Dispose is idempotent, and handlers are detached so that the long-lived providers and
        // the pairing view model stop holding this instance.
        if (_disposed) return;
        _disposed = true;
        if (Pairing != null)
        {
            Pairing.PairingSucceeded -= OnPairingSucceeded;
        }
        if (_networkChangedHandler != null)
        {
            _network.Changed -= _networkChangedHandler;
            _networkChangedHandler = null;
        }
        // The capture handler exists only when a capture state was injected, so both references
        // are checked.
        if (_captureEnabled != null && _captureChangedHandler != null)
        {
            _captureEnabled.Changed -= _captureChangedHandler;
            _captureChangedHandler = null;
        }
    }
}
