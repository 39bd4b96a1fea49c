namespace SysaVan.Booth.Services.Print;

/// <summary>
/// What the booth knows of printer names: DNP dye-sub printers (whose driver cuts 2×6 strips),
/// the virtual printers Windows ships (never a booth printer), and leftover copies of a queue.
/// </summary>
public static class DnpPrinterCatalog
{
    private static readonly string[] _dnpModels = ["DNP", "DS-RX1", "DS40", "DS620", "DS820", "QW410", "DS-RX1HS", "RX1"];
    private static readonly string[] _virtualNames = ["PDF", "XPS", "OneNote", "Fax"];

    public static bool IsDnp(string? name) =>
        name is not null && _dnpModels.Any(m => name.Contains(m, StringComparison.OrdinalIgnoreCase));

    public static bool IsVirtual(string? name) =>
        name is not null && _virtualNames.Any(v => name.Contains(v, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// "X (Copy 1)": Windows names a queue so when the driver is installed again over an old one;
    /// the old queue's saved cut settings don't carry over.
    /// </summary>
    public static bool LooksLikeLegacyInstance(string? name) =>
        name is not null && System.Text.RegularExpressions.Regex.IsMatch(name, @"\(Copy \d+\)\s*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

    public static string CutInstructionsFor(string? name) => IsDnp(name)
        ? "Open printer settings, set the paper to 4x6 and Cutter Control to 2inch cut, then save."
        : "Open printer settings and turn on the printer's 2-inch cut for 4x6 paper, then save.";

    public static string UnchangedSettingsMessage(string? name) => IsDnp(name)
        ? $"The settings of \"{name}\" didn't change. For strips, set Cutter Control to 2inch cut before saving."
        : $"The settings of \"{name}\" didn't change.";
}
