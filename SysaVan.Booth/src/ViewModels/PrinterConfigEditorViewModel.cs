using System.Collections.ObjectModel;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using SysaVan.Booth.Models;
using SysaVan.Booth.Services;
using SysaVan.Booth.Services.Capture;
using SysaVan.Booth.Services.Print;

namespace SysaVan.Booth.ViewModels;

/// <summary>
/// Backing logic for the Settings → Print Settings tab. Lists the operator's
/// printer configurations (ADR-014), lets them create / edit / delete rows
/// against <see cref="IPrinterConfigRepository"/>, and exposes the installed
/// Windows queues from <see cref="IInstalledPrintersProvider"/> for the target
/// dropdown.
/// </summary>
public sealed partial class PrinterConfigEditorViewModel : ObservableObject
{
    private readonly IPrinterConfigRepository _printerConfigs;
    private readonly IInstalledPrintersProvider _installedPrinters;
    private readonly IPrintJobSubmitter _printSubmitter;
    private readonly IConfirmationDialogService _confirm;
    private readonly ISpoolerGateway _spooler;
    private readonly IPrinterDriverSettings _driverSettings;
    private readonly IAutoPrintWaker _autoPrintWaker;
    private readonly IExternalUrlOpener _urlOpener;
    private readonly TimeProvider _time;
    private readonly ILogger _log;
    private readonly IEffectiveEventType? _eventTypeSource;

    public PrinterConfigEditorViewModel(
        IPrinterConfigRepository printerConfigs,
        IInstalledPrintersProvider installedPrinters,
        IPrintJobSubmitter printSubmitter,
        IConfirmationDialogService confirm,
        ISpoolerGateway spooler,
        IPrinterDriverSettings driverSettings,
        IAutoPrintWaker autoPrintWaker,
        IExternalUrlOpener urlOpener,
        TimeProvider time,
        ILogger log,
        IEffectiveEventType? eventTypeSource = null)
    {
        _eventTypeSource = eventTypeSource;
        _printerConfigs = printerConfigs;
        _installedPrinters = installedPrinters;
        _printSubmitter = printSubmitter;
        _confirm = confirm;
        _spooler = spooler;
        _driverSettings = driverSettings;
        _autoPrintWaker = autoPrintWaker;
        _urlOpener = urlOpener;
        _time = time;
        _log = log;

        // The collections are created once and only cleared and refilled, so view bindings stay
        // attached.
        PrinterConfigs = new ObservableCollection<PrinterConfigItemViewModel>();
        PrinterCards = new ObservableCollection<PrinterCardViewModel>();
        AvailablePrinters = new ObservableCollection<string>();
        UnconfiguredPrinters = new ObservableCollection<string>();
        NewPrinters = new ObservableCollection<NewPrinterViewModel>();
        OtherUnconfiguredPrinters = new ObservableCollection<string>();
    }

    public ObservableCollection<PrinterConfigItemViewModel> PrinterConfigs { get; }

    /// <summary>One card per Windows printer that carries configs — the
    /// primary rendering (ADR-141).</summary>
    public ObservableCollection<PrinterCardViewModel> PrinterCards { get; }

    public ObservableCollection<string> AvailablePrinters { get; }

    /// <summary>Every installed printer that no card carries — the neutral
    /// flat list of the "Printers on this PC" section.</summary>
    public ObservableCollection<string> UnconfiguredPrinters { get; }

    /// <summary>Detected or recently installed printers awaiting a first profile.</summary>
    public ObservableCollection<NewPrinterViewModel> NewPrinters { get; }

    /// <summary>Virtual/remote discoveries kept behind the secondary disclosure.</summary>
    public ObservableCollection<string> OtherUnconfiguredPrinters { get; }

    /// <summary>Raised after a new config has been inserted and added to
    /// <see cref="PrinterConfigs"/>.</summary>
    public event EventHandler<PrinterConfigItemViewModel>? ConfigAdded;

