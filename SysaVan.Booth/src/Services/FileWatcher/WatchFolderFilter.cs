/*
 * Decides whether a watched path is worth processing, returning true or false with reason set on
 * every return. Name checks run first, then the extension is checked against
 * LocalMediaKeyComputer.SupportedExtensions. Only after that are file-system facts read:
 * existence, size and attributes.
 */
using System.IO;
using SysaVan.Booth.Services.LocalMediaKey;

namespace SysaVan.Booth.Services.FileWatcher;

public static class WatchFolderFilter
{
    private static readonly string[] _ignoredPrefixes =
    [
        ".",       // OS metadata sidecars (.DS_Store, .icloud stub files, etc.)
        "~",       // Office lock files (~$document.docx)
        "$",       // Windows temp
        "_temp",
        "_tmp",
    ];

    public static bool IsAccepted(string filePath, long minFileBytes, out string reason)
    {
        var name = Path.GetFileName(filePath);
        if (string.IsNullOrEmpty(name))
        {
            reason = "empty file name";
            return false;
        }

        // Prefixes match ordinally, so '~$report.docx' is rejected by '~' but '_Temp.mov' passes
        // this check.
        foreach (var prefix in _ignoredPrefixes)
        {
            if (name.StartsWith(prefix, StringComparison.Ordinal))
            {
                reason = $"name starts with '{prefix}'";
                return false;
            }
        }

        var ext = Path.GetExtension(filePath);
        // A name with no extension, such as 'clip', fails here, along with any extension the set
        // lacks.
        if (string.IsNullOrEmpty(ext) || !LocalMediaKeyComputer.SupportedExtensions.Contains(ext))
        {
            reason = $"unsupported extension '{ext}'";
            return false;
        }

        FileInfo info;
        try { info = new FileInfo(filePath); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            reason = $"FileInfo threw: {ex.Message}";
            return false;
        }

        if (!info.Exists)
        {
            reason = "file does not exist";
            return false;
        }

        // A file exactly minFileBytes long is accepted, and with minFileBytes 0 this check never
        // rejects.
        if (info.Length < minFileBytes)
        {
            reason = $"size {info.Length} below minimum {minFileBytes}";
            return false;
        }

        if ((info.Attributes & (FileAttributes.Hidden | FileAttributes.System)) != 0)
        {
            reason = "hidden or system file";
            return false;
        }

        reason = "accepted";
        return true;
    }
}
