namespace SysaVan.Booth.Services.Compositing;

/// <summary>
/// Everything a free-form design print needs, frozen as plain numbers, strings and layers.
/// </summary>
public sealed record DesignPrintRequest(
  int Width,
  int Height,
  PrintBackground Background,
  IReadOnlyList<PrintLayer> Layers,
  IReadOnlyList<string> Shots,
  CaptureLook Look,
  int GlamStrength = CaptureLooks.DefaultGlamStrength);

/// <summary>
/// The design's backdrop: a colour, or an image path. <see cref="Paper"/> sets neither.
/// </summary>
public sealed record PrintBackground(string? Color = null, string? ImagePath = null)
{
  /// <summary>
  /// A single shared instance with both fields null; record equality makes new PrintBackground()
  /// equal to it.
  /// </summary>
  public static PrintBackground Paper { get; } = new();
}
