namespace SysaVan.Booth.Services.Print;

/// <summary>
/// A printer configuration record as stored in the local <c>PrinterConfigs</c> table.
/// </summary>
public sealed record PrinterConfig(
    long Id,
    string Name,
    string WindowsPrinterName,
    string PaperSize,
    bool IsStripConfig,
    string FitMode,
    int OffsetX,
    int OffsetY,
    int BleedPx,
    bool Enabled,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    // The printer driver's raw DEVMODE blob; null when none has been captured.
    byte[]? DriverSettings = null,
    bool AutoPrint = false,
    bool AutoPrintOriginals = true,
    bool AutoPrintTransforms = false);
