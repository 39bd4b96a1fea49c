/*
 * Groups a studio's files, flow, screens and designs, and resolves a print id to a design. The
 * default print's id maps to Print, other ids are looked up in Prints, and PrintFor falls back to
 * the default when the lookup fails.
 */
namespace SysaVan.Booth.Services.Capture.Studio;

public sealed record StudioPreset(
    StudioFiles Files,
    StudioFlow Flow,
    StudioScreens Screens,
    StudioDesign Print,
    StudioDesign Overlay)
{
    /// <summary>
    /// Extra prints keyed by id, matched ordinally and case-sensitively.
    /// </summary>
    public IReadOnlyDictionary<string, StudioDesign> Prints { get; init; } =
        new Dictionary<string, StudioDesign>(StringComparer.Ordinal);

    public IReadOnlyDictionary<string, string> Faces { get; init; } =
        new Dictionary<string, string>(StringComparer.Ordinal);

    public IReadOnlyDictionary<string, string> PrintTiles { get; init; } =
        new Dictionary<string, string>(StringComparer.Ordinal);

    public IReadOnlyDictionary<string, string> LookTiles { get; init; } =
        new Dictionary<string, string>(StringComparer.Ordinal);

    /// <summary>
    /// Choices run only when the flow version is exactly 2.
    /// </summary>
    public bool RunsChoices => Flow.Version == 2;

    public StudioSessionPrint PrintFor(string printId) =>
        TryPrintFor(printId) ?? new(Files.Studio.Print.Id, Print);

    public StudioSessionPrint? TryPrintFor(string printId)
    {
        // Null is caught here first because Dictionary.TryGetValue throws on a null key.
        if (printId is null || string.Equals(printId, Files.Studio.Print.Id, StringComparison.Ordinal))
            return new(Files.Studio.Print.Id, Print);
        return Prints.TryGetValue(printId, out var design)
            ? new(printId, design)
            : null;
    }
}

public sealed record StudioSessionPrint(string Id, StudioDesign Design);
