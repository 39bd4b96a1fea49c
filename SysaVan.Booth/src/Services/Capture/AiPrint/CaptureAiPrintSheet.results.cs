namespace SysaVan.Booth.Services.Capture.AiPrint;

/// <summary>How the session's print sheet from the AI replies came out.</summary>
public abstract record CaptureAiPrintSheetResult
{
    /// <summary>
    /// <paramref name="SheetPath"/> is the saved sheet, <paramref name="PrintClass"/> the wire name of
    /// what it prints as.
    /// </summary>
    public sealed record Made(string SheetPath, string PrintClass) : CaptureAiPrintSheetResult;

    /// <summary>
    /// Not made yet: a parent has no AI version yet, its print source didn't download, or the sheet
    /// couldn't be saved.
    /// </summary>
    public sealed record NotYet(string Why) : CaptureAiPrintSheetResult;

    /// <summary>Not made: the design can't start or couldn't be resolved, the session's print is gone, or the composer threw.</summary>
    public sealed record NotMade(string Why) : CaptureAiPrintSheetResult;
}
