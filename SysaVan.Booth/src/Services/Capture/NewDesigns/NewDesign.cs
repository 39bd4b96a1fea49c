using System.Globalization;
using System.Text.RegularExpressions;

namespace SysaVan.Booth.Services.Capture.NewDesigns;

/// <summary>
/// The designs rendered from a capture: the "New designs" subfolder of the event's watch folder
/// they're written to, the names they're written under, and the booth's local-media keys for them.
/// </summary>
public static partial class NewDesign
{
    /// <summary>The folder the designs are written to — a child of the event's watch folder.</summary>
    public const string FolderName = "New designs";

    /// <summary>Ahead of a design's file name in the booth's <c>localMediaKey</c>.</summary>
    public const string KeyPrefix = "newdesign:";

    // A design is named for its source, with the number added past the first (" (new design 2)") — see FileNameFor.
    private const string Mark = "(new design";

    /// <summary>
    /// A capture's file name — the front-end's timestamped <c>PS_yyyyMMdd-HHmmss_…</c> with its
    /// role (<c>print</c> or <c>single</c>) and, for a burst's photos, <c>-n</c>.
    /// </summary>
    [GeneratedRegex(@"^PS_\d{8}-\d{6}_.+?_(print|single)(?:-(\d+))?\.[^.]+$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex SourceName();

    /// <summary>
    /// A design's own file name — a capture's with the <see cref="Mark"/> — and the role of the
    /// capture it was made from.
    /// </summary>
    [GeneratedRegex(@"^PS_\d{8}-\d{6}_.+?_(print|single)(?:-\d+)? \(new design(?: \d+)?\)\.jpg$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex NewDesignName();

    /// <summary>The new-designs folder of the watch folder, whether or not it exists yet.</summary>
    public static string FolderOf(string watchFolder)
    {
        ArgumentException.ThrowIfNullOrEmpty(watchFolder);
        return Path.Combine(watchFolder, FolderName);
    }

    /// <summary>Whether the path lies inside the new-designs folder of the watch folder.</summary>
    public static bool IsUnder(string watchFolder, string path)
    {
        ArgumentException.ThrowIfNullOrEmpty(watchFolder);
        if (string.IsNullOrEmpty(path)) return false;
        try
        {
            // The trailing separator keeps a sibling such as "New designs2" from passing the
            // prefix test; GetFullPath first folds any ".." in either path.
            var folder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(FolderOf(watchFolder))) + Path.DirectorySeparatorChar;
            // Ordinal-ignore-case, so the folder itself (no trailing separator) is never counted
            // as under it, only what lies within.
            return Path.GetFullPath(path).StartsWith(folder, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            // A path GetFullPath can't take counts as outside rather than failing the caller.
            return false;
        }
    }

    /// <summary>The booth's local-media key for a design file.</summary>
    public static string Key(string fileName)
    {
        // Refuses separators and "." or "..", so a key can never name a file outside the folder
        // it's resolved in.
        if (!IsPlainName(fileName)) throw new ArgumentException($"'{fileName}' isn't a file name", nameof(fileName));
        return KeyPrefix + fileName;
    }

    /// <summary>Whether the booth's <c>localMediaKey</c> names one of these.</summary>
    public static bool IsKey(string? localMediaKey) => localMediaKey?.StartsWith(KeyPrefix, StringComparison.Ordinal) == true;

    /// <summary>The design file a booth key names, or null if it names none.</summary>
    public static string? FileOf(string? localMediaKey)
    {
        // FileOf checks the name again, as a key may come from outside and not from Key.
        var rest = IsKey(localMediaKey) ? localMediaKey![KeyPrefix.Length..] : null;
        return rest is not null && IsPlainName(rest) ? rest : null;
    }

    /// <summary>
    /// A capture's role (<c>print</c> or <c>single</c>) and its number in a burst, if it has one;
    /// or null for a name that isn't a capture's.
    /// </summary>
    public static (string Role, int? Number)? SourceOf(string fileName)
    {
        var match = SourceName().Match(fileName);
        return match.Success
            ? (match.Groups[1].Value.ToLowerInvariant(),
               match.Groups[2].Success ? int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture) : null)
            : null;
    }

    /// <summary>The <c>print</c> or <c>single</c> of the design's capture, or null if the name isn't a design's.</summary>
    public static string? RoleOf(string fileName)
    {
        var match = NewDesignName().Match(fileName);
        return match.Success ? match.Groups[1].Value.ToLowerInvariant() : null;
    }

    /// <summary>The name a design of this source is written under; a number past the first is added to the mark.</summary>
    public static string FileNameFor(string sourceFileName, int number = 1)
    {
        ArgumentException.ThrowIfNullOrEmpty(sourceFileName);
        // Number 1 means the mark carries no number, so numbering starts at 2 for later designs.
        ArgumentOutOfRangeException.ThrowIfLessThan(number, 1);
        // The booth's own line in the world: English, under every locale.
        var copy = number == 1 ? Mark + ")" : Mark + " " + number.ToString(CultureInfo.InvariantCulture) + ")";
        // The source's own extension is dropped and ".jpg" always added:
        // "PS_20240101-120000_x_print-2.png" with number 3 gives "PS_20240101-120000_x_print-2
        // (new design 3).jpg", which NewDesignName matches.
        return Path.GetFileNameWithoutExtension(sourceFileName) + " " + copy + ".jpg";
    }

    /// <summary>A file's version — its path and last write time.</summary>
    public static string VersionOf(string path) => path + "@" + File.GetLastWriteTimeUtc(path).Ticks.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// A short key for a file's version: the SHA-256 of its name and last write time, then its size.
    /// </summary>
    public static string VersionKey(string path)
    {
        var info = new FileInfo(path);
        // Only the name, not the folder, goes into the seed, so the same file in another folder
        // gets the same key.
        var seed = info.Name + "@" + info.LastWriteTimeUtc.Ticks.ToString(CultureInfo.InvariantCulture);
        // The size is added after the hash, so a change that keeps the write time but alters the
        // length still gives a new key.
        return Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(seed))) + ":" + info.Length.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>Whether a name is the file's own, not a placeholder like "." or ".." or a path in disguise.</summary>
    private static bool IsPlainName(string name) =>
        !string.IsNullOrEmpty(name) && name is not "." and not ".." && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
}
