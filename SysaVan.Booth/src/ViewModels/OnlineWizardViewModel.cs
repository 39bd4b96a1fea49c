/*
 * Drives the wizard that starts an online event: choose a watch folder, optionally set up
 * printers, then start the event through the session service. InitializeAsync reads settings and
 * the event's sync manifest to decide whether a printers step exists and whether this is a
 * capture-library event. A capture-library event skips the folder step and resolves its folder
 * itself. While the printers step is showing, a timer from the injected TimeProvider polls spooler
 * state: a tick rebuilds the printer cards when the installed set changes, and otherwise only
 * refreshes detection. Context must be set before InitializeAsync, because every event-dependent
 * decision reads its selected event.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using SysaVan.Booth.Models;
using SysaVan.Booth.Services;
using SysaVan.Booth.Services.Capture;
using SysaVan.Booth.Services.EventSession;
using SysaVan.Booth.Services.Print;
using SysaVan.Booth.Services.Sync;
using SysaVan.Booth.Services.Storage;

namespace SysaVan.Booth.ViewModels;

/// <summary>
/// View model for the Online wizard: pick the watch folder, set up which
/// printers print, then Start.
/// </summary>
public sealed partial class OnlineWizardViewModel : ObservableObject, IDisposable
{
    private readonly IEventSessionService _sessionService;
    private readonly IFolderPicker _folderPicker;
    private readonly ISettingsStore _settingsStore;
    private readonly ISyncManifestStore _manifestStore;
    private readonly IPrinterConfigRepository _printerConfigs;
    private readonly IInstalledPrintersProvider _installedPrinters;
    private readonly IEventSessionRepository _sessionRepo;
    private readonly ISpoolerGateway _spooler;
    private readonly IPrinterDriverSettings _driverSettings;
    private readonly IExternalUrlOpener _urlOpener;
    private readonly System.TimeProvider _time;
    private readonly ILogger<OnlineWizardViewModel> _log;
    private readonly ICaptureEventPrinting? _capturePrinting;

    /// <summary>
    /// How often the printers step checks which printers are online.
    /// </summary>
    public static readonly TimeSpan ReachabilityPollInterval = TimeSpan.FromSeconds(2.5);

    /// <summary>
    /// Created each time the wizard enters the Printing step and disposed when it enters any other
    /// step or on Dispose; null while not polling.
    /// </summary>
    private ITimer? _reachabilityTimer;

    /// <summary>
    /// Installed printer names from the last full card refresh, compared case-insensitively. A poll
    /// tick that sees a different set rebuilds all cards instead of only re-polling reachability.
    /// </summary>
    private HashSet<string> _lastInstalled = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Installed printers that have no config at all, enabled or not, excluding virtual ones;
    /// rebuilt by RefreshPrinterCards and polled by RefreshNewPrinterRows to fill NewPrinters.
    /// </summary>
    private List<string> _newPrinterCandidates = new();

    [ObservableProperty]
    private ContinueContext? _context;

    /// <summary>
    /// Assigning a step also starts or stops reachability polling and may load folder copies,
    /// through OnCurrentStepChanged.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSelectFolderStep))]
    [NotifyPropertyChangedFor(nameof(IsPrintingStep))]
    [NotifyPropertyChangedFor(nameof(IsReadyStep))]
    [NotifyPropertyChangedFor(nameof(StepNumber))]
    [NotifyPropertyChangedFor(nameof(PrimaryButtonLabel))]
    private OnlineWizardStep _currentStep;

    /// <summary>
    /// Empty means no folder chosen; HasWatchFolder also treats whitespace-only text as no folder.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasWatchFolder))]
    [NotifyCanExecuteChangedFor(nameof(ContinueOrStartCommand))]
    private string _watchFolder = string.Empty;

    /// <summary>
    /// True only while the folder came from the settings default; an operator pick or a
    /// capture-library resolve clears it.
    /// </summary>
    [ObservableProperty]
    private bool _isUsingSettingsDefault;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasErrorMessage))]
    private string? _errorMessage;

    /// <summary>
    /// Held true for the whole Start attempt so Continue/Start and Change folder are disabled and
    /// Start cannot be pressed twice.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ContinueOrStartCommand))]
    [NotifyCanExecuteChangedFor(nameof(ChangeFolderCommand))]
    private bool _isStarting;

    /// <summary>
    /// When true the folder step is not shown, FolderSteps is 0 and Back and folder errors never
    /// return to SelectFolder.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StepNumber))]
    [NotifyPropertyChangedFor(nameof(TotalSteps))]
    [NotifyPropertyChangedFor(nameof(FolderKicker))]
    [NotifyPropertyChangedFor(nameof(StartStepLine))]
    private bool _isCaptureLibrary;

    /// <summary>
    /// Follows the manifest's PrintEnabled branding flag; false when no event is selected, the
    /// manifest is null or reading it throws.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TotalSteps))]
    [NotifyPropertyChangedFor(nameof(StepNumber))]
    private bool _hasPrintingStep;

    /// <summary>
    /// Non-null only for capture events with printing, when a capture-printing service was injected
    /// and its preview returned something.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowsEventPrinting))]
    private CaptureEventPrintingViewModel? _eventPrinting;

    [ObservableProperty]
    private bool _hasAnyPrinters;

    [ObservableProperty]
    private bool _hasNewPrinters;

    [ObservableProperty]
    private bool _hasNoPrintersInstalled;

    [ObservableProperty]
    private bool _hasOfflineNewPrinters;

    public event EventHandler? BackRequested;

    public event EventHandler<ContinueContext>? StartEventRequested;

    /// <summary>
    /// Capture printing and folder copies are optional; without them the event-printing panel and
    /// folder copies are simply never shown.
    /// </summary>
    public OnlineWizardViewModel(
        IEventSessionService sessionService,
        IFolderPicker folderPicker,
        ISettingsStore settingsStore,
        ISyncManifestStore manifestStore,
        IPrinterConfigRepository printerConfigs,
        IInstalledPrintersProvider installedPrinters,
        IPrintJobSubmitter printSubmitter,
        IConfirmationDialogService confirm,
        IEventSessionRepository sessionRepo,
        ISpoolerGateway spooler,
        IPrinterDriverSettings printerDriverSettings,
        IAutoPrintWaker autoPrintWaker,
        IExternalUrlOpener urlOpener,
        System.TimeProvider time,
        ILogger<OnlineWizardViewModel> log,
        ICaptureEventPrinting? capturePrinting = null,
        FolderCopiesViewModel? folderCopies = null)
    {
        _sessionService = sessionService;
        _folderPicker = folderPicker;
        _settingsStore = settingsStore;
        _manifestStore = manifestStore;
        _printerConfigs = printerConfigs;
        _installedPrinters = installedPrinters;
        _sessionRepo = sessionRepo;
        _spooler = spooler;
        _driverSettings = printerDriverSettings;
        _urlOpener = urlOpener;
        _time = time;
        _log = log;
        _capturePrinting = capturePrinting;
        FolderCopies = folderCopies;
        PrinterCards = new ObservableCollection<WizardPrinterCardViewModel>();
        NewPrinters = new ObservableCollection<NewPrinterViewModel>();
        // The inline editor gets the same printer dependencies this view model received, plus a
        // null final argument.
        PrinterConfigEditor = new PrinterConfigEditorViewModel(
            printerConfigs, installedPrinters, printSubmitter, confirm,
            spooler, printerDriverSettings, autoPrintWaker, urlOpener, time, log, null);
    }

    public bool IsSelectFolderStep => CurrentStep == OnlineWizardStep.SelectFolder;
    public bool IsPrintingStep => CurrentStep == OnlineWizardStep.Printing;
    public bool IsReadyStep => CurrentStep == OnlineWizardStep.Ready;
    public bool HasWatchFolder => !string.IsNullOrWhiteSpace(WatchFolder);
    public bool HasErrorMessage => !string.IsNullOrEmpty(ErrorMessage);

    // Counted over the steps this event actually shows: capture-library events
    // have no folder step, and events without printing have no printers step.
    public int StepNumber => CurrentStep switch
    {
        OnlineWizardStep.SelectFolder => 1,
        OnlineWizardStep.Printing => FolderSteps + 1,
        OnlineWizardStep.Ready => FolderSteps + (HasPrintingStep ? 2 : 1),
        _ => 1,
    };

    /// <summary>
    /// For example, a watch-folder event with printing has 1 + 2 = 3 steps (Ready is step 3), and a
    /// capture event without printing has 0 + 1 = 1, so Ready is step 1.
    /// </summary>
    public int TotalSteps => FolderSteps + (HasPrintingStep ? 2 : 1);

    /// <summary>
    /// The folder step counts only for non-capture events; StepNumber and TotalSteps both build on
    /// it.
    /// </summary>
    private int FolderSteps => IsCaptureLibrary ? 0 : 1;

    public string FolderKicker => IsCaptureLibrary ? "PHOTOS" : "WATCH FOLDER";

    /// <summary>
    /// Folder copies for the event, loaded once the wizard reaches the Ready step.
    /// </summary>
    public FolderCopiesViewModel? FolderCopies { get; }

    /// <summary>
    /// Shown on the Ready step only.
    /// </summary>
    public bool ShowsFolderCopies => FolderCopies is not null && IsReadyStep;

    public string StartStepLine => IsCaptureLibrary
        ? "Press Start event below. Photos upload as guests take them."
        : "Press Start event below. The watch folder starts uploading right away.";

    /// <summary>
    /// The same command serves both labels; ContinueOrStartAsync branches on CurrentStep.
    /// </summary>
    public string PrimaryButtonLabel => CurrentStep == OnlineWizardStep.Ready ? "Start event" : "Continue";

    /// <summary>The selected event's name for the Ready step's summary line.</summary>
    public string EventNameDisplay => Context?.SelectedEvent?.Name ?? "(no event selected)";

    public bool ShowsEventPrinting => EventPrinting is not null;

    public ObservableCollection<WizardPrinterCardViewModel> PrinterCards { get; }

    /// <summary>
    /// Printers installed in Windows but not set up in the app yet, so they can
    /// be set up from here instead of routing the operator back to Settings.
    /// </summary>
    public ObservableCollection<NewPrinterViewModel> NewPrinters { get; }

    /// <summary>
    /// The printer-setup state behind the Printers step — the same editor the
    /// Settings page uses, shown inline rather than as a modal dialog.
    /// </summary>
    public PrinterConfigEditorViewModel PrinterConfigEditor { get; }

    public bool HasSelectedPrinter => SelectedPrinter is not null;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectedPrinter))]
    private WizardPrinterCardViewModel? _selectedPrinter;

    /// <summary>
    /// The <b>All printers</b> card when there are two or more printer cards;
    /// null otherwise.
    /// </summary>
    private WizardPrinterCardViewModel? _allPrintersCard;

    /// <summary>
    /// The name of the printer last selected, so a refresh can find its card again.
    /// </summary>
    private string? _selectedPrinterName;

    /// <summary>
    /// True once the operator has explicitly chosen a printer on this screen;
    /// after that the reachability poll no longer moves the selection to the
    /// preferred card.
    /// </summary>
    private bool _operatorPicked;

    /// <summary>
    /// Set while the view model makes its <i>own</i> pick, so that only an
    /// operator click marks the selection as chosen.
    /// </summary>
    private bool _autoSelecting;

    /// <summary>
    /// Shown under the card list when the selected printer cannot be detected.
    /// </summary>
    [ObservableProperty]
    private bool _selectedPrinterOffline;

    /// <summary>
    /// Starts as the not-connected text and is rewritten by RecomputeOfflineWarning on every
    /// selection change and reachability refresh.
    /// </summary>
    [ObservableProperty]
    private string _selectedPrinterWarning = NotConnectedWarning;

    /// <summary>
    /// The offline warning, plus the reason the driver gave when it gave one.
    /// </summary>
    private void RecomputeOfflineWarning()
    {
        // The offline flag needs a selected card that is not detected; with no selection the flag
        // is false and the text falls back to the not-connected warning.
        var card = SelectedPrinter;
        SelectedPrinterOffline = card is not null && !card.IsDetected;

        // A card that needs attention is not detected, so its warning shows the driver's reason
        // instead of the cable hint.
        var reason = card?.AttentionReason;
        SelectedPrinterWarning = reason is null
            ? NotConnectedWarning
            : $"This printer needs attention: {reason}. Prints will wait until it's fixed.";
    }

    /// <summary>
    /// OnSelectedPrinterChanged runs synchronously inside the setter and reads _autoSelecting, so
    /// the flag must stay set across the assignment; finally clears it even if a handler throws.
    /// </summary>
    private void AutoSelect(WizardPrinterCardViewModel? card)
    {
        _autoSelecting = true;
        try { SelectedPrinter = card; } finally { _autoSelecting = false; }
    }

    public const string NotConnectedWarning =
        "This printer isn't connected — turn it on or check the USB cable. " +
        "Prints will wait until it is.";

    /// <summary>
    /// The <b>All printers</b> card when it is detected, otherwise the first
    /// detected printer card.
    /// </summary>
    private WizardPrinterCardViewModel? PreferredConnectedPick()
    {
        // The aggregate card wins when detected, so an event with several connected printers
        // defaults to printing on all of them.
        if (_allPrintersCard is not null && _allPrintersCard.IsDetected)
        {
            return _allPrintersCard;
        }

        // The aggregate card is skipped here because it is not a real queue; it was already
        // checked above.
        return PrinterCards.FirstOrDefault(c => !c.IsAllPrinters && c.IsDetected);
    }

    /// <summary>
    /// Keeps the <b>All printers</b> entry at the top of the list while it is
    /// detected and takes it out otherwise, picking again if it was selected.
    /// </summary>
    private void SyncAllPrintersEntry()
    {
        if (_allPrintersCard is null)
        {
            return;
        }

        bool detected = _allPrintersCard.IsDetected;
        // The aggregate card is only ever inserted at index 0, so checking that slot tells whether
        // it is in the list.
        bool shown = PrinterCards.Count > 0 && ReferenceEquals(PrinterCards[0], _allPrintersCard);

        if (detected && !shown)
        {
            PrinterCards.Insert(0, _allPrintersCard);
            return;
        }

        if (!detected && shown)
        {
            bool wasSelected = ReferenceEquals(SelectedPrinter, _allPrintersCard);
            PrinterCards.RemoveAt(0);

            // When the removed card was the selection, or nothing was selected, the operator's
            // choice is reset and the first detected printer is picked, else the first card; that
            // can be null if the list is now empty.
            if (wasSelected || SelectedPrinter is null)
            {
                _operatorPicked = false;
                AutoSelect(PreferredConnectedPick() ?? PrinterCards.FirstOrDefault());
            }
        }
    }

    /// <summary>
    /// Runs in order: settings (default folder, library root), manifest (printing step), event
    /// printing preview, then the capture-specific folder and starting step. Any exception from the
    /// settings or manifest read, cancellation included, is logged and falls back to an empty
    /// folder or no printing step.
    /// </summary>
    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        string? libraryRoot = null;
        try
        {
            var settings = await _settingsStore.LoadAsync(cancellationToken);
            libraryRoot = settings.Online.CaptureLibraryFolder;
            var defaultFolder = settings.Online.DefaultWatchFolder ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(defaultFolder))
            {
                WatchFolder = defaultFolder;
                IsUsingSettingsDefault = true;
            }
            else
            {
                WatchFolder = string.Empty;
                IsUsingSettingsDefault = false;
            }
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "OnlineWizard.InitializeAsync: settings.LoadAsync threw; leaving watch folder empty");
            WatchFolder = string.Empty;
            IsUsingSettingsDefault = false;
        }

        SyncManifest? manifest = null;
        // Context has to be assigned before this call; with no selected event there is no printing
        // step and the event is not treated as capture.
        var eventId = Context?.SelectedEvent?.Id;
        try
        {
            if (eventId is not null)
            {
                manifest = await _manifestStore.ReadAsync(eventId, cancellationToken);
                HasPrintingStep = manifest?.Branding.PrintEnabled ?? false;
            }
            else
            {
                HasPrintingStep = false;
            }
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "OnlineWizard.InitializeAsync: manifest read threw; hiding the Printing step");
            HasPrintingStep = false;
        }

        // The event type comes from the manifest through EffectiveEventType, which also receives a
        // null manifest when none was read.
        bool isCapture = eventId is not null && EffectiveEventType.Of(manifest) == EventType.Capture;
        EventPrinting = HasPrintingStep && isCapture
            ? await ReadEventPrintingAsync(eventId!, manifest, cancellationToken)
            : null;

        if (isCapture && Context?.SelectedEvent is { } selected)
        {
            // The folder is resolved from the event's last session folder, the library root, the
            // event date and name, with Directory.Exists passed in as the existence check; it
            // overrides any settings default loaded above.
            WatchFolder = CaptureLibraryFolder.Resolve(
                LastWatchFolder(selected.Id),
                CaptureLibraryFolder.RootOf(libraryRoot),
                selected.EventDate,
                selected.Name,
                Directory.Exists);
            IsUsingSettingsDefault = false;
            IsCaptureLibrary = true;
            // Capture events start directly on Printing or Ready; they never show SelectFolder.
            // Cards are built before the step change so the poll it starts has cards to check.
            if (HasPrintingStep)
            {
                RefreshPrinterCards();
                CurrentStep = OnlineWizardStep.Printing;
            }
            else
            {
                CurrentStep = OnlineWizardStep.Ready;
            }
        }
    }

    /// <summary>
    /// Returns null on any repository failure, which lets CaptureLibraryFolder.Resolve choose a new
    /// folder in the library.
    /// </summary>
    private string? LastWatchFolder(string eventId)
    {
        try
        {
            return _sessionRepo.GetWatchFolder(eventId);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "OnlineWizard.InitializeAsync: couldn't read event {EventId}'s last folder; it gets a new one in the library", eventId);
            return null;
        }
    }

    private async Task<CaptureEventPrintingViewModel?> ReadEventPrintingAsync(
        string eventId, SyncManifest? manifest, CancellationToken cancellationToken)
    {
        if (_capturePrinting is null)
        {
            return null;
        }

        try
        {
            var printing = await _capturePrinting.PreviewAsync(eventId, cancellationToken).ConfigureAwait(false);
            // A null preview means no event-printing panel, the same as when the service is
            // absent.
            return printing is null ? null : CaptureEventPrintingViewModel.For(manifest, printing, true);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.LogWarning(ex, "OnlineWizard.InitializeAsync: couldn't read event {EventId}'s auto print; Start applies it", eventId);
            return null;
        }
    }

    /// <summary>
    /// Rebuilds the cards from scratch: one card per enabled printer name, the aggregate card when
    /// there are two or more, the new-printer candidates, then reachability and a selection. Any
    /// failure is logged and leaves the state as far as it got.
    /// </summary>
    private void RefreshPrinterCards()
    {
        try
        {
            var installed = _installedPrinters.List();
            _lastInstalled = new HashSet<string>(installed, StringComparer.OrdinalIgnoreCase);
            var allConfigs = _printerConfigs.ListAll();
            var enabledConfigs = _printerConfigs.ListEnabled();
            PrinterCards.Clear();

            var configuredNames = allConfigs
                .Select(c => c.WindowsPrinterName)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Grouping ignores case, so enabled configs named "Booth A" and "booth a" become one
            // card holding both configs.
            foreach (var group in enabledConfigs.GroupBy(c => c.WindowsPrinterName, StringComparer.OrdinalIgnoreCase))
            {
                var name = group.Key;
                bool isInstalled = _lastInstalled.Contains(name);
                // The mismatch check runs only for installed printers whose strip config has
                // non-empty driver settings; otherwise driverMismatch is false.
                var stripsSettings = group.FirstOrDefault(c => c.IsStripConfig)?.DriverSettings;
                bool driverMismatch = isInstalled
                    && stripsSettings is { Length: > 0 }
                    && !_driverSettings.IsCompatible(name, stripsSettings);
                // The legacy-pair check sees every configured name, including disabled configs,
                // not just the enabled ones forming cards.
                bool isLegacyPair = PrinterConfigEditorViewModel.IsLegacyPair(name, configuredNames, _spooler.TryGetPortName);
                PrinterCards.Add(new WizardPrinterCardViewModel(name, isInstalled, group.ToList(), driverMismatch, isLegacyPair));
            }

            // The aggregate card is built from a copy of the current cards but is not inserted
            // here; RefreshReachability inserts it through SyncAllPrintersEntry once it is
            // detected.
            _allPrintersCard = PrinterCards.Count >= 2 ? WizardPrinterCardViewModel.AllOf(PrinterCards.ToList()) : null;

            // Any config at all, even a disabled one, keeps a printer out of the new-printer list.
            var configured = new HashSet<string>(allConfigs.Select(c => c.WindowsPrinterName), StringComparer.OrdinalIgnoreCase);
            _newPrinterCandidates = installed
                .Where(p => !DnpPrinterCatalog.IsVirtual(p) && !configured.Contains(p))
                .ToList();

            HasAnyPrinters = PrinterCards.Count > 0;
            // True when there are no cards and every installed printer is virtual, or none is
            // installed.
            HasNoPrintersInstalled = !HasAnyPrinters && !installed.Any(p => !DnpPrinterCatalog.IsVirtual(p));

            // Reachability is refreshed before picking so PreferredConnectedPick sees current
            // detection.
            RefreshReachability();

            var remembered = PrinterCards.FirstOrDefault(c =>
                string.Equals(c.WindowsPrinterName, _selectedPrinterName, StringComparison.OrdinalIgnoreCase));
            // Pick order: the remembered card if the operator chose it, else the preferred
            // detected card, else the remembered card, else the first real printer. For example,
            // if the operator never picked and only the second card is detected, the second card
            // is selected even though the first was remembered.
            var pick = (_operatorPicked ? remembered : null)
                ?? PreferredConnectedPick()
                ?? remembered
                ?? PrinterCards.FirstOrDefault(c => !c.IsAllPrinters);
            // Assigned through AutoSelect so a rebuild never counts as an operator pick; an
            // earlier operator pick stays recorded.
            AutoSelect(pick);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "OnlineWizard: printer cards refresh failed");
        }
    }

    [RelayCommand]
    private void RefreshPrinters()
    {
        RefreshPrinterCards();
    }

    [RelayCommand]
    private void SetUpThisPrinter(string? windowsPrinterName)
    {
        if (string.IsNullOrWhiteSpace(windowsPrinterName))
        {
            return;
        }

        // The editor is refreshed first so it works on current configs; rebuilding the cards
        // afterwards moves the printer from NewPrinters into the card list.
        PrinterConfigEditor.Refresh();
        PrinterConfigEditor.SetUpPrinter(windowsPrinterName);
        RefreshPrinterCards();
    }

    [RelayCommand]
    private void OpenStripsSettings(WizardPrinterCardViewModel? card)
    {
        if (card?.StripsConfig is null)
        {
            return;
        }

        // The cards are rebuilt after the editor's driver-settings command so driverMismatch is
        // evaluated again.
        PrinterConfigEditor.OpenDriverSettingsCommand.Execute(card.StripsConfig);
        RefreshPrinterCards();
    }

    [RelayCommand]
    private void OpenDriverDownload(string? url)
    {
        if (!string.IsNullOrWhiteSpace(url))
        {
            _urlOpener.Open(url);
        }
    }

    [RelayCommand]
    private void OpenPrinterHelp()
    {
        _urlOpener.Open("https://help.example/en/articles/17655722");
    }

    /// <summary>
    /// Called from RefreshPrinterCards and from the poll timer callback, which may run off the UI
    /// thread; list and selection changes that follow go through InvokeOnUi.
    /// </summary>
    internal void RefreshReachability()
    {
        bool anyDetected = false;
        foreach (var card in PrinterCards)
        {
            if (card.IsAllPrinters)
            {
                continue;
            }

            // An uninstalled printer gets no snapshot, so it is undetected with no attention
            // reason.
            var snapshot = card.IsInstalled ? _spooler.TryGetQueueSnapshot(card.WindowsPrinterName) : null;
            // Only the Ready state counts as detected; NeedsAttention leaves the card undetected
            // but records the driver's reason.
            bool detected = snapshot is not null && snapshot.State == PrinterReachability.Ready;
            card.IsDetected = detected;
            card.AttentionReason = snapshot is not null && snapshot.State == PrinterReachability.NeedsAttention
                ? snapshot.Reason
                : null;
            anyDetected |= detected;
        }

        RefreshNewPrinterRows();

        if (_allPrintersCard is not null)
        {
            // The aggregate card takes its state from its members; the list is changed only when
            // whether it is shown disagrees with whether it is detected.
            _allPrintersCard.RefreshFromMembers();
            bool shown = PrinterCards.Count > 0 && ReferenceEquals(PrinterCards[0], _allPrintersCard);
            if (shown != _allPrintersCard.IsDetected)
            {
                InvokeOnUi(SyncAllPrintersEntry);
            }
        }

        RecomputeOfflineWarning();

        // The selection follows connectivity only until the operator picks, and only when at least
        // one real printer is detected.
        if (!_operatorPicked && anyDetected)
        {
            var preferred = PreferredConnectedPick();
            if (preferred is not null && !ReferenceEquals(SelectedPrinter, preferred))
            {
                InvokeOnUi(() => AutoSelect(preferred));
            }
        }
    }

    /// <summary>
    /// Builds rows from the candidates: a Ready queue gives a detected row, NeedsAttention with a
    /// reason gives an undetected row with that reason, and anything else is only counted as
    /// offline.
    /// </summary>
    private void RefreshNewPrinterRows()
    {
        var rows = new List<NewPrinterViewModel>();
        int offlineCount = 0;
        foreach (var name in _newPrinterCandidates)
        {
            var snapshot = _spooler.TryGetQueueSnapshot(name);
            if (snapshot is not null && snapshot.State == PrinterReachability.Ready)
            {
                rows.Add(new NewPrinterViewModel(name, true, null));
            }
            else if (snapshot is not null && snapshot.State == PrinterReachability.NeedsAttention && snapshot.Reason is { } reason)
            {
                rows.Add(new NewPrinterViewModel(name, false, reason));
            }
            else
            {
                offlineCount++;
            }
        }

        // The offline hint shows only when there are no cards and no rows, yet some candidates
        // exist but cannot be reached.
        bool showHint = PrinterCards.Count == 0 && rows.Count == 0 && offlineCount > 0;

        // Same names in the same order means the rows can be updated in place, so the bound items
        // stay and only their state changes.
        bool sameRows = rows.Count == NewPrinters.Count
            && rows.Zip(NewPrinters).All(pair =>
                string.Equals(pair.First.WindowsPrinterName, pair.Second.WindowsPrinterName, StringComparison.OrdinalIgnoreCase));

        if (sameRows)
        {
            foreach (var (fresh, shown) in rows.Zip(NewPrinters))
            {
                shown.IsDetected = fresh.IsDetected;
                shown.AttentionReason = fresh.AttentionReason;
            }

            HasOfflineNewPrinters = showHint;
            return;
        }

        // A different row set replaces the whole collection on the UI thread; HasNewPrinters is
        // recomputed only on this path.
        InvokeOnUi(() =>
        {
            NewPrinters.Clear();
            foreach (var row in rows)
            {
                NewPrinters.Add(row);
            }

            HasNewPrinters = NewPrinters.Count > 0;
            HasOfflineNewPrinters = showHint;
        });
    }

    /// <summary>
    /// Each tick compares the installed set with the last rebuild: a change triggers a full rebuild
    /// on the UI thread, otherwise only reachability is polled. Exceptions are logged at debug
    /// level and do not escape the timer callback.
    /// </summary>
    internal void OnReachabilityTick()
    {
        try
        {
            var installed = _installedPrinters.List();
            if (!_lastInstalled.SetEquals(installed))
            {
                InvokeOnUi(RefreshPrinterCards);
                return;
            }

            RefreshReachability();
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "OnlineWizard: reachability tick failed");
        }
    }

    /// <summary>
    /// Runs the action inline when there is no WPF dispatcher or the caller is already on its
    /// thread; otherwise it is queued without waiting, so it may run after the caller returns.
    /// </summary>
    private static void InvokeOnUi(Action action)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            action();
            return;
        }

        dispatcher.InvokeAsync(action);
    }

    /// <summary>
    /// Stopping first means re-entering Printing never leaves two timers running; the first tick
    /// comes one interval after the step change.
    /// </summary>
    private void StartReachabilityPolling()
    {
        StopReachabilityPolling();
        _reachabilityTimer = _time.CreateTimer(_ => OnReachabilityTick(), null, ReachabilityPollInterval, ReachabilityPollInterval);
    }

    private void StopReachabilityPolling()
    {
        _reachabilityTimer?.Dispose();
        _reachabilityTimer = null;
    }

    public void Dispose()
    {
        StopReachabilityPolling();
        FolderCopies?.Dispose();
    }

    [RelayCommand(CanExecute = nameof(CanChangeFolder))]
    private void ChangeFolder()
    {
        ErrorMessage = null;
        var initial = HasWatchFolder ? WatchFolder : null;
        // The current folder seeds the picker; a blank result, as from cancelling, leaves the
        // folder unchanged.
        var picked = _folderPicker.PickFolder(initial, "Select watch folder for this event");
        if (string.IsNullOrWhiteSpace(picked))
        {
            return;
        }

        WatchFolder = picked;
        IsUsingSettingsDefault = false;
    }

    private bool CanChangeFolder() => !IsStarting;

    /// <summary>
    /// On SelectFolder it validates the folder and advances; on Printing it advances to Ready; on
    /// Ready it starts the event and maps the start result to navigation or an error message.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanContinueOrStart))]
    private async Task ContinueOrStartAsync()
    {
        ErrorMessage = null;

        if (CurrentStep == OnlineWizardStep.SelectFolder)
        {
            if (!HasWatchFolder)
            {
                return;
            }

            // Existence is checked only when leaving the folder step; Start reports a folder that
            // disappears later through FolderMissing.
            if (!Directory.Exists(WatchFolder))
            {
                ErrorMessage = "That folder does not exist:" + Environment.NewLine + WatchFolder;
                return;
            }

            if (HasPrintingStep)
            {
                // Cards are built before the step change so the poll it starts has cards to check.
                RefreshPrinterCards();
                CurrentStep = OnlineWizardStep.Printing;
            }
            else
            {
                CurrentStep = OnlineWizardStep.Ready;
            }

            return;
        }

        if (CurrentStep == OnlineWizardStep.Printing)
        {
            // The printers step blocks only when the event-printing panel exists and reports an
            // invalid event limit.
            if (EventPrinting is { } eventPrinting && !eventPrinting.IsEventLimitValid)
            {
                return;
            }

            CurrentStep = OnlineWizardStep.Ready;
            return;
        }

        if (Context?.SelectedEvent is null)
        {
            ErrorMessage = "No event selected. Return to the home screen and pick an event.";
            return;
        }

        IsStarting = true;
        try
        {
            // Capture events create their folder at Start; failure sets the error message and
            // returns before StartAsync is called.
            if (IsCaptureLibrary && !TryMakeLibraryFolder())
            {
                return;
            }

            // The selected card's enabled config ids form the print run, and the aggregate card
            // carries every member's ids; with no selection an empty id list is joined. Without a
            // printing step the run is null.
            var printRun = HasPrintingStep
                ? PrintRunSelection.Join(SelectedPrinter?.EnabledConfigIds ?? Array.Empty<long>())
                : null;
            var printing = HasPrintingStep ? EventPrinting?.Choices : null;

            // The overload taking printing choices is used only when the capture panel exists.
            // CancellationToken.None means a start, once begun, is not cancelled from here.
            var result = printing is null
                ? await _sessionService.StartAsync(Context.SelectedEvent.Id, WatchFolder, printRun, CancellationToken.None)
                : await _sessionService.StartAsync(Context.SelectedEvent.Id, WatchFolder, printRun, printing, CancellationToken.None);

            switch (result)
            {
                case EventSessionStartResult.Ok:
                    _log.LogInformation("OnlineWizard: started event {EventId} on {Folder}", Context.SelectedEvent.Id, WatchFolder);
                    StartEventRequested?.Invoke(this, Context);
                    return;

                case EventSessionStartResult.FolderMissing missing:
                    ErrorMessage = "That folder no longer exists:" + Environment.NewLine + missing.Folder;
                    // Folder errors return to the folder step so another folder can be chosen;
                    // capture events stay put because they have no folder step.
                    BackToFolderStep();
                    return;

                case EventSessionStartResult.FolderUnreadable unreadable:
                    ErrorMessage = "SysaVan can't read this folder. Check it exists and you have permission:" + Environment.NewLine + unreadable.Folder;
                    BackToFolderStep();
                    return;

                case EventSessionStartResult.AlreadyActive active:
                    // The message depends on whether the active event is this one or a different
                    // event.
                    ErrorMessage = active.ActiveEventId == Context.SelectedEvent.Id
                        ? "This event is already running. Use the dashboard to stop it before restarting."
                        : "Another event is already running on this booth. Stop it first, then restart this one.";
                    return;

                default:
                    ErrorMessage = "Couldn't start the event. Check the logs and try again.";
                    return;
            }
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "OnlineWizard: StartAsync threw for event {EventId}", Context.SelectedEvent.Id);
            ErrorMessage = "Couldn't start the event. Check the logs and try again.";
        }
        finally
        {
            // Runs on every path, including early returns and exceptions, so the commands are
            // enabled again.
            IsStarting = false;
        }
    }

    /// <summary>
    /// Only the listed IO, permission and path exception kinds are handled here; any other
    /// exception reaches the outer catch and shows the generic start error.
    /// </summary>
    private bool TryMakeLibraryFolder()
    {
        try
        {
            Directory.CreateDirectory(WatchFolder);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            _log.LogWarning(ex, "OnlineWizard: couldn't make the capture library folder {Folder}", WatchFolder);
            ErrorMessage = "SysaVan couldn't make the photos folder:" + Environment.NewLine + WatchFolder;
            return false;
        }
    }

    private void BackToFolderStep()
    {
        if (!IsCaptureLibrary)
        {
            CurrentStep = OnlineWizardStep.SelectFolder;
        }
    }

    /// <summary>
    /// Printing can always continue here; its event-limit check happens inside the command, which
    /// then returns without advancing.
    /// </summary>
    private bool CanContinueOrStart()
    {
        if (IsStarting)
        {
            return false;
        }

        return CurrentStep switch
        {
            OnlineWizardStep.SelectFolder => HasWatchFolder,
            OnlineWizardStep.Printing => true,
            OnlineWizardStep.Ready => HasWatchFolder && Context?.SelectedEvent is not null,
            _ => false,
        };
    }

    /// <summary>
    /// Ready goes back to Printing if it exists, else to SelectFolder unless this is a capture
    /// event; Printing goes to SelectFolder unless capture. Every other case leaves the wizard
    /// through BackRequested; for example, a capture event on Printing raises it.
    /// </summary>
    [RelayCommand]
    private void Back()
    {
        ErrorMessage = null;

        if (CurrentStep == OnlineWizardStep.Ready)
        {
            if (HasPrintingStep)
            {
                CurrentStep = OnlineWizardStep.Printing;
                return;
            }

            if (!IsCaptureLibrary)
            {
                CurrentStep = OnlineWizardStep.SelectFolder;
                return;
            }
        }
        else if (CurrentStep == OnlineWizardStep.Printing && !IsCaptureLibrary)
        {
            CurrentStep = OnlineWizardStep.SelectFolder;
            return;
        }

        BackRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// EventNameDisplay and the Start button's enabled state depend on Context but have no
    /// generated notifications, so they are raised here.
    /// </summary>
    partial void OnContextChanged(ContinueContext? value)
    {
        OnPropertyChanged(nameof(EventNameDisplay));
        ContinueOrStartCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Every entry into Ready reloads folder copies, provided there is a selected event and a watch
    /// folder.
    /// </summary>
    partial void OnCurrentStepChanged(OnlineWizardStep value)
    {
        OnPropertyChanged(nameof(ShowsFolderCopies));

        if (value == OnlineWizardStep.Ready && FolderCopies is not null)
        {
            var eventId = Context?.SelectedEvent?.Id;
            if (eventId is not null && HasWatchFolder)
            {
                FolderCopies.Load(eventId, WatchFolder);
            }
        }

        // Polling runs only while Printing is showing; every other step stops it.
        if (value == OnlineWizardStep.Printing)
        {
            StartReachabilityPolling();
            return;
        }

        StopReachabilityPolling();
    }

    /// <summary>
    /// The name is remembered for automatic picks too, so a rebuild can find the card again; a null
    /// selection keeps the previous name. Only a change made outside AutoSelect marks an operator
    /// pick.
    /// </summary>
    partial void OnSelectedPrinterChanged(WizardPrinterCardViewModel? value)
    {
        if (value is not null)
        {
            _selectedPrinterName = value.WindowsPrinterName;
            if (!_autoSelecting)
            {
                _operatorPicked = true;
            }
        }

        RecomputeOfflineWarning();
    }
}
