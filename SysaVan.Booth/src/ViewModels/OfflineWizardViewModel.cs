using System.Collections.ObjectModel;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using Microsoft.Extensions.Logging;

using SysaVan.Booth.Models;
using SysaVan.Booth.Services;
using SysaVan.Booth.Services.EventSession;
using SysaVan.Booth.Services.Network;
using SysaVan.Booth.Services.Network.Models;
using SysaVan.Booth.Services.OfflineStation;
using SysaVan.Booth.Services.Storage;

namespace SysaVan.Booth.ViewModels;

/// <summary>
/// ViewModel for the 3-step Offline Event wizard. Step 1 picks the watch
/// folder, Step 2 configures the booth's Wi-Fi network, and Step 3 reviews
/// and starts the event. Back navigation is available for correction.
/// <see cref="InitializeAsync"/> prefills both the folder (Step 1) and the
/// Wi-Fi credentials (Step 2) from OfflineSettings when the booth has
/// previous defaults — but never auto-advances. The user confirms each
/// pre-filled value before proceeding.
///
/// Step numbers (CurrentStep / StepNumber):
///   SelectFolder   → 1 of 3
///   ConfigureWifi  → 2 of 3
///   Ready          → 3 of 3
/// </summary>
public sealed partial class OfflineWizardViewModel : ObservableObject
{
    public const int TotalSteps = 3;

