using System.Collections.Generic;

namespace SysaVan.Booth.Services.Capture.Studio;

/// <summary>
/// Sensor orientations the booth can run.
/// </summary>
public static class StudioOrientations
{
    /// <summary>
    /// The switch in Declared compares exactly, so "Landscape" or " landscape" falls through to
    /// portrait-only.
    /// </summary>
    public const string Landscape = "landscape";
    public const string Portrait = "portrait";
    public const string Both = "both";

    public static readonly IReadOnlyList<string> All = [Landscape, Portrait];

    /// <summary>Values the settings form may hold.</summary>
    public static readonly IReadOnlyList<string> SetValues = [Both, Landscape, Portrait];

    /// <summary>
    /// Orientations a lease may declare: both for "both", landscape for "landscape",
    /// and portrait for anything else.
    /// </summary>
    public static IReadOnlyList<string> Declared(string? orientations) => orientations switch
    {
        Both => All,
        Landscape => _landscapeOnly,
        _ => _portraitOnly
    };

    /// <summary>
    /// These are shared instances returned on every call. Null and unknown input get the portrait
    /// list.
    /// </summary>
    private static readonly IReadOnlyList<string> _landscapeOnly = [Landscape];
    private static readonly IReadOnlyList<string> _portraitOnly = [Portrait];
}
