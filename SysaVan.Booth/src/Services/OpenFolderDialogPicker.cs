using Microsoft.Win32;

namespace SysaVan.Booth.Services;

/// <summary>
/// WPF/Win32 implementation of <see cref="IFolderPicker"/>. Wraps
/// <c>Microsoft.Win32.OpenFolderDialog</c> -- ships with the .NET 8 desktop
/// runtime, no P/Invoke needed, no native dependency. Returns null when the
/// user cancels rather than throwing.
///
/// Lives in Booth because the dialog is a Win32-only WPF surface.
/// </summary>
public sealed class OpenFolderDialogPicker : IFolderPicker
{
    public string? PickFolder(string initialDirectory, string title)
    {
        var dialog = new OpenFolderDialog
        {
            Title = title,
            InitialDirectory = string.IsNullOrWhiteSpace(initialDirectory)
                ? string.Empty
                : initialDirectory,
        };

        var result = dialog.ShowDialog();
        // Null result (dialog closed without a choice) and false are both treated as cancel.
        return result == true ? dialog.FolderName : null;
    }
}
