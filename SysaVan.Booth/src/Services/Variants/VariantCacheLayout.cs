namespace SysaVan.Booth.Services.Variants;

using System;
using System.IO;

/// <summary>
/// Pure path-construction helpers for the variant cache directory layout.
///
/// Layout:
/// &lt;MediaVariantsCacheDirectory&gt;/&lt;eventId&gt;/&lt;localMediaKey&gt;&lt;ext&gt;
/// &lt;ThumbnailsCacheDirectory&gt;/&lt;eventId&gt;/&lt;localMediaKey&gt;.jpg
/// Char class enforced (eventId + localMediaKey must each match [A-Za-z0-9_:-]; ':' is
/// written as '_'); the extension is lowercased and must be alphanumeric, else ".jpg".
/// </summary>
public static class VariantCacheLayout
{
    /// <summary>
    /// Resolves the canonical on-disk path for a cached variant. Pure. Throws
    /// <see cref="ArgumentException"/> on illegal characters in
    /// <paramref name="eventId"/> or <paramref name="localMediaKey"/>;
    /// <paramref name="fileName"/> drives the extension only and its own bad characters
    /// never reach the path (we read the ext off the filename and clean it).
    /// </summary>
    public static string VariantCachePath(IAppPaths paths, string eventId, string localMediaKey, string fileName)
    {
        ArgumentNullException.ThrowIfNull(paths);
        ArgumentException.ThrowIfNullOrEmpty(eventId);
        ArgumentException.ThrowIfNullOrEmpty(localMediaKey);

        // The extension is computed before the segments are checked, but it cannot throw; any
        // ArgumentException from this method comes only from eventId or localMediaKey.
        string ext = SafeExtension(fileName);
        string cacheRoot = paths.MediaVariantsCacheDirectory;
        string eventSegment = SanitizeSegment(eventId, nameof(eventId));
        string keySegment = SanitizeSegment(localMediaKey, nameof(localMediaKey));

        return Path.Combine(cacheRoot, eventSegment, keySegment + ext);
    }

    /// <summary>
    /// JPEG-only thumbnail path. Always <c>&lt;localMediaKey&gt;.jpg</c> under the
    /// thumbnails cache directory's <c>&lt;eventId&gt;/</c> folder regardless of source content-type.
    /// </summary>
    public static string VariantThumbnailCachePath(IAppPaths paths, string eventId, string localMediaKey)
    {
        ArgumentNullException.ThrowIfNull(paths);
        ArgumentException.ThrowIfNullOrEmpty(eventId);
        ArgumentException.ThrowIfNullOrEmpty(localMediaKey);

        string cacheRoot = paths.ThumbnailsCacheDirectory;
        string eventSegment = SanitizeSegment(eventId, nameof(eventId));
        string keySegment = SanitizeSegment(localMediaKey, nameof(localMediaKey));

        // The extension is fixed here, so two variants of one key with different source types
        // still share a single thumbnail file.
        return Path.Combine(cacheRoot, eventSegment, keySegment + ".jpg");
    }

    private static string SanitizeSegment(string value, string paramName)
    {
        // Every character is checked before any rewrite, so '/', '\\', '.' and spaces never reach
        // Path.Combine and a segment can never climb out of the event folder.
        foreach (char c in value)
        {
            bool ok = (c >= 'a' && c <= 'z')
                   || (c >= 'A' && c <= 'Z')
                   || (c >= '0' && c <= '9')
                   || c == '_' || c == '-' || c == ':';
            if (!ok)
                throw new ArgumentException(
                    $"{paramName} '{value}' contains '{c}' which is not in [A-Za-z0-9_:-].",
                    paramName);
        }
        // Only ':' is rewritten, so "ai:x1" becomes "ai_x1"; a key already spelled "ai_x1" maps to
        // the same file name, so such pairs share one cache file.
        return value.Replace(':', '_');
    }

    private static string SafeExtension(string fileName)
    {
        if (string.IsNullOrEmpty(fileName)) return ".jpg";
        string ext = Path.GetExtension(fileName);
        // Path.GetExtension returns "" for "photo" and "." for "photo.", so both fall back to
        // ".jpg" here instead of yielding a bare or dotless name.
        if (ext.Length < 2 || ext[0] != '.') return ".jpg";

        // Whitelist alnum (post-dot extension chars).
        for (int i = 1; i < ext.Length; i++)
        {
            char c = ext[i];
            bool ok = (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9');
            if (!ok) return ".jpg";
        }
        // Lowercasing happens only after the whitelist passes, so "IMG.PNG" gives ".png" while
        // "x.jp g" gives ".jpg".
        return ext.ToLowerInvariant();
    }
}
