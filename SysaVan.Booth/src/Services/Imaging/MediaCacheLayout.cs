using SysaVan.Booth.Services.Variants;

namespace SysaVan.Booth.Services.Imaging;

/// <summary>Where the thumbnails of the booth's own media (upload-queue rows) are cached.</summary>
public static class MediaCacheLayout
{
    /// <summary>
    /// <c>&lt;thumbnails&gt;/&lt;eventId&gt;/&lt;localMediaKey&gt;.jpg</c>: the same folder and naming as
    /// the variants' thumbnails, so one sweep and one trial twin (<c>*.trial.jpg</c>) serve both.
    /// </summary>
    public static string ThumbnailCachePath(IAppPaths paths, string eventId, string localMediaKey)
        => VariantCacheLayout.VariantThumbnailCachePath(paths, eventId, localMediaKey);
}
