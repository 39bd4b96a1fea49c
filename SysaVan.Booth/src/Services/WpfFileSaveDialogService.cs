using System.IO;
using Microsoft.Win32;

namespace SysaVan.Booth.Services;

/// <summary>
/// WPF / Win32 implementation of <see cref="IFileSaveDialogService"/>.
/// Wraps <c>Microsoft.Win32.SaveFileDialog</c> with SysaVan-friendly defaults:
///
/// <list type="bullet">
///   <item><description><c>InitialDirectory</c> = user's Pictures folder</description></item>
///   <item><description><c>OverwritePrompt</c> = true</description></item>
///   <item><description><c>AddExtension</c> = true (auto-appends the filter's extension)</description></item>
///   <item><description><c>ValidateNames</c> = true (rejects invalid filename chars)</description></item>
/// </list>
///
/// <para><b>Marshalling</b>: <c>SaveFileDialog.ShowDialog()</c> blocks until
/// the user closes the dialog. Callers should invoke this from a UI context.</para>
/// </summary>
public sealed class WpfFileSaveDialogService : IFileSaveDialogService
{
    public string? PromptForSavePath(string suggestedFileName, string filter)
    {
        var dialog = new SaveFileDialog
        {
            FileName = suggestedFileName,
            Filter = filter,
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
            OverwritePrompt = true,
            AddExtension = true,
            ValidateNames = true,
        };

        // ShowDialog returns a nullable bool; both false and null (no result) count as cancel.
        if (dialog.ShowDialog() != true || string.IsNullOrEmpty(dialog.FileName))
        {
            return null;
        }

        // Normalises the chosen path to an absolute form so callers never receive a relative path.
        return Path.GetFullPath(dialog.FileName);
    }
}
