/*
 * Immutable row for a print-job list that holds display-ready strings, state flags and an optional
 * thumbnail image.
 */
using System.Windows.Media;

namespace SysaVan.Booth.ViewModels;

public sealed record PrintJobRowViewModel(
    long RowId,
    string FileName,
    string CopiesDisplay,
    string SizeLabel,
    string AddedDisplay,
    string StateLabel,
    bool IsQueued,
    bool IsPrinting,
    bool IsDone,
    bool IsFailed,
    ImageSource? Thumbnail = null,
    bool CanPrintAgain = false,
    bool IsJustQueued = false
)
{
    /// <summary>
    /// Text form joins the file name and state label with a comma.
    /// </summary>
    public override string ToString() => FileName + ", " + StateLabel;
}
