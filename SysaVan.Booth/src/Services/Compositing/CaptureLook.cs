using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace SysaVan.Booth.Services.Compositing;

/// <summary>
/// A guest's chosen colour treatment for the photos the booth prints. It travels on the wire as
/// the names in <see cref="CaptureLooks"/>.
/// </summary>
public enum CaptureLook
{
  Color,
  BlackAndWhite,
  Sepia,
  Vivid,
  /// <summary>
  /// Skin smoothing, applied by <see cref="GlamFilter"/> at a chosen strength.
  /// </summary>
  Glam,
  /// <summary>
  /// Black and white crossed with <see cref="Glam"/> — ImageSharp's Grayscale step is composed
  /// after the smoothing step in <see cref="CaptureLooks.Apply"/>, for guests who want both
  /// looks at once.
  /// </summary>
  BlackAndWhiteGlam,
}

public static class CaptureLooks
{
  /// <summary>The colour wire name — also the catch-all for anything a newer version might send.</summary>
  public const string ColorWire = "color";
  public const string BlackAndWhiteWire = "bw";
  public const string SepiaWire = "sepia";
  public const string VividWire = "vivid";
  public const string GlamWire = "glam";
  /// <summary>Wire name for black and white crossed with glam.</summary>
  public const string BlackAndWhiteGlamWire = "bw_glam";

  /// <summary>Vivid: saturate(1.4), then contrast(1.1).</summary>
  public const float VividSaturation = 1.4f;
  public const float VividContrast = 1.1f;

  /// <summary>
  /// The glam smoothing strength used when a caller doesn't pick one.
  /// </summary>
  public const int DefaultGlamStrength = 50;

  /// <summary>
  /// The glam blur's radius.
  /// </summary>
  public const int GlamRadius = 10;
  /// <summary>
  /// The glam blur's edge threshold.
  /// </summary>
  public const float GlamEdge = 0.12f;

  /// <summary>
  /// The preset tables are built once and handed out only as read-only spans, so callers cannot
  /// alter a look's matrices.
  /// </summary>
  private static readonly ColorMatrix[] _none = [];
  private static readonly ColorMatrix[] _blackAndWhite = [KnownFilterMatrices.CreateGrayscaleBt709Filter(1f)];
  private static readonly ColorMatrix[] _sepia = [KnownFilterMatrices.CreateSepiaFilter(1f)];
  /// <summary>
  /// Order matters: saturation first, then contrast, the same sequence Apply uses for Vivid.
  /// </summary>
  private static readonly ColorMatrix[] _vivid = [KnownFilterMatrices.CreateSaturateFilter(VividSaturation), KnownFilterMatrices.CreateContrastFilter(VividContrast)];

  /// <summary>
  /// The named KnownFilterMatrices presets this look bakes into the image, separated out so a
  /// test can assert on exactly what a look does instead of eyeballing pixels. Only Black and
  /// white, Sepia and Vivid load a filter table; Colour and Glam read as an empty span, since
  /// glam smoothing lives in <see cref="GlamFilter"/>.
  /// </summary>
  public static ReadOnlySpan<ColorMatrix> ColourFilters(this CaptureLook look) => look switch
  {
    CaptureLook.BlackAndWhite or CaptureLook.BlackAndWhiteGlam => _blackAndWhite,
    CaptureLook.Sepia => _sepia,
    CaptureLook.Vivid => _vivid,
    _ => _none,
  };

  /// <summary>
  /// Matching is exact and case-sensitive; null, empty, "BW" or any unknown name all fall through
  /// to Color rather than throwing.
  /// </summary>
  public static CaptureLook FromWire(string value) => value switch
  {
    BlackAndWhiteWire => CaptureLook.BlackAndWhite,
    SepiaWire => CaptureLook.Sepia,
    VividWire => CaptureLook.Vivid,
    GlamWire => CaptureLook.Glam,
    BlackAndWhiteGlamWire => CaptureLook.BlackAndWhiteGlam,
    _ => CaptureLook.Color,
  };

  /// <summary>
  /// Any value outside the named looks writes "color", so FromWire(ToWire(x)) returns x for every
  /// named look.
  /// </summary>
  public static string ToWire(this CaptureLook look) => look switch
  {
    CaptureLook.BlackAndWhite => BlackAndWhiteWire,
    CaptureLook.Sepia => SepiaWire,
    CaptureLook.Vivid => VividWire,
    CaptureLook.Glam => GlamWire,
    CaptureLook.BlackAndWhiteGlam => BlackAndWhiteGlamWire,
    _ => ColorWire,
  };

  /// <summary>
  /// Bakes the look into one captured photo, in place.
  /// </summary>
  public static void Apply(Image<Rgba32> image, CaptureLook look, int glamStrength = DefaultGlamStrength)
  {
    ArgumentNullException.ThrowIfNull(image);
    // Color, and any value outside the named looks, has no case and leaves the image unchanged.
    switch (look)
    {
      case CaptureLook.BlackAndWhite:
        image.Mutate(c => c.Grayscale());
        break;
      case CaptureLook.Sepia:
        image.Mutate(c => c.Sepia());
        break;
      case CaptureLook.Vivid:
        image.Mutate(c => c.Saturate(VividSaturation).Contrast(VividContrast));
        break;
      case CaptureLook.Glam:
        // The glam strength is passed through unchanged; only Glam and BlackAndWhiteGlam read it.
        GlamFilter.Smooth(image, glamStrength);
        break;
      // Smoothing runs on the colour pixels first, and the grayscale step then converts the
      // smoothed result.
      case CaptureLook.BlackAndWhiteGlam:
        GlamFilter.Smooth(image, glamStrength);
        image.Mutate(c => c.Grayscale());
        break;
    }
  }
}
