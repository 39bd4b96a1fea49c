namespace SysaVan.Booth.Services.Storage;

/// <summary>
/// Auto-print state for the active event: the current preference together with its
/// sync stamp.
/// </summary>
/// <param name="AutoPrint">The operator's current automatic-print preference for the active event.</param>
/// <param name="AutoPrintSynced">Sync stamp of <see cref="AutoPrint"/>.</param>
public sealed record EventAutoPrint(
    string AutoPrint,
    string AutoPrintSynced);
