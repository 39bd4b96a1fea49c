namespace SysaVan.Booth.Services.Print;

/// <summary>The two print geometries: a 4x6-style photo or a 2x6 strip.</summary>
public enum PrintClass
{
    Standard,
    Strip,
}

/// <summary>Sorts art into <see cref="PrintClass"/> by its pixels, and tells which files print.</summary>
public static class PrintClassifier
{
    /// <summary>
    /// A strip is 3:1 (600x1800 or 1800x600); a 4x6 is 3:2. Anything at least 2.5 times as long
    /// as it is wide prints as a strip.
    /// </summary>
    private const double StripAspect = 2.5;

    public static PrintClass Classify(int width, int height)
    {
        var longSide = Math.Max(width, height);
        var shortSide = Math.Max(1, Math.Min(width, height));
        return (double)longSide / shortSide >= StripAspect ? PrintClass.Strip : PrintClass.Standard;
    }

    /// <summary>The stills the print worker can decode (GDI+): JPEG, PNG, BMP and TIFF.</summary>
    public static bool IsPrintableStill(string? contentType) =>
        contentType?.ToLowerInvariant() is "image/jpeg" or "image/jpg" or "image/png" or "image/bmp" or "image/tiff";
}

/// <summary>The <c>requested_class</c> values of <c>print_queue</c>.</summary>
public static class PrintClassWire
{
    public static string ToWire(PrintClass printClass) => printClass == PrintClass.Strip ? "strip" : "standard";
}

/// <summary>Why a print request queued nothing.</summary>
public enum PrintRejectReason
{
    UnknownKey,
    NotPrintable,
    NoPrinterForSize,
    EventLimit,
}
