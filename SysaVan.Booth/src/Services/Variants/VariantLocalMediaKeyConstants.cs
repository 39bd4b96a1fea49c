namespace SysaVan.Booth.Services.Variants;

using System.Text.RegularExpressions;

/// <summary>
/// Canonical local_media_key pattern: an "ai:" prefix followed by 1 to 80 characters
/// from [A-Za-z0-9_-].
/// </summary>
public static partial class VariantLocalMediaKeyConstants
{
    /// <summary>The literal regex source.</summary>
    public const string PatternLiteral = @"^ai:[A-Za-z0-9_-]{1,80}$";

    /// <summary>
    /// Anchored at both ends, so a key with a trailing newline or extra prefix text is rejected;
    /// "ai:" alone fails because at least one character must follow.
    /// </summary>
    [GeneratedRegex(PatternLiteral)]
    private static partial Regex BuildPattern();

    /// <summary>
    /// The compiled matcher, produced by the regex source generator.
    /// </summary>
    public static Regex Pattern { get; } = BuildPattern();
}
