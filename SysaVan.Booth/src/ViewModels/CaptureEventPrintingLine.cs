using SysaVan.Booth.Models;
using SysaVan.Booth.Services.Capture;

namespace SysaVan.Booth.ViewModels;

/// <summary>
/// The Home card's printing line in words: "Auto print off", "Nothing to print",
/// or "Auto print" followed by what prints and the copy count.
/// </summary>
public static class CaptureEventPrintingLine
{
    /// <summary>
    /// The line shown when auto print is off or the saved printing rules
    /// can't be read.
    /// </summary>
    public const string AutoPrintOff = "Auto print off";

    /// <summary>
    /// The line shown when the event's capture settings make nothing to print.
    /// </summary>
    public const string NothingToPrint = "Nothing to print";

    /// <summary>
    /// True when the line reports printing: any non-empty line other than
    /// <see cref="AutoPrintOff"/> and <see cref="NothingToPrint"/>.
    /// </summary>
    public static bool IsPrinting(string line) =>
        line.Length > 0 && line is not (AutoPrintOff or NothingToPrint);


    /// <summary>
    /// The printing line for a capture event: "Nothing to print" when capture
    /// printing makes nothing; "Auto print off" when there are no applied rules or
    /// auto print is off; otherwise the words for the applied rules.
    /// </summary>
    public static string Of(SyncManifest manifest, CaptureEventPrinting? applied)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        // Only capture events have printing; a manifest without Capture is a Share event and is
        // rejected rather than given a line.
        if (manifest.Capture is not { } capture) { throw new ArgumentException("A Share event has no capture printing.", nameof(manifest)); }
        // Settings that make nothing to print win over the rules, even when auto print is on.
        if (CaptureTakeMode.MakesNothingToPrint(capture)) { return NothingToPrint; }
        // Missing applied rules read as auto print off, the same as rules with auto print switched
        // off.
        CaptureEventPrinting? mayPrint = applied is null ? null : CaptureEventPrintingViewModel.For(manifest, applied, true).Choices;
        if (mayPrint is null || !mayPrint.AutoPrint) { return AutoPrintOff; }
        var parts = new List<string> { "Auto print" };
        if (mayPrint.Prints) { parts.Add("Prints"); }
        if (mayPrint.Photos) { parts.Add("Singles"); }
        if (mayPrint.AiTransforms) { parts.Add("AI photos"); }
        if (mayPrint.AiPrint) { parts.Add("AI print"); }
        // A copy count is added only for prints, singles or AI photos; "AI print" alone gets none.
        // For example, Prints with 2 copies gives "Auto print · Prints · 2 copies".
        if (mayPrint.Prints || mayPrint.Photos || mayPrint.AiTransforms)
        {
            parts.Add(mayPrint.Copies == 1 ? "1 copy" : $"{mayPrint.Copies} copies");
        }
        return string.Join(" · ", parts);
    }
}
