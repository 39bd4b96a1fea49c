using CommunityToolkit.Mvvm.ComponentModel;
using SysaVan.Booth.Services.Export;

namespace SysaVan.Booth.ViewModels;

/// <summary>
/// One row in the <c>ExportOptionsDialog</c> checkbox list — pairs an
/// <see cref="ExportKind"/> with its current row count and a two-way
/// <see cref="IsChecked"/> binding. Default-checked so the
/// operator gets a one-click "include everything" mental default.
/// </summary>
public sealed partial class ExportKindOption : ObservableObject
{
    /// <summary>
    /// The toolkit generates IsChecked with change notification; starting true means each kind is
    /// included unless unticked.
    /// </summary>
    [ObservableProperty] private bool _isChecked = true;

    public ExportKindOption(ExportKind kind, int count)
    {
        Kind = kind;
        Count = count;
    }

    public ExportKind Kind { get; }
    /// <summary>
    /// Kind and Count are set only in the constructor, so Label never changes and needs no change
    /// notification.
    /// </summary>
    public int Count { get; }

    /// <summary>"Galerías · 12" — human label + count for the row.</summary>
    public string Label => $"{ExportKinds.Label(Kind)} · {Count}";
}
