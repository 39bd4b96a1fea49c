using CommunityToolkit.Mvvm.ComponentModel;
using SysaVan.Booth.Services.Print;

namespace SysaVan.Booth.ViewModels;

/// <summary>Mutable, observable mirror of a printer configuration for the settings editor.
/// <see cref="ToModel"/> converts back when the operator saves. The row id (<see cref="Id"/>)
/// is immutable so saves UPDATE in place.</summary>
public sealed partial class PrinterConfigItemViewModel : ObservableObject
{
    // The DB id is immutable (saves must UPDATE in place).
    public long Id { get; }

    /// <summary>
    /// Name is copied as is in both directions, so an empty name is saved as empty.
    /// </summary>
    [ObservableProperty] private string _name = string.Empty;
    /// <summary>The Windows printer registered for this entry.</summary>
    [ObservableProperty] private string _windowsPrinterName = string.Empty;
    /// <summary>
    /// Defaults of "4x6" and "fit" apply only to a fresh instance; FromModel always overwrites them
    /// with the stored values.
    /// </summary>
    [ObservableProperty] private string _paperSize = "4x6";
    /// <summary>True when this configuration prints photo strips.</summary>
    [ObservableProperty] private bool _isStripConfig;
    /// <summary>
    /// Kept as free text and written back unchanged, so whatever values the service layer accepts
    /// pass straight through.
    /// </summary>
    [ObservableProperty] private string _fitMode = "fit";
    [ObservableProperty] private int _offsetX;
    [ObservableProperty] private int _offsetY;
    /// <summary>
    /// Offsets and bleed are plain ints with no range check here; negative or large values reach
    /// ToModel as typed.
    /// </summary>
    [ObservableProperty] private int _bleedPx;
    /// <summary>
    /// Enabled defaults to false, but FromModel always sets it from the stored record.
    /// </summary>
    [ObservableProperty] private bool _enabled;
    /// <summary>Opaque driver-settings blob — preserved so saving the settings editor never
    /// clobbers printer-driver options the screen doesn't edit.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasDriverSettings))]
    private byte[]? _driverSettings;
    /// <summary>Print straight to this printer without a preview dialog.</summary>
    [ObservableProperty] private bool _autoPrint = false;
    /// <summary>Auto-print toggle for original photos.</summary>
    [ObservableProperty] private bool _autoPrintOriginals = true;
    /// <summary>Auto-print toggle for transformed photos.</summary>
    [ObservableProperty] private bool _autoPrintTransforms;

    /// <summary>True when a driver-settings snapshot exists for this printer.</summary>
    public bool HasDriverSettings => DriverSettings is { Length: > 0 };

    /// <summary>
    /// Private so instances come only from FromModel, which carries the stored id; no other path
    /// can create a row with a new or changed id.
    /// </summary>
    private PrinterConfigItemViewModel(long id) => Id = id;

    /// <summary>Editable VM seeded from a stored printer configuration.</summary>
    public static PrinterConfigItemViewModel FromModel(PrinterConfig model) => new(model.Id)
    {
        Name = model.Name,
        WindowsPrinterName = model.WindowsPrinterName,
        PaperSize = model.PaperSize,
        IsStripConfig = model.IsStripConfig,
        FitMode = model.FitMode,
        OffsetX = model.OffsetX,
        OffsetY = model.OffsetY,
        BleedPx = model.BleedPx,
        Enabled = model.Enabled,
        DriverSettings = model.DriverSettings,
        AutoPrint = model.AutoPrint,
        AutoPrintOriginals = model.AutoPrintOriginals,
        AutoPrintTransforms = model.AutoPrintTransforms,
    };

    /// <summary>The service-layer record for saving (timestamps are left at their defaults).</summary>
    public PrinterConfig ToModel() => new(
        Id: Id,
        Name: Name,
        WindowsPrinterName: WindowsPrinterName,
        PaperSize: PaperSize,
        IsStripConfig: IsStripConfig,
        FitMode: FitMode,
        OffsetX: OffsetX,
        OffsetY: OffsetY,
        BleedPx: BleedPx,
        Enabled: Enabled,
        CreatedAt: default,
        UpdatedAt: default,
        DriverSettings: DriverSettings,
        AutoPrint: AutoPrint,
        AutoPrintOriginals: AutoPrintOriginals,
        AutoPrintTransforms: AutoPrintTransforms);
}