    private readonly IEventSessionService _sessionService;
    private readonly IFolderPicker _folderPicker;
    private readonly ISettingsStore _settingsStore;
    private readonly IWifiInfoProvider _wifi;
    private readonly IOfflineWifiPasswordStore _offlineWifiPasswordStore;
    private readonly IBoothModeStore _modeStore;
    private readonly TimeProvider _time;
    private readonly ILogger<OfflineWizardViewModel> _log;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSelectFolderStep))]
    [NotifyPropertyChangedFor(nameof(IsConfigureWifiStep))]
    [NotifyPropertyChangedFor(nameof(IsReadyStep))]
    [NotifyPropertyChangedFor(nameof(StepNumber))]
    [NotifyPropertyChangedFor(nameof(PrimaryButtonLabel))]
    private OfflineWizardStep _currentStep;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasWatchFolder))]
    [NotifyCanExecuteChangedFor(nameof(ContinueOrStartCommand))]
    private string _watchFolder = string.Empty;

    [ObservableProperty]
    private bool _isUsingFolderSettingsDefault;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectedNetwork))]
    [NotifyCanExecuteChangedFor(nameof(ContinueOrStartCommand))]
    private string _selectedSsid = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsPasswordRequired))]
    [NotifyCanExecuteChangedFor(nameof(ContinueOrStartCommand))]
    private WifiSecurity _selectedSecurity = WifiSecurity.Wpa2;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ContinueOrStartCommand))]
    private string _wifiPassword = string.Empty;

    [ObservableProperty]
    private bool _isUsingNetworkSettingsDefault;

    /// <summary>
    /// This is a hand-written property rather than a generated one, so it is only raised through
    /// SetProperty in this setter.
    /// </summary>
    private bool _isPickerOpen;

    /// <summary>
    /// Whether the network picker overlay is visible. Set <see langword="true"/>
    /// by <see cref="OpenNetworkPickerAsync"/> and cleared by
    /// <see cref="SelectNetwork"/> or <see cref="Back"/>.
    /// </summary>
    public bool IsPickerOpen
    {
        get => _isPickerOpen;
        set => SetProperty(ref _isPickerOpen, value);
    }

    /// <summary>
    /// Networks visible in the picker, populated by
    /// <see cref="IWifiInfoProvider.ListAvailableNetworksAsync"/> when the
    /// overlay opens.
    /// </summary>
    public ObservableCollection<WifiNetworkInfo> AvailableNetworks { get; }

    /// <summary>
    /// <see langword="true"/> when the network list is empty, e.g. when the
    /// last scan came back with no networks.
    /// </summary>
    public bool HasNoNetworks => AvailableNetworks.Count == 0;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ContinueOrStartCommand))]
    private string _eventName = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasErrorMessage))]
    private string? _errorMessage;

    /// <summary>
    /// Set <see langword="true"/> for the duration of the
    /// <see cref="ContinueOrStartAsync"/> Start path. The primary button
    /// disables itself so a second click can't fire a duplicate
    /// <see cref="IEventSessionService.StartOfflineAsync(string, string, WifiCredentials, CancellationToken)"/>
    /// while the start is in progress. The Back button is intentionally
    /// left enabled.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ContinueOrStartCommand))]
    [NotifyCanExecuteChangedFor(nameof(ChangeFolderCommand))]
    [NotifyCanExecuteChangedFor(nameof(OpenNetworkPickerCommand))]
    private bool _isStarting;

    public event EventHandler? BackRequested;

    /// <summary>
    /// Raised when the operator clicks "Start event" and the offline start
    /// succeeded.
    /// </summary>
    public event EventHandler<ContinueContext>? StartOfflineEventRequested;

    public OfflineWizardViewModel(
        IEventSessionService sessionService,
        IFolderPicker folderPicker,
        ISettingsStore settingsStore,
        IWifiInfoProvider wifi,
        IOfflineWifiPasswordStore offlineWifiPasswordStore,
        IBoothModeStore modeStore,
        TimeProvider time,
        ILogger<OfflineWizardViewModel> log)
    {
        _sessionService = sessionService;
        _folderPicker = folderPicker;
        _settingsStore = settingsStore;
        _wifi = wifi;
        _offlineWifiPasswordStore = offlineWifiPasswordStore;
        _modeStore = modeStore;
        _time = time;
        _log = log;
        AvailableNetworks = new ObservableCollection<WifiNetworkInfo>();
    }

    #region Step visibility helpers

    public bool IsSelectFolderStep => CurrentStep == OfflineWizardStep.SelectFolder;
    public bool IsConfigureWifiStep => CurrentStep == OfflineWizardStep.ConfigureWifi;
    public bool IsReadyStep => CurrentStep == OfflineWizardStep.Ready;

    /// <summary>
    /// Human "Step N of M" number: 1 on <c>SelectFolder</c>, 2 on
    /// <c>ConfigureWifi</c>, 3 on <c>Ready</c>.
    /// </summary>
    public int StepNumber => CurrentStep switch
    {
        OfflineWizardStep.SelectFolder => 1,
        OfflineWizardStep.ConfigureWifi => 2,
        OfflineWizardStep.Ready => 3,
        _ => 1,
    };

    public string PrimaryButtonLabel => CurrentStep == OfflineWizardStep.Ready ? "Start event" : "Continue";

    public bool HasWatchFolder => !string.IsNullOrWhiteSpace(WatchFolder);

    public bool HasSelectedNetwork => !string.IsNullOrWhiteSpace(SelectedSsid);

    /// <summary>
    /// <see langword="true"/> when the password field should be visible and
    /// validated. Open networks (<see cref="WifiSecurity.Open"/>) hide the
    /// field entirely and validation always passes; every other security type
    /// needs the operator to type a password.
    /// </summary>
    public bool IsPasswordRequired => SelectedSecurity != WifiSecurity.Open;

    /// <summary>
    /// Lets the view hide the error banner when <see cref="ErrorMessage"/>
    /// is null or empty.
    /// </summary>
    public bool HasErrorMessage => !string.IsNullOrEmpty(ErrorMessage);

    #endregion

    /// <summary>
    /// Loads the booth's saved offline watch folder, last-used Wi-Fi SSID /
    /// security, and previously-saved password (when the operator chose to
    /// save it) and pre-fills the wizard with them.
    /// No auto-advance — the user still chooses to continue.
    ///
    /// IsUsingFolderSettingsDefault and IsUsingNetworkSettingsDefault mark
    /// which fields were pre-filled from the saved defaults.
    ///
    /// Pre-filling only happens when the booth genuinely has defaults; otherwise
    /// the corresponding field is left empty and Step 1 / Step 2 show the
    /// standard inputs.
    /// </summary>
    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        // Settings is the source of truth for the wizard's prefill.
        // The password comes from a separate password store.
        try
        {
            BoothSettings settings = await _settingsStore.LoadAsync(cancellationToken).ConfigureAwait(true);

            // --- Watch folder ---
            // Strictly the value saved in settings — if it's not there,
            // leave the field empty and let the operator pick a path
            // themselves. We never auto-create a default path on their
            // behalf.
            string folder = settings.Offline.DefaultWatchFolder ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(folder))
            {
                WatchFolder = folder;
                IsUsingFolderSettingsDefault = true;
            }
            else
            {
                WatchFolder = string.Empty;
                IsUsingFolderSettingsDefault = false;
            }

            // --- Wi-Fi SSID + security ---
            string ssid = settings.Offline.DefaultWifi.Ssid ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(ssid))
            {
                SelectedSsid = ssid;
                // The saved security is used only together with a saved SSID, never on its own.
                SelectedSecurity = settings.Offline.DefaultWifi.Security;
                IsUsingNetworkSettingsDefault = true;
            }
            else
            {
                SelectedSsid = string.Empty;
                // With no saved SSID, security falls back to Wpa2, so the password field counts as
                // required until a network is picked.
                SelectedSecurity = WifiSecurity.Wpa2;
                IsUsingNetworkSettingsDefault = false;
            }

            // --- Wi-Fi password (sidecar) ---
            // We only surface the sidecar password when SavePassword is on;
            // otherwise the operator owns the field and we never auto-fill.
            if (settings.Offline.DefaultWifi.SavePassword && !string.IsNullOrWhiteSpace(ssid))
            {
                try
                {
                    string? fromDisk = await _offlineWifiPasswordStore.LoadAsync(cancellationToken).ConfigureAwait(true);
                    // An empty or null stored value leaves the field unchanged rather than
                    // overwriting it with nothing.
                    if (!string.IsNullOrEmpty(fromDisk))
                    {
                        WifiPassword = fromDisk;
                    }
                }
                catch (Exception ex)
                {
                    // A failed password load does not undo the folder and SSID prefill already
                    // applied above.
                    _log.LogWarning(ex, "OfflineWizard.InitializeAsync: password sidecar load threw; leaving password empty");
                }
            }
        }
        catch (Exception ex)
        {
            // Settings store unavailable: log and never crash the wizard over this.
            _log.LogWarning(ex, "OfflineWizard.InitializeAsync: settings.LoadAsync threw; leaving fields empty");
            // This resets the folder and network fields and their default badges. Execution then
            // continues, so the event name below is still seeded even when settings fail to load.
            WatchFolder = string.Empty;
            IsUsingFolderSettingsDefault = false;
            SelectedSsid = string.Empty;
            SelectedSecurity = WifiSecurity.Wpa2;
            IsUsingNetworkSettingsDefault = false;
        }

        // Seed a default event name.
        EventName = BuildDefaultEventName();
    }

    /// <summary>
    /// The date comes from the injected TimeProvider's local time, formatted yyyy-MM-dd.
    /// OnCurrentStepChanged relies on the "Local Event - " prefix produced here.
    /// </summary>
    private string BuildDefaultEventName() =>
        $"Local Event - {_time.GetLocalNow().DateTime:yyyy-MM-dd}";

    // -------------------- ChangeFolder (step 1) --------------------

    [RelayCommand(CanExecute = nameof(CanChangeFolder))]
    private void ChangeFolder()
    {
        ErrorMessage = null;

        // Passing null when the field is blank lets the picker choose its own starting location.
        string? initialFolder = HasWatchFolder ? WatchFolder : null;
        string? picked = _folderPicker.PickFolder(initialFolder, "Select watch folder for this offline event");
        // A null or whitespace result is treated as a cancel and leaves the current folder and its
        // badge as they were.
        if (string.IsNullOrWhiteSpace(picked))
        {
            return; // user cancelled — stay on step 1
        }

        WatchFolder = picked;
        // The badge marks a value as coming from saved settings, so any folder picked here clears
        // it.
        IsUsingFolderSettingsDefault = false; // picking a new folder clears the cached badge
    }

    private bool CanChangeFolder() => !IsStarting;

    // -------------------- OpenNetworkPicker (step 2) --------------------

    [RelayCommand(CanExecute = nameof(CanOpenPicker))]
    private async Task OpenNetworkPickerAsync()
    {
        ErrorMessage = null;

        // Clearing before the scan means a failed scan leaves an empty list rather than stale
        // networks from an earlier scan.
        AvailableNetworks.Clear();
        try
        {
            IReadOnlyList<WifiNetworkInfo> networks = await _wifi
                .ListAvailableNetworksAsync(CancellationToken.None)
                .ConfigureAwait(true);
            foreach (WifiNetworkInfo network in networks)
            {
                AvailableNetworks.Add(network);
            }
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "OpenNetworkPicker: ListAvailableNetworksAsync threw");
            ErrorMessage = "Couldn't list wireless networks. Try again.";
            return;
        }
        finally
        {
            // HasNoNetworks is computed from the collection and isn't raised automatically. This
            // raises it after both a successful scan and a failed one, because the Clear above has
            // already changed the count.
            OnPropertyChanged(nameof(HasNoNetworks));
        }

        // This is reached only on success. A failed scan shows the error and leaves the overlay
        // closed.
        IsPickerOpen = true;
    }

    private bool CanOpenPicker() => !IsStarting;

    [RelayCommand]
    private void SelectNetwork(WifiNetworkInfo? network)
    {
        if (network is null)
        {
            return;
        }

        SelectedSsid = network.Ssid;
        SelectedSecurity = network.Security;
        // The badge is cleared because the network now comes from the picker, not from the saved
        // defaults.
        IsUsingNetworkSettingsDefault = false;
        // A new selection always requires the password to be entered again, so a saved or typed
        // password for one SSID is never sent to another.
        WifiPassword = string.Empty; // never carry a password across selections
        IsPickerOpen = false;
    }

    // -------------------- ContinueOrStart (primary) --------------------

    [RelayCommand(CanExecute = nameof(CanContinueOrStart))]
    private async Task ContinueOrStartAsync()
    {
        ErrorMessage = null;

        switch (CurrentStep)
        {
            case OfflineWizardStep.SelectFolder:
                if (!HasWatchFolder)
                {
                    return;
                }

                // A non-empty path is not enough. The folder must exist when Continue is pressed,
                // but it is checked again at start time, which is why FolderMissing is still
                // handled.
                if (!Directory.Exists(WatchFolder))
                {
                    ErrorMessage = "That folder does not exist:" + Environment.NewLine + WatchFolder;
                    return;
                }

                CurrentStep = OfflineWizardStep.ConfigureWifi;
                return;

            // No check happens here. CanContinueOrStart already blocks this step until an SSID is
            // set and, unless the network is Open, a password is entered.
            case OfflineWizardStep.ConfigureWifi:
                // Single password gate: validation lives on the
                // ConfigureWifi screen. Step 3 (Ready) is just a
                // summary + start, no second password.
                CurrentStep = OfflineWizardStep.Ready;
                return;

            case OfflineWizardStep.Ready:
                // The password is passed only when the selected security needs one. For an Open
                // network the credentials always carry an empty string, even if the field still
                // holds text typed earlier.
                WifiCredentials credentials = new(SelectedSsid, SelectedSecurity, IsPasswordRequired ? WifiPassword : string.Empty);
                // This disables the primary button, ChangeFolder and OpenNetworkPicker until the
                // finally block clears it. Back stays enabled, so navigation can change
                // CurrentStep while the await below is still pending.
                IsStarting = true;
                EventSessionStartResult? result = null;
                try
                {
                    // The booth commits to offline-station mode here, before the start, because the
                    // mode store refuses a change while a session is active.
                    await _modeStore.SetAsync(BoothMode.OfflineStation, CancellationToken.None);
                    result = await _sessionService.StartOfflineAsync(
                        EventName, WatchFolder, credentials, CancellationToken.None);

                    switch (result)
                    {
                        case EventSessionStartResult.Ok ok:
                            _log.LogInformation(
                                "OfflineWizard: started offline event {EventId} ({EventName}) on {Folder}",
                                ok.EventId, EventName, WatchFolder);
                            // Never cache Wi-Fi credentials on the instance.
                            StartOfflineEventRequested?.Invoke(
                                this,
                                new ContinueContext(HomeMode.Offline, null));
                            return;

                        // Folder failures send the operator back to step 1 so a different folder
                        // can be picked. The error message set above stays visible there, because
                        // only Continue, Back and the pickers clear it.
                        case EventSessionStartResult.FolderMissing missing:
                            ErrorMessage = "That folder no longer exists:" + Environment.NewLine + missing.Folder;
                            CurrentStep = OfflineWizardStep.SelectFolder;
                            return;

                        case EventSessionStartResult.FolderUnreadable unreadable:
                            ErrorMessage = "SysaVan can't read this folder. Check it exists and you have permission:"
                                + Environment.NewLine + unreadable.Folder;
                            CurrentStep = OfflineWizardStep.SelectFolder;
                            return;

                        // An already-running event is not a folder or network problem, so the
                        // wizard stays on Ready and the operator can retry after stopping that
                        // event.
                        case EventSessionStartResult.AlreadyActive already:
                            ErrorMessage = "Another event is already running on this booth ("
                                + already.ActiveEventId + "). Stop it from the dashboard before starting an offline event.";
                            return;

                        // This catches any result type not matched above, so a new result kind
                        // still reports a generic failure instead of silently doing nothing.
                        default:
                            ErrorMessage = "Couldn't start the offline event. Check the logs and try again.";
                            return;
                    }
                }
                catch (Exception ex)
                {
                    _log.LogError(ex, "OfflineWizard: StartOfflineAsync threw");
                    ErrorMessage = "Couldn't start the offline event. Check the logs and try again.";
                    return;
                }
                finally
                {
                    // Cleared on every exit path (success, each failure result, or an exception)
                    // so the commands never stay disabled after a start attempt.
                    IsStarting = false;

                    // A start that didn't succeed leaves the booth online again, as Back to events
                    // does.
                    if (result is not EventSessionStartResult.Ok)
                    {
                        await _modeStore.SetAsync(BoothMode.Online, CancellationToken.None);
                    }
                }
        }
    }

    private bool CanContinueOrStart()
    {
        if (IsStarting)
        {
            return false;
        }

        // On the Ready step the check is repeated in full, including a non-blank event name,
        // because Back can return here after fields have changed.
        return CurrentStep switch
        {
            OfflineWizardStep.SelectFolder =>
                // Require a non-empty watch folder. The pre-filled default
                // counts, so the happy path stays one click here.
                HasWatchFolder,

            OfflineWizardStep.ConfigureWifi =>
                // Single password gate: an SSID must be selected, and the
                // password must be filled unless the chosen security is Open.
                HasSelectedNetwork && (!IsPasswordRequired || !string.IsNullOrEmpty(WifiPassword)),

            OfflineWizardStep.Ready =>
                // Full form gate for the final Start path, including the
                // Wi-Fi password.
                HasWatchFolder
                && HasSelectedNetwork
                && !string.IsNullOrWhiteSpace(EventName)
                && (!IsPasswordRequired || !string.IsNullOrEmpty(WifiPassword)),

            _ => false,
        };
    }

    // -------------------- Back --------------------

    [RelayCommand]
    private void Back()
    {
        ErrorMessage = null;

        if (CurrentStep == OfflineWizardStep.Ready)
        {
            CurrentStep = OfflineWizardStep.ConfigureWifi;
            return;
        }

        if (CurrentStep == OfflineWizardStep.ConfigureWifi)
        {
            // While the picker overlay is open, Back only closes it and leaves the step unchanged.
            if (IsPickerOpen)
            {
                IsPickerOpen = false;
                return;
            }

            CurrentStep = OfflineWizardStep.SelectFolder;
            return;
        }

        // Only Back on step 1 leaves the wizard. Steps 2 and 3 each move back one step.
        BackRequested?.Invoke(this, EventArgs.Empty);
    }

    partial void OnCurrentStepChanged(OfflineWizardStep value)
    {
        // Auto-fill the event name when the user reaches the Ready step
        // and the name is still empty or starts with the default prefix
        // (the user has not typed their own yet). Once they type something
        // that doesn't start with the prefix, we stop overwriting it.
        if (value != OfflineWizardStep.Ready)
        {
            // Only entering Ready refreshes the name. Going back to earlier steps leaves it
            // untouched.
            return;
        }

        // The name is overwritten only while it is blank or still starts with the generated
        // prefix. A name like "Local Event - " plus the current local date in yyyy-MM-dd form gets
        // refreshed; any name typed without that prefix is kept.
        if (string.IsNullOrWhiteSpace(EventName) ||
            EventName.StartsWith("Local Event - ", StringComparison.Ordinal))
        {
            EventName = BuildDefaultEventName();
        }
    }
}
