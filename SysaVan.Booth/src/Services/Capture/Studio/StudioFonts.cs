using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace SysaVan.Booth.Services.Capture.Studio;

/// <summary>
/// The font weights a design may name.
/// </summary>
public static class StudioFontWeights
{
    /// <summary>
    /// Weight names are compared ordinally in StudioFonts, so these lowercase spellings must match
    /// the stored text exactly; "Bold" would not match.
    /// </summary>
    public const string Light = "light";
    public const string Regular = "regular";
    public const string Semibold = "semibold";
    public const string Bold = "bold";

    /// <summary>The family weight when a design names none.</summary>
    public const string Default = Regular;

    /// <summary>The Studio weight picker's options, in named order.</summary>
    public static readonly IReadOnlyList<string> All =
        new[] { Light, Regular, Semibold, Bold };
}

/// <summary>
/// An installed font family, its drawing class, and the weights it ships. A family's set is
/// fixed: Playfair Display installs no light.
/// </summary>
public sealed record StudioFontOption(string Name, string Style, IReadOnlyList<string> Weights);

/// <summary>
/// Family lookups use ordinal comparison, so "open sans" is not "Open Sans" and an unlisted name
/// owns no weights.
/// </summary>
public static class StudioFonts
{
    /// <summary>
    /// Shared by Playfair Display, Cinzel and Dancing Script. These lists are shared arrays, so no
    /// option may change them in place.
    /// </summary>
    private static readonly IReadOnlyList<string> _noLight =
        new[] { StudioFontWeights.Regular, StudioFontWeights.Semibold, StudioFontWeights.Bold };

    /// <summary>
    /// Also the whole weight set of any asset family, through WeightsOf.
    /// </summary>
    private static readonly IReadOnlyList<string> _regularOnly = new[] { StudioFontWeights.Regular };

    /// <summary>
    /// Lato ships light, regular and bold but no semibold, so it cannot use StudioFontWeights.All.
    /// </summary>
    private static readonly IReadOnlyList<string> _latoWeights =
        new[] { StudioFontWeights.Light, StudioFontWeights.Regular, StudioFontWeights.Bold };

    /// <summary>
    /// Every installed family, its drawing class, and the weights it ships.
    /// </summary>
    public static readonly IReadOnlyList<StudioFontOption> All = new[]
    {
        new StudioFontOption("Inter", "sans", StudioFontWeights.All),
        new StudioFontOption("Poppins", "sans", StudioFontWeights.All),
        new StudioFontOption("Roboto", "sans", StudioFontWeights.All),
        new StudioFontOption("Open Sans", "sans", StudioFontWeights.All),
        new StudioFontOption("Lato", "sans", _latoWeights),
        new StudioFontOption("Montserrat", "sans", StudioFontWeights.All),
        new StudioFontOption("Jost", "sans", StudioFontWeights.All),
        new StudioFontOption("Josefin Sans", "sans", StudioFontWeights.All),
        new StudioFontOption("Tenor Sans", "sans", _regularOnly),
        new StudioFontOption("Playfair Display", "serif", _noLight),
        new StudioFontOption("Cormorant Garamond", "serif", StudioFontWeights.All),
        new StudioFontOption("Bebas Neue", "display", _regularOnly),
        new StudioFontOption("Abril Fatface", "display", _regularOnly),
        new StudioFontOption("Anton", "display", _regularOnly),
        new StudioFontOption("Cinzel", "display", _noLight),
        new StudioFontOption("Oswald", "display", StudioFontWeights.All),
        new StudioFontOption("Great Vibes", "script", _regularOnly),
        new StudioFontOption("Dancing Script", "script", _noLight),
        new StudioFontOption("Pacifico", "script", _regularOnly),
        new StudioFontOption("Allura", "script", _regularOnly),
    };

    /// <summary>
    /// True when <paramref name="name"/> is an installed family, or an asset is named.
    /// </summary>
    public static bool IsStudioFont(string? name, string? assetId) =>
        !string.IsNullOrEmpty(assetId) || All.Any(option => string.Equals(option.Name, name, StringComparison.Ordinal));

    /// <summary>
    /// The weights an element's family owns: regular alone for an asset family, its set's
    /// weights for an installed family, and none otherwise.
    /// </summary>
    public static IReadOnlyList<string> WeightsOf(string? name, string? assetId)
    {
        // A named asset outranks the family name: any non-empty asset id yields regular only, even
        // when the name is an installed family with more weights.
        if (!string.IsNullOrEmpty(assetId))
        {
            return _regularOnly;
        }

        // A null or unknown name yields an empty list, not null, so HasWeight is false for every
        // weight. If names were ever duplicated, the first entry would win.
        return All.FirstOrDefault(option => string.Equals(option.Name, name, StringComparison.Ordinal))
            ?.Weights
            ?? Array.Empty<string>();
    }

    /// <summary>
    /// True when <paramref name="name"/> may carry <paramref name="weight"/>.
    /// </summary>
    public static bool HasWeight(string? name, string? assetId, string? weight) =>
        WeightsOf(name, assetId).Contains(weight ?? StudioFontWeights.Default, StringComparer.Ordinal);
}
