using SysaVan.Booth.Services.Capture.Studio;

namespace SysaVan.Booth.Services.Capture.NewDesigns;

/// <summary>
/// A design request's style, resolved to exactly one preset, with the singles mark and the
/// photo count it delivers.
/// </summary>
/// <param name="Preset">The one preset to render through.</param>
/// <param name="MakeSingles">The singles mark the style delivers.</param>
/// <param name="TakePhotos">The photo count it delivers.</param>
/// <param name="AiTransformedKind">The role of the style's AI-transformed photos, if it has any.</param>
public sealed record NewDesignStyle(
    StudioPreset Preset,
    string MakeSingles,
    StudioTakePhotosSettings TakePhotos,
    string? AiTransformedKind = null)
{
    /// <summary>Whether a photo of this role is uploaded with the design — every role but the AI-transformed one.</summary>
    public bool MayUpload(string role) => !string.Equals(role, AiTransformedKind, StringComparison.Ordinal);
}

/// <summary>The outcome of resolving a design request's style: ready, or a <see cref="CantUse.Line"/> that says why not.</summary>
public abstract record NewDesignStyleResult
{
    /// <summary>The style is resolved.</summary>
    public sealed record Ready(NewDesignStyle Style) : NewDesignStyleResult;

    /// <summary>The style can't be used: the line says why.</summary>
    public sealed record CantUse(string Line) : NewDesignStyleResult;
}
