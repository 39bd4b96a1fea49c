namespace SysaVan.Booth.Services.Variants;

/// <summary>The booth's confirmation layer over the server's AI rules.</summary>
/// <remarks>
/// The server decides eligibility on every request; the booth can only <em>block</em>, never
/// grant, so these constants cannot relax anything. Keep the numbers in step with the server.
/// </remarks>
public static class AiEligibility
{
    // Accepted width-to-height range.
    public const double MinAspectRatio = 0.5;
    /// <summary>
    /// A 3000x1200 photo gives 2.5 and is blocked; 1200x3000 gives 0.4 and is also blocked; both
    /// bounds are inclusive.
    /// </summary>
    public const double MaxAspectRatio = 2.4;

    /// <summary>
    /// <paramref name="contentType"/> is the photo's MIME type. <paramref name="width"/> and
    /// <paramref name="height"/> are its decoded dimensions; zero or less means unknown.
    /// </summary>
    public static bool IsTransformable(string contentType, int width, int height)
    {
        // A missing or non-image MIME type is rejected before anything else, whatever the
        // dimensions.
        if (!contentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // GIFs are never transformed.
        if (string.Equals(contentType, "image/gif", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Unknown dimensions fall through to "allow": the worst case is one failed transform, and
        // that failure points the operator at the photo itself.
        if (width <= 0 || height <= 0)
        {
            return true;
        }

        // The cast to double prevents integer division, which would turn 1500/2000 into 0 instead
        // of 0.75.
        var aspect = (double)width / height;
        return aspect >= MinAspectRatio && aspect <= MaxAspectRatio;
    }
}
