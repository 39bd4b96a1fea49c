using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SysaVan.Booth.Services.Export;

namespace SysaVan.Booth.ViewModels;

/// <summary>
/// One background-copy folder row for the setup screen: the folder plus its live copy status.
/// </summary>
public sealed class FolderCopyRowViewModel
{
    /// <summary>
    /// The status is read once here; the row does not update itself, so a new row is needed when
    /// the status changes.
    /// </summary>
    public FolderCopyRowViewModel(FolderCopy copy, FolderCopyStatus? status)
    {
        Copy = copy;
        // A null status means no copy has started for this folder yet, so the row shows the
        // waiting text and no warning.
        StateText = status?.StateText ?? "Starts with the event";
        IsWarning = status?.IsWarning ?? false;
    }

    public FolderCopy Copy { get; }

    /// <summary>The folder as typed.</summary>
    public string Folder => Copy.Folder;

    /// <summary>Where the copy has got to, in words.</summary>
    public string StateText { get; }

    /// <summary>True when the status is a warning.</summary>
    public bool IsWarning { get; }
}

/// <summary>One export type on offer, with its own tick.</summary>
public sealed partial class CopyKindOption : ObservableObject
{
    /// <summary>
    /// Generates the public IsChecked property, which raises change notifications for the tick box
    /// binding.
    /// </summary>
    [ObservableProperty]
    private bool _isChecked;

    public CopyKindOption(ExportKind kind) => Kind = kind;

    public ExportKind Kind { get; }
    public string Label => ExportKinds.Label(Kind);
}
