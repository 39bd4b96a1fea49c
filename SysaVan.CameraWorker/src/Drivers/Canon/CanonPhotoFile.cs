namespace SysaVan.CameraWorker.Drivers.Canon;

/// <summary>
/// What shape a photo file keeps on the card — told apart from its name alone.
/// </summary>
internal static class CanonPhotoFile
{
    /// <summary>
    /// The photo's extension when it is not a JPEG — <c>null</c> when the photo can stand: a JPEG,
    /// or one whose name tells nothing.
    /// </summary>
    public static string? NotAJpeg(string fileName)
    {
        // Path.GetExtension keeps the dot, so the JPEG checks compare against ".jpg" and ".jpeg".
        var extension = Path.GetExtension(fileName);

        // No extension, one that is not a valid name, or a JPEG.
        if (extension.Length == 0
            || extension.IndexOfAny(_invalidNameChars) >= 0
            || extension.Equals(".jpg", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".jpeg", StringComparison.OrdinalIgnoreCase))
        {
            // A name with no usable extension is let through rather than flagged.
            return null;
        }

        // Lower-cased so ".CR3" and ".cr3" are reported alike.
        return extension.ToLowerInvariant();
    }

    private static readonly char[] _invalidNameChars = Path.GetInvalidFileNameChars();
}