    [ObservableProperty]
    private string? _statusMessage;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(TestPrintCommand))]
    private bool _isTestPrinting;

    /// <summary>The operator's focused printer card (ADR-141) — drives the
    /// shared Alignment &amp; Diagnostics panel.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectedCard))]
    private PrinterCardViewModel? _selectedCard;

    /// <summary>
    /// The card to re-focus after a rebuild, by printer name. A name rather than
    /// an instance so the selection survives the delete-and-recreate cycle
    /// (removing a card recreates it on re-add).
    /// </summary>
    private string? _selectedPrinterName;

    /// <summary>
    /// True only once the operator picked a card personally. Before that the
    /// selection follows the detected card after a rebuild.
    /// </summary>
    private bool _operatorPicked;

    /// <summary>True while <see cref="RebuildCards"/> is re-parenting configs
    /// between cards, so that doesn't count as an operator pick.</summary>
    private bool _rebuilding;

    /// <summary>True once <see cref="SelectedCard"/> is a live card — the
    /// alignment panel's visibility gate.</summary>
    public bool HasSelectedCard => SelectedCard is not null;

    [ObservableProperty]
    private SysaVan.Booth.Models.EventType _eventType;

    [ObservableProperty]
    private bool _hasCards;

    [ObservableProperty]
    private bool _hasUnconfiguredPrinters;

    [ObservableProperty]
    private bool _hasNewPrinters;

    [ObservableProperty]
    private bool _hasOtherUnconfiguredPrinters;

    [ObservableProperty]
    private string? _printerToSetUp;

    partial void OnSelectedCardChanged(PrinterCardViewModel? value)
    {
        // A null selection keeps the last printer name, so a card that is removed and later
        // recreated is re-found by name.
        if (value is null)
        {
            return;
        }

        // Recorded even during a rebuild, so the next rebuild's "previous" lookup follows the card
        // actually shown.
        _selectedPrinterName = value.WindowsPrinterName;
        if (!_rebuilding)
        {
            _operatorPicked = true;
        }
    }

    partial void OnEventTypeChanged(SysaVan.Booth.Models.EventType value)
    {
        RebuildCards();
    }

    partial void OnPrinterToSetUpChanged(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        SetUpPrinter(value);
        // Clearing the value re-enters this handler, which returns at the whitespace check.
        // Clearing it lets the same printer be chosen again.
        PrinterToSetUp = null;
    }

    [RelayCommand]
    public void Refresh()
    {
        try
        {
            // Items are recreated from the repository, so instances held elsewhere become orphans.
            // Current() re-resolves them by id.
            PrinterConfigs.Clear();
            foreach (var cfg in _printerConfigs.ListAll())
            {
                PrinterConfigs.Add(PrinterConfigItemViewModel.FromModel(cfg));
            }

            // AvailablePrinters is refilled before the rebuild, because RebuildCards uses it for
            // the installed check and for the unconfigured lists.
            AvailablePrinters.Clear();
            // Ready physical printers first, then those that need attention.
            foreach (string p in OrderForDropdown(_installedPrinters.List()))
            {
                AvailablePrinters.Add(p);
            }

            RebuildCards();
        }
        catch (Exception ex)
        {
            // Refresh keeps whatever the collections held at the failure point and does not
            // rethrow.
            _log.LogError(ex, "Failed to refresh the printer editor");
            StatusMessage = "Couldn't load printers. Press Refresh to retry.";
        }

        // Fire-and-forget, and it runs even after a failed load. FollowEventTypeAsync catches its
        // own exceptions, so the discarded task never faults unobserved.
        _ = FollowEventTypeAsync();
    }

    /// <summary>
    /// Band follow (ADR-141 D4): reads the effective event type and applies it
    /// to <see cref="EventType"/>; a changed value rebuilds the cards.
    /// </summary>
    internal async Task FollowEventTypeAsync()
    {
        // Without a source, EventType stays at its default and the cards are never re-banded.
        if (_eventTypeSource is null) return;

        try
        {
            // ConfigureAwait(true) resumes on the UI thread. Setting EventType there rebuilds the
            // cards, which touches bound collections.
            var eventType = await _eventTypeSource.GetAsync().ConfigureAwait(true);
            // The generated setter only raises OnEventTypeChanged when the value differs, so
            // reading the same event type again does not rebuild.
            EventType = eventType;
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Couldn't read the event type for the printer cards; keeping {EventType}", EventType);
        }
    }

    /// <summary>
    /// Ready physical printers go first (driver-enumeration order preserved
    /// within each band), then printers that need attention, then printers
    /// without spooler data, then virtual printers.
    /// </summary>
    private IEnumerable<string> OrderForDropdown(IReadOnlyList<string> printers) =>
        printers.OrderBy(name =>
        {
            // Virtual printers are ranked without a spooler query. OrderBy is stable, so
            // enumeration order holds within each band.
            if (DnpPrinterCatalog.IsVirtual(name)) return 3;
            var snapshot = _spooler.TryGetQueueSnapshot(name);
            return snapshot?.State switch
            {
                PrinterReachability.Ready => 0,
                PrinterReachability.NeedsAttention => 1,
                _ => 2,
            };
        });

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
        _urlOpener.Open("https://help.photoapp.example/en/articles/17655722");
    }

    /// <summary>
    /// Regroups configs into one card per Windows printer (ADR-141). Configs
    /// carry no stored attachment, so regrouping is free; old databases with
    /// several classes on one queue collapse into one card with both size
    /// rows. Idempotent — safe to call after any create, delete, or ready
    /// change. The slot selection survives the wholesale rebuild: it's
    /// re-found by printer name, falling back to the detected card, then the
    /// first card.
    /// </summary>
    private void RebuildCards()
    {
        // Drop the old cards' handlers before discarding them, and attach the
        // config items' handler exactly once, so a rebuild never accumulates
        // duplicate handlers (ADR-141 D2).
        foreach (var card in PrinterCards)
        {
            card.AlignmentChanged -= OnCardAlignmentChanged;
        }

        foreach (var item in PrinterConfigs)
        {
            item.PropertyChanged -= OnConfigItemPropertyChanged;
            item.PropertyChanged += OnConfigItemPropertyChanged;
        }

        PrinterCards.Clear();

        var groups = new List<(string Printer, List<PrinterConfigItemViewModel> Configs)>();
        foreach (var config in PrinterConfigs)
        {
            // Grouping ignores case, so the first config's spelling of the printer name becomes
            // the card's name.
            int index = groups.FindIndex(g =>
                string.Equals(g.Printer, config.WindowsPrinterName, StringComparison.OrdinalIgnoreCase));
            if (index < 0)
            {
                groups.Add((config.WindowsPrinterName, [config]));
            }
            else
            {
                groups[index].Configs.Add(config);
            }
        }

        foreach (var (printerName, configs) in groups)
        {
            // The installed check also ignores case, matching the grouping above.
            bool isInstalled = AvailablePrinters.Contains(printerName, StringComparer.OrdinalIgnoreCase);
            // Carry-over: a stale class-style stored name must not create
            // a second card for the already-installed numbered queue.
            bool legacy = IsLegacyPair(
                printerName,
                groups.Select(g => g.Printer),
                name => _spooler.TryGetPortName(name));

            // Only installed printers are queried. A card for an uninstalled printer is never
            // detected and carries no attention reason.
            var snapshot = isInstalled ? _spooler.TryGetQueueSnapshot(printerName) : null;
            var card = new PrinterCardViewModel(printerName, isInstalled, configs, legacy, EventType)
            {
                IsDetected = snapshot is { State: PrinterReachability.Ready },
                AttentionReason = snapshot is { State: PrinterReachability.NeedsAttention } attention
                    ? attention.Reason
                    : null,
            };

            card.AlignmentChanged += OnCardAlignmentChanged;
            RefreshRowStatuses(card);
            PrinterCards.Add(card);
        }

        UnconfiguredPrinters.Clear();
        NewPrinters.Clear();
        OtherUnconfiguredPrinters.Clear();

        foreach (var printer in AvailablePrinters)
        {
            // A printer with a card is skipped here, so each installed printer appears either as a
            // card or in the unconfigured lists, never both.
            if (groups.Any(g => string.Equals(g.Printer, printer, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            UnconfiguredPrinters.Add(printer);
            // Virtual printers go only to the secondary list and never become new-printer prompts.
            if (DnpPrinterCatalog.IsVirtual(printer))
            {
                OtherUnconfiguredPrinters.Add(printer);
                continue;
            }

            var snapshot = _spooler.TryGetQueueSnapshot(printer);
            NewPrinters.Add(new NewPrinterViewModel(
                printer,
                snapshot is { State: PrinterReachability.Ready },
                snapshot is { State: PrinterReachability.NeedsAttention } attention
                    ? attention.Reason
                    : null));
        }

        HasUnconfiguredPrinters = UnconfiguredPrinters.Count > 0;
        HasNewPrinters = NewPrinters.Count > 0;
        HasOtherUnconfiguredPrinters = OtherUnconfiguredPrinters.Count > 0;
        HasCards = PrinterCards.Count > 0;

        // Focus continuity: once the operator has picked a card,
        // that card wins while it still exists. Until then the detected card is
        // preferred, then the previously selected one, then the first card.
        var previous = PrinterCards.FirstOrDefault(c =>
            string.Equals(c.WindowsPrinterName, _selectedPrinterName, StringComparison.OrdinalIgnoreCase));

        // Selection changes raised inside this block must not count as an operator pick. Otherwise
        // every rebuild would lock the selection to whatever it chose.
        _rebuilding = true;
        try
        {
            // Example: the operator picked "A", and "B" is detected. While "A" still has a card,
            // "A" wins. If "A" was removed, "B" is chosen. With nothing detected and no previous
            // card, the first card is chosen. With no cards at all, SelectedCard becomes null.
            SelectedCard = (_operatorPicked ? previous : null)
                ?? PrinterCards.FirstOrDefault(c => c.IsDetected)
                ?? previous
                ?? PrinterCards.FirstOrDefault();
        }
        finally
        {
            _rebuilding = false;
        }
    }

    /// <summary>
    /// A card's detect-and-save cycle ran: persist every config on the card
    /// (ADR-141 D3).
    /// </summary>
    private void OnCardAlignmentChanged(object? sender, EventArgs e)
    {
        if (sender is not PrinterCardViewModel card)
        {
            return;
        }

        try
        {
            foreach (var config in card.Configs)
            {
                // Each config gets its own timestamp read at its own save.
                _printerConfigs.Update(config.ToModel(), _time.GetUtcNow());
            }

            StatusMessage = $"Saved print settings for {card.WindowsPrinterName}.";
            // The waker runs only after every config on the card has saved. A throw part-way skips
            // it, and earlier updates stay written.
            _autoPrintWaker.Wake();
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Failed to persist card settings for {Printer}", card.WindowsPrinterName);
            StatusMessage = "Couldn't save the print settings. Try again.";
        }
    }

    /// <summary>
    /// The fit toggle is the one per-row setting the card's inline controls let
    /// the operator change: persist it straight away, like the
    /// alignment save cycle — a toggle that silently reverted on the next card
    /// rebuild would be a trap.
    /// </summary>
    private void OnConfigItemPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only FitMode changes are saved here. Every other property change on a config item is
        // ignored.
        if (sender is not PrinterConfigItemViewModel item || e.PropertyName != nameof(PrinterConfigItemViewModel.FitMode))
        {
            return;
        }

        try
        {
            _printerConfigs.Update(item.ToModel(), _time.GetUtcNow());
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Failed to persist fit mode for config {ConfigId}", item.Id);
            StatusMessage = "Couldn't save the fit setting. Try again.";
        }
    }

    /// <summary>
    /// ADR-137 carry: a config stored under the old class-style name
    /// pairs with its installed numbered name when both map to the same
    /// spooler port — such configs render on their printer's card with a
    /// repair note (ADR-141 §11).
    /// </summary>
    internal static bool IsLegacyPair(string name, IEnumerable<string> allNames, Func<string, string?> portOf)
    {
        string? port = null;
        foreach (var other in allNames)
        {
            // The name itself appears in allNames and must not pair with itself.
            if (string.Equals(other, name, StringComparison.OrdinalIgnoreCase)) continue;
            // Pairs only names where one is the other plus " (…)". Example: "X" and "X (Copy 1)"
            // pair, but "X" and "XY" do not.
            if (!(other.StartsWith(name + " (", StringComparison.OrdinalIgnoreCase)
               || name.StartsWith(other + " (", StringComparison.OrdinalIgnoreCase))) continue;

            // The port of name is looked up at most once, and only after a sibling name matches.
            // An empty or missing port never pairs, so an unknown port can never merge two cards.
            port ??= portOf(name);
            var otherPort = portOf(other);
            if (!string.IsNullOrEmpty(port)
                && string.Equals(port, otherPort, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    private void RefreshRowStatuses(PrinterCardViewModel card)
    {
        foreach (var row in card.Rows)
        {
            // Stale captured settings are flagged only while the printer is
            // installed (ADR-136 D7).
            bool stale = row.Config is { DriverSettings.Length: > 0 } c
                && card.IsInstalled
                && !_driverSettings.IsCompatible(card.WindowsPrinterName, c.DriverSettings!);
            row.RefreshStatus(stale);
        }
    }

    private PrinterCardViewModel? FindCard(string windowsPrinterName) =>
        PrinterCards.FirstOrDefault(c =>
            string.Equals(c.WindowsPrinterName, windowsPrinterName, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The live config item with the same id as <paramref name="item"/>, or
    /// the item itself when the list no longer holds one.
    /// </summary>
    private PrinterConfigItemViewModel Current(PrinterConfigItemViewModel item) =>
        PrinterConfigs.FirstOrDefault(c => c.Id == item.Id) ?? item;

    internal static bool IsOnPrinter(PrinterConfigItemViewModel config, string name) =>
        string.Equals(config.WindowsPrinterName, name, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A card's "Set up this printer" action: set up the physical
    /// printer as both a photo config and a strip config and focus its card.
    /// Only the size classes missing for this printer are created — an existing
    /// class is never duplicated.
    /// </summary>
    [RelayCommand]
    public void SetUpPrinter(string? windowsPrinterName)
    {
        if (string.IsNullOrWhiteSpace(windowsPrinterName))
        {
            return;
        }

        // Both flags are read before any insert, so a second run creates nothing for classes that
        // already exist.
        bool hasPhoto = PrinterConfigs.Any(c => !c.IsStripConfig
            && IsOnPrinter(c, windowsPrinterName));
        bool hasStrip = PrinterConfigs.Any(c => c.IsStripConfig
            && IsOnPrinter(c, windowsPrinterName));

        try
        {
            // The inserts are separate calls. If the strip insert throws, the photo config already
            // inserted stays in the repository and in PrinterConfigs.
            if (!hasPhoto)
            {
                InsertConfig(BuildDefaultConfig(windowsPrinterName, isStrip: false));
            }

            if (!hasStrip)
            {
                InsertConfig(BuildDefaultConfig(windowsPrinterName, isStrip: true));
            }

            // Focus the set-up card.
            StatusMessage = null;
            // Set before the rebuild so the focus chain picks this printer's card over the
            // detected one.
            _selectedPrinterName = windowsPrinterName;
            _operatorPicked = true;
            RebuildCards();
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Failed to set up printer {Printer}", windowsPrinterName);
            StatusMessage = "Couldn't set up the printer. Try again.";
        }
    }

    /// <summary>
    /// The default config for a printer's photo or strip class: 4x6 paper,
    /// enabled, no captured driver settings. The single place the default
    /// config shape lives — <see cref="SetUpPrinter"/> and
    /// <see cref="ToggleSize"/> both seed through it.
    /// </summary>
    internal static PrinterConfig BuildDefaultConfig(string windowsPrinterName, bool isStrip) => new(
        0,
        isStrip
            ? $"{windowsPrinterName} · 2x6 strips"
            : $"{windowsPrinterName} · 4x6 photos",
        windowsPrinterName,
        "4x6",
        isStrip,
        isStrip ? "fit" : "fill",
        0,
        0,
        0,
        true,
        default,
        default,
        null,
        false,
        true,
        false);

    /// <summary>Insert a config into the DB and the item list — the single
    /// place a new config row flows through.</summary>
    private void InsertConfig(PrinterConfig config)
    {
        // The repository assigns the id. The stored item takes it through a copy, and the id of 0
        // passed in is never kept.
        long id = _printerConfigs.Insert(config, _time.GetUtcNow());
        var item = PrinterConfigItemViewModel.FromModel(config with { Id = id });
        PrinterConfigs.Add(item);
        // Raised only after the item is in PrinterConfigs, so handlers see it in the list.
        ConfigAdded?.Invoke(this, item);
    }

    /// <summary>
    /// A card's size-row ON↔OFF switch: ON creates the
    /// printer's photo or strip config if it doesn't exist yet; otherwise the
    /// switch enables or disables that class's existing config.
    /// </summary>
    [RelayCommand]
    private void ToggleSize(PrinterSizeRowViewModel? row)
    {
        if (row is null)
        {
            return;
        }

        try
        {
            // A row without a config that is switched off has nothing to persist, so nothing is
            // written.
            if (row.Config is null)
            {
                // OFF→ON with no matching-class config: create it on the spot,
                // seeded with the card's auto-print settings.
                if (row.IsEnabled)
                {
                    // The card's auto-print values override the defaults, so the new class prints
                    // the way the card's existing class does.
                    InsertConfig(BuildDefaultConfig(row.Card.WindowsPrinterName, row.IsStrip) with
                    {
                        AutoPrint = row.Card.AutoPrint,
                        AutoPrintOriginals = row.Card.AutoPrintOriginals,
                        AutoPrintTransforms = row.Card.AutoPrintTransforms,
                    });

                    // Rebuild so the card's size rows pick up the new config.
                    RebuildCards();
                    _autoPrintWaker.Wake();
                }

                return;
            }

            // The row's IsEnabled already holds the new switch state. This copies it onto the
            // config before saving.
            row.Config.Enabled = row.IsEnabled;
            _printerConfigs.Update(row.Config.ToModel(), _time.GetUtcNow());
            // Keep the row's staleness marker rather than passing false
            // (ADR-136 D7).
            row.RefreshStatus(row.IsStale);
            StatusMessage = null;
            // Wake runs only after the update succeeded, so auto-print reacts to the saved state.
            _autoPrintWaker.Wake();
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Failed to toggle {Size} on {Printer}", row.Label, row.Card.WindowsPrinterName);
            StatusMessage = "Couldn't save the change. Try again.";
        }
    }

    [RelayCommand]
    private void SavePrinterConfig(PrinterConfigItemViewModel? item)
    {
        if (item is null)
        {
            return;
        }

        try
        {
            _printerConfigs.Update(item.ToModel(), _time.GetUtcNow());
            StatusMessage = $"Saved \"{item.Name}\".";
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Failed to update printer config {ConfigId}", item.Id);
            StatusMessage = "Couldn't save the printer config. Try again.";
        }
    }

    [RelayCommand]
    private void RemovePrinter(PrinterCardViewModel? card)
    {
        // With no card passed, the focused card is removed.
        card ??= SelectedCard;
        if (card is null)
        {
            return;
        }

        // Remove the whole card — every size row's config for that printer
        // (a printer has 1-2 size configs; removal is
        // the printer-scoped delete).
        var ids = card.Configs.Select(c => c.Id).ToList();
        string printerName = card.WindowsPrinterName;
        if (!_confirm.Confirm(
                "Remove printer?",
                $"\"{printerName}\" will stop accepting prints immediately. Queued jobs wait until another printer covers them or you cancel the queue.",
                "Remove",
                true,
                null))
        {
            return;
        }

        try
        {
            // Deletes run one by one. If one throws, the earlier ones are already gone from the
            // repository while all items stay in the list until the next Refresh.
            foreach (var id in ids)
            {
                _printerConfigs.Delete(id);
            }

            // ToList snapshots the matches, because removing from the collection while enumerating
            // it would throw.
            foreach (var item in PrinterConfigs.Where(c => ids.Contains(c.Id)).ToList())
            {
                PrinterConfigs.Remove(item);
            }

            StatusMessage = null;
            RebuildCards();
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Failed to remove printer {Printer}", printerName);
            StatusMessage = "Couldn't remove the printer. Try again.";
        }
    }

    [RelayCommand]
    private void DeletePrinterConfig(PrinterConfigItemViewModel? item)
    {
        if (item is null)
        {
            return;
        }

        if (!_confirm.Confirm(
                "Delete printer config?",
                $"\"{item.Name}\" will stop accepting prints immediately. Queued jobs for its class wait until another config covers them or you cancel the queue.",
                "Delete",
                true,
                null))
        {
            return;
        }

        try
        {
            _printerConfigs.Delete(item.Id);
            // Removal is by reference, so the live instance with this id is removed. An orphaned
            // item from an earlier rebuild is not in the list.
            PrinterConfigs.Remove(Current(item));
            StatusMessage = null;
            RebuildCards();
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Failed to delete printer config {ConfigId}", item.Id);
            StatusMessage = "Couldn't delete the printer config. Try again.";
        }
    }

    [RelayCommand]
    private void OpenDriverSettings(PrinterConfigItemViewModel? item)
    {
        if (item is null)
        {
            return;
        }

        // The dialog receives the item's current settings, which may be null when none have been
        // captured.
        var result = _driverSettings.ShowDialog(item.WindowsPrinterName, item.DriverSettings);

        // The dialog awaits the operator, and a rebuild in that window can
        // recreate this view model's config items, orphaning `item`. Re-resolve
        // before handling the result so the capture is persisted to the live
        // config.
        item = Current(item);

        switch (result.Outcome)
        {
            case DriverSettingsCaptureOutcome.Saved:
                PersistDriverSettings(
                    item,
                    result.DevMode,
                    item.IsStripConfig
                        ? $"Printer settings saved for \"{item.Name}\". Print a test grid on the strips row to confirm the cut."
                        : $"Printer settings saved for \"{item.Name}\" (the photos row). If you meant to turn on the strips cut, use Open printer settings on the 2x6 strips row.");
                break;

            case DriverSettingsCaptureOutcome.Unchanged:
                // An unchanged capture on a strip row without settings gets the
                // catalog's guidance; every other case keeps the plain message.
                StatusMessage = item.IsStripConfig && !item.HasDriverSettings
                    ? DnpPrinterCatalog.UnchangedSettingsMessage(item.WindowsPrinterName)
                    : "Settings unchanged.";
                break;

            case DriverSettingsCaptureOutcome.Failed:
                // A failure without detail falls back to a generic message.
                StatusMessage = result.Detail ?? "Couldn't open the printer settings.";
                break;
        }
    }

    /// <summary>
    /// Apply a captured driver settings blob to a config and write it live
    /// — a captured-settings change applies to jobs not
    /// yet submitted, with no restart.
    /// </summary>
    private void PersistDriverSettings(PrinterConfigItemViewModel item, byte[] devMode, string successMessage)
    {
        try
        {
            // The captured settings are set on the item before the save. If the update throws, the
            // item still holds the new capture while the repository does not.
            item.DriverSettings = devMode;
            _printerConfigs.Update(item.ToModel(), _time.GetUtcNow());
            StatusMessage = successMessage;

            // Repaint the printer card's row statuses for the new capture.
            var card = FindCard(item.WindowsPrinterName);
            if (card is not null)
            {
                RefreshRowStatuses(card);
            }
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Failed to persist driver settings for config {ConfigId}", item.Id);
            StatusMessage = "Couldn't save the printer settings. Try again.";
        }
    }

    /// <summary>
    /// IsTestPrinting notifies this command, so only one test print can run at a time.
    /// </summary>
    private bool CanTestPrint(PrinterConfigItemViewModel? item) => !IsTestPrinting && item is not null;

    /// <summary>
    /// Submit a single-copy test print of the alignment grid (ADR-027) to the
    /// selected config's printer through <see cref="IPrintJobSubmitter"/>, so the
    /// render and driver settings match the real print job.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanTestPrint))]
    private async Task TestPrintAsync(PrinterConfigItemViewModel? item)
    {
        if (item is null)
        {
            return;
        }

        // Set before the await so the command disables at once.
        IsTestPrinting = true;
        StatusMessage = null;

        try
        {
            // The model is snapshotted on the UI thread, so the background render never reads the
            // view model.
            var config = item.ToModel();

            // Rendering and submission run off the UI thread, and the status update after the
            // await resumes on the calling context.
            await Task.Run(() =>
            {
                using var grid = TestGridGenerator.Render(config, TestGridGenerator.DefaultDpi);
                _printSubmitter.Submit(config, 1, grid, $"SysaVan test grid ({config.Name})");
            });

            StatusMessage = $"Test grid sent to {config.WindowsPrinterName}.";
        }
        catch (PrintSubmitException ex)
        {
            _log.LogWarning(ex, "Test print failed for config {ConfigId}", item.Id);
            StatusMessage = "Test print failed. Check the printer is on, has paper, and is set up in Windows.";
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Test print threw for config {ConfigId}", item.Id);
            StatusMessage = "Test print failed. Check the logs and try again.";
        }
        finally
        {
            // Always cleared, which re-enables the test print command even after a failure.
            IsTestPrinting = false;
        }
    }
}
