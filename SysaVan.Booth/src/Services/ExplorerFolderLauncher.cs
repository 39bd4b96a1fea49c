using System.Diagnostics;
using System.IO;
using Microsoft.Extensions.Logging;

namespace SysaVan.Booth.Services;

/// <summary>
/// Opens a folder in Windows Explorer via the shell. Uses
/// <c>UseShellExecute=true</c> with the open verb. Existence is checked
/// before the spawn so a deleted-folder edge case logs a warning and
/// quietly no-ops instead of throwing into the UI dispatcher.
/// </summary>
/// <remarks>
/// The <c>UseShellExecute=true</c> spawn is Windows-specific.
/// </remarks>
public sealed class ExplorerFolderLauncher : IFolderLauncher
{
    private readonly ILogger<ExplorerFolderLauncher> _log;

    public ExplorerFolderLauncher(ILogger<ExplorerFolderLauncher> log)
    {
        _log = log;
    }

    public void OpenFolder(string path)
    {
        // Blank paths are ignored without logging, unlike a missing directory which logs a
        // warning.
        if (string.IsNullOrWhiteSpace(path)) return;

        // The check and the spawn are not atomic; a folder removed in between is caught by the
        // handler below.
        if (!Directory.Exists(path))
        {
            _log.LogWarning("OpenFolder skipped -- path does not exist: {Path}", path);
            return;
        }

        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = path,
                UseShellExecute = true,
                Verb = "open",
            });
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Failed to open folder: {Path}", path);
        }
    }
}
