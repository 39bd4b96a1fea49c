/*
 * Holds a booth's screen layouts and finds the design or element that applies to a screen. The
 * layouts are design pairs keyed by kind, choose screens and an optional staff button. A
 * StudioScreenKey marks a name as a step kind, that kind's video, or a choose screen id, and
 * Design sends each case to the matching lookup. Orientation and id strings are compared
 * ordinally, so case matters.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SysaVan.Booth.Services.Capture.Studio;

public sealed record StudioScreens(
    int Version,
    string? Orientations,
    IReadOnlyDictionary<string, StudioScreenPair> Designs)
{
    public IReadOnlyList<StudioChooseScreen> Choose { get; init; } = [];

    public StudioStaffButton? Staff { get; init; }

    public IReadOnlyList<string> DeclaredOrientations => StudioOrientations.Declared(Orientations);

    public string OrientationFor(string? display)
    {
        var declared = DeclaredOrientations;
        // A declared display wins; otherwise a lone declared orientation is used, else
        // "landscape". For example, with only "portrait" declared, display "landscape" gives
        // "portrait", while with none or two declared, a null display gives "landscape".
        return display is not null && declared.Contains(display, StringComparer.Ordinal) ? display : declared.Count == 1 ? declared[0] : "landscape";
    }

    public StudioDesign? Design(string kind, string orientation) => Designs.TryGetValue(kind, out var pair) ? pair.For(orientation) : null;

    public StudioDesign? Design(StudioScreenKey screen, string orientation)
    {
        if (screen.IsChoose)
        {
            return ChooseScreen(screen.Name)?.For(orientation);
        }
        if (!screen.IsVideo)
        {
            return Design(screen.Name, orientation);
        }

        // Video keys resolve through the pair's Video design, giving null when the kind is absent
        // or has no video.
        return Designs.TryGetValue(screen.Name, out var pair) ? pair.Video?.For(orientation) : null;
    }

    public StudioChooseScreen? ChooseScreen(string id) => Choose.FirstOrDefault(screen => string.Equals(screen.Id, id, StringComparison.Ordinal));

    /// <summary>
    /// Orientations are tried in declared order, and the first element with a matching id wins;
    /// orientations without a design add nothing.
    /// </summary>
    public StudioElement? ElementOn(StudioScreenKey screen, string elementId) =>
        DeclaredOrientations
            .Select(orientation => Design(screen, orientation))
            .SelectMany(design => design?.Elements ?? [])
            .FirstOrDefault(element => string.Equals(element.Id, elementId, StringComparison.Ordinal));

    /// <summary>
    /// A found choose screen reads like "Title (choose 'id')"; any other key falls back to its
    /// ToString.
    /// </summary>
    public string NameOf(StudioScreenKey screen) => screen.IsChoose && ChooseScreen(screen.Name) is { } choose ? $"{choose.Title} ({screen})" : screen.ToString();
}

public readonly record struct StudioScreenKey(string Name, bool IsChoose)
{
    public bool IsVideo { get; init; }

    public static StudioScreenKey Step(string kind) => new(kind, IsChoose: false);

    public static StudioScreenKey VideoOf(string kind) => new(kind, IsChoose: false) { IsVideo = true };

    public static StudioScreenKey ChooseScreen(string id) => new(id, IsChoose: true);

    public override string ToString() => IsChoose ? $"choose '{Name}'" : IsVideo ? $"{Name} video" : Name;
}
