using CommunityToolkit.Mvvm.ComponentModel;
using SysaVan.Booth.Services.Print;

namespace SysaVan.Booth.ViewModels;

/// <summary>
/// Wizard card for one Windows printer and its strips configuration, or the batch card
/// (<see cref="AllPrintersKey"/>) that applies one strips configuration to every connected
/// printer listed in <see cref="Members"/>.
/// </summary>
public sealed partial class WizardPrinterCardViewModel : ObservableObject
{
    /// <summary>Reserved key for the "all selected printers" batch-assignment card; never
    /// a real Windows queue name (`*` is illegal in queue names).</summary>
    public const string AllPrintersKey = "*";

    [ObservableProperty]
    private string _displayName;

    [ObservableProperty]
    private PrinterConfigItemViewModel? _stripsConfig;

    [ObservableProperty]
    private bool _needsCutSetup;

    [ObservableProperty]
    private string _cutInstructions;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusLabel))]
    private bool _isDetected;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusLabel))]
    private int _detectedCount;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusLabel))]
    private string? _attentionReason;

    public WizardPrinterCardViewModel(string windowsPrinterName, bool isInstalled,
        IReadOnlyList<PrinterConfig> enabledConfigs,
        bool stripsSettingsStale,
        bool isLegacyInstance = false)
    {
        WindowsPrinterName = windowsPrinterName;
        _displayName = windowsPrinterName;
        IsInstalled = isInstalled;
        EnabledConfigIds = enabledConfigs.Select(c => c.Id).ToArray();
        var strips = enabledConfigs.FirstOrDefault(c => c.IsStripConfig);
        _stripsConfig = strips is null ? null : PrinterConfigItemViewModel.FromModel(strips);
        HasStrips = strips is not null;
        // A legacy instance is bound to its orphan profile, which intentionally keeps the saved
        // (old-driver) cut settings, so it never shows the cut-benefit prompt.
        var legacy = isLegacyInstance || DnpPrinterCatalog.LooksLikeLegacyInstance(windowsPrinterName);
        // Cut setup is asked only for a non-legacy strips config whose saved driver settings are
        // missing, empty or stale. Without a strips config there is nothing to apply settings to,
        // so the flag stays false.
        _needsCutSetup = strips is not null && !legacy
                         && ((strips.DriverSettings is null || strips.DriverSettings.Length == 0)
                             || stripsSettingsStale);
        // Stale settings get a leading sentence so the operator knows why a previously configured
        // printer is asking again.
        _cutInstructions = stripsSettingsStale
            ? "The saved cut settings pre-date the installed driver. " + DnpPrinterCatalog.CutInstructionsFor(windowsPrinterName)
            : DnpPrinterCatalog.CutInstructionsFor(windowsPrinterName);
        Members = [];
        _isDetected = false;
    }

    private WizardPrinterCardViewModel(IReadOnlyList<WizardPrinterCardViewModel> members)
    {
        Members = members;
        WindowsPrinterName = AllPrintersKey;
        _displayName = string.Empty; // replaced by RefreshFromMembers
        IsInstalled = true;
        // Distinct removes config ids shared by several members so each id appears once.
        EnabledConfigIds = members.SelectMany(m => m.EnabledConfigIds).Distinct().ToArray();
        HasStrips = members.Any(m => m.HasStrips);
        _cutInstructions = string.Empty; // replaced by RefreshFromMembers
        // Sets the display name, counts and cut state from the members, which must already exist.
        RefreshFromMembers();
    }

    /// <summary>Batch-assignment card that applies its strips config to every listed card.</summary>
    public static WizardPrinterCardViewModel AllOf(IReadOnlyList<WizardPrinterCardViewModel> members)
        => new(members);

    public string WindowsPrinterName { get; }

    /// <summary>True for the batch-assignment card (<see cref="AllPrintersKey"/>).</summary>
    public bool IsAllPrinters => Members.Count > 0;

    /// <summary>Cards the batch card applies one config to (empty otherwise).</summary>
    public IReadOnlyList<WizardPrinterCardViewModel> Members { get; }

    public bool IsInstalled { get; }

    public IReadOnlyList<long> EnabledConfigIds { get; }

    /// <summary>True when a strip configuration exists to apply settings to.</summary>
    public bool HasStrips { get; }

    /// <summary>Status text for the card header: "Not installed", "Not connected" (or the
    /// <see cref="AttentionReason"/> when one is set), or "Connected". The batch card shows
    /// how many of its members are connected.
    /// </summary>
    public string StatusLabel => IsAllPrinters
        ? $"{DetectedCount} connected"
        : StatusLabelFor(IsInstalled, IsDetected, AttentionReason);

    public void RefreshFromMembers()
    {
        // Single-printer cards have no members, so this is a no-op for them.
        if (!IsAllPrinters) return;
        var detected = Members.Where(m => m.IsDetected).ToList();
        DetectedCount = detected.Count;
        // The batch card counts as detected only with two or more connected members, since a
        // single printer is already served by its own card. For example, 1 connected member gives
        // "1 connected" but IsDetected stays false.
        IsDetected = detected.Count >= 2;
        DisplayName = $"All connected printers ({detected.Count})";
        // Carry the first detected member that still needs the cut setup; otherwise fall back
        // to the strips config of any detected member that has one.
        var needsCut = detected.FirstOrDefault(m => m.NeedsCutSetup);
        NeedsCutSetup = needsCut is not null;
        // The config of the member needing cut setup wins so the instructions and the config refer
        // to the same printer. Otherwise any detected member's strips config is used, and with no
        // detected members it becomes null.
        StripsConfig = needsCut?.StripsConfig
                       ?? detected.FirstOrDefault(m => m.StripsConfig is not null)?.StripsConfig;
        CutInstructions = needsCut is null ? string.Empty : $"{needsCut.WindowsPrinterName}: {needsCut.CutInstructions}";
    }

    /// <summary>Pure formatter for <see cref="StatusLabel"/> — exposed so tests can
    /// verify the wording without standing up a full card.</summary>
    public static string StatusLabelFor(bool isInstalled, bool isDetected, string? attentionReason = null)
    {
        if (!isInstalled)
            return "Not installed";

        if (!isDetected)
            return string.IsNullOrEmpty(attentionReason) ? "Not connected" : attentionReason!;

        return "Connected";
    }
}
