using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text;

namespace SysaVan.Booth.Services.Capture.Kiosk;

/// <summary>
/// A side-by-side copy of the booth (<c>SYSAVAN_DATA_DIR</c> set): its own data folder, and named
/// objects (mutexes, events) of its own, so it neither blocks nor signals the installed copy.
/// </summary>
public static class SideBySideInstance
{
    /// <summary>The data folder the variable names, in full; null when it names none.</summary>
    public static string? DataDirectoryOverride(string? variable) =>
        string.IsNullOrWhiteSpace(variable) ? null : Path.GetFullPath(variable.Trim());

    /// <summary>
    /// The name as it is without an override; with one, the name followed by a short hash of the
    /// data folder, so each folder gets its own object.
    /// </summary>
    [return: NotNullIfNotNull(nameof(name))]
    public static string? ObjectName(string? name, string? dataDirectoryOverride)
    {
        if (name is null || dataDirectoryOverride is null)
        {
            return name;
        }

        // Windows folder names ignore case, so the hash does too.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(dataDirectoryOverride.ToUpperInvariant()));
        return name + "." + Convert.ToHexString(hash, 0, 8);
    }
}
