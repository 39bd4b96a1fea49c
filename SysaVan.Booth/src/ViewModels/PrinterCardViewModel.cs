using CommunityToolkit.Mvvm.ComponentModel;
using SysaVan.Booth.Models;
using SysaVan.Booth.Services.Print;

namespace SysaVan.Booth.ViewModels;

/// <summary>
/// One physical printer in Settings › Printing: its photo and strip size rows, whether it is
/// connected, and the alignment shared by its configs.
/// </summary>
public sealed partial class PrinterCardViewModel : ObservableObject
{
    private readonly bool _ready;

    public PrinterCardViewModel(string windowsPrinterName, bool isInstalled,
        List<PrinterConfigItemViewModel> configs, bool isLegacyInstance, EventType eventType)
    {
        WindowsPrinterName = windowsPrinterName;
        IsInstalled = isInstalled;
        Configs = configs;
        IsLegacyInstance = isLegacyInstance || DnpPrinterCatalog.LooksLikeLegacyInstance(windowsPrinterName);
        EventType = eventType;
        var first = configs.FirstOrDefault();
        OffsetX = first?.OffsetX ?? 0;
        OffsetY = first?.OffsetY ?? 0;
        Rows =
        [
            new PrinterSizeRowViewModel(this, configs.FirstOrDefault(c => !c.IsStripConfig), isStrip: false),
            new PrinterSizeRowViewModel(this, configs.FirstOrDefault(c => c.IsStripConfig), isStrip: true),
        ];
        _ready = true;
    }

    public string WindowsPrinterName { get; }

    public bool IsInstalled { get; }

    public bool IsLegacyInstance { get; }

    public EventType EventType { get; }

    public List<PrinterConfigItemViewModel> Configs { get; }

    public IReadOnlyList<PrinterSizeRowViewModel> Rows { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusLabel))]
    public partial bool IsDetected { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusLabel))]
    public partial string? AttentionReason { get; set; }

    public string StatusLabel => WizardPrinterCardViewModel.StatusLabelFor(IsInstalled, IsDetected, AttentionReason);

    // A new size class is seeded with the auto-print choices the card's configs already have.
    public bool AutoPrint => Configs.FirstOrDefault()?.AutoPrint ?? false;
    public bool AutoPrintOriginals => Configs.FirstOrDefault()?.AutoPrintOriginals ?? true;
    public bool AutoPrintTransforms => Configs.FirstOrDefault()?.AutoPrintTransforms ?? false;

    [ObservableProperty]
    public partial int OffsetX { get; set; }

    [ObservableProperty]
    public partial int OffsetY { get; set; }

    /// <summary>The alignment changed on every config of the card; the editor saves them.</summary>
    public event EventHandler? AlignmentChanged;

    partial void OnOffsetXChanged(int value)
    {
        if (!_ready) return;
        foreach (var config in Configs) config.OffsetX = value;
        AlignmentChanged?.Invoke(this, EventArgs.Empty);
    }

    partial void OnOffsetYChanged(int value)
    {
        if (!_ready) return;
        foreach (var config in Configs) config.OffsetY = value;
        AlignmentChanged?.Invoke(this, EventArgs.Empty);
    }
}
