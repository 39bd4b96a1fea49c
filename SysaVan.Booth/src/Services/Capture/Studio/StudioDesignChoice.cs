/*
 * Holds a chosen preset, or none, plus its source and two texts.
 */
using System.Diagnostics.CodeAnalysis;

namespace SysaVan.Booth.Services.Capture.Studio;

public sealed record StudioDesignChoice(
    StudioPreset? Preset,
    StudioDesignSource Source,
    string OperatorLine,
    string Problem)
{
    /// <summary>
    /// Once CanStart is true, the compiler treats Preset as non-null.
    /// </summary>
    [MemberNotNullWhen(true, nameof(Preset))]
    public bool CanStart => Preset is not null;
}
