namespace SysaVan.Booth.Services.Capture.Studio;

/// <summary>
/// Elements are records, so equality compares every property and the concrete element type.
/// </summary>
public abstract record StudioElement
{
    public required string Id { get; init; }
    public required StudioBox Box { get; init; }
    /// <summary>
    /// An element left without an opacity is drawn fully opaque, and one without a rotation is
    /// drawn unrotated.
    /// </summary>
    public double Opacity { get; init; } = 1;
    public double Rotation { get; init; }
    /// <summary>Anker for x/y. "center" (default) eller "topleft".</summary>
    public string? Anchor { get; init; }
}

public sealed record StudioImageElement : StudioElement
{
    public string? AssetId { get; init; }
    /// <summary>
    /// Both sources are optional here, so an image element may carry either, both or neither.
    /// </summary>
    public string? Field { get; init; }
}

public sealed record StudioTextElement : StudioElement
{
    public required string Content { get; init; }
    public required StudioFont Font { get; init; }
    public required double Size { get; init; }
    public required string Color { get; init; }
    public required string Align { get; init; }
    public double LetterSpacing { get; init; }
    /// <summary>
    /// A text element without a line height gets 1.2 rather than zero.
    /// </summary>
    public double LineHeight { get; init; } = 1.2;
}

public sealed record StudioButtonElement : StudioElement
{
    public required string Action { get; init; }
    public string? Label { get; init; }
    /// <summary>
    /// Every styling property is nullable, so a button may set only some of them.
    /// </summary>
    public StudioFont? Font { get; init; }
    /// <summary>Skrifttegn-højde i designrum (som <see cref="StudioTextElement.Size"/>).</summary>
    public double? Size { get; init; }
    public string? Fill { get; init; }
    public string? TextColor { get; init; }
    public double? Radius { get; init; }
    public string? ImageAssetId { get; init; }
    /// <summary>Touch-område i designrum. null = hele <see cref="StudioElement.Box"/>.</summary>
    public StudioBox? Touch { get; init; }
    public StudioStartSession? Session { get; init; }
    public StudioChoiceSets? Sets { get; init; }

    /// <summary>Mærker imellem/ved knapperne, der <b>følger knapperne</b>.</summary>
    public StudioButtonPreview? Preview { get; init; }

    /// <summary>Tryk-zone i designrum (= <see cref="StudioElement.Box"/>, med <see cref="Touch"/> som delsæt, når design-feltet er sat).</summary>
    public StudioBox TouchArea => StudioFormats.TouchArea(Box, Touch);
}

/// <summary>
/// Ai may be left out when constructing, and then stays null.
/// </summary>
public sealed record StudioStartSession(string Mode, string PrintId, string Look, StudioSessionAi? Ai = null);
