using System.Collections.ObjectModel;
using System.Text.Json;
using SysaVan.Booth.Models;
using SysaVan.Booth.Services.Capture.Studio;

namespace SysaVan.Booth.Services.Capture;

/// <summary>
/// The take the session takes, read once from the event's studio definitions so that
/// "what mode does the session run" and "does this event print anything" are plain
/// readings and not a definition walk each.
/// </summary>
public static class CaptureTakeMode
{
    /// <summary>
    /// The mode the session runs — the mode of the flow's first take step — and plain
    /// photos when there is no such step or its mode is not a known one.
    /// </summary>
    public static string Of(SyncCapture? capture)
    {
        var steps = capture?.Studio?.Flow.Definition is { } flow
            ? StudioJson.Get(flow, "steps")
            : default;
        // No flow, no flow definition or no steps array all fall back to plain photos.
        if (steps.ValueKind != JsonValueKind.Array)
        {
            return "photos";
        }

        foreach (var step in steps.EnumerateArray())
        {
            // Only the first take step counts; steps before it that are not records or not take
            // steps are skipped.
            if (!StudioJson.IsRecord(step) || !StudioJson.IsText(StudioJson.Get(step, "kind"), "take_photos"))
            {
                continue;
            }

            var mode = StudioJson.AsString(StudioJson.Get(StudioJson.Get(step, "settings"), "mode"));
            // An unknown or missing mode on that first take step gives photos, never a later
            // step's mode.
            return mode is not null && StudioTakeModes.All.Contains(mode, StringComparer.Ordinal) ? mode : "photos";
        }

        return "photos";
    }

    /// <summary>
    /// Every mode the event's screens could make the session take, in the order of
    /// <see cref="StudioTakeModes.All"/>. The session's own mode is always among them.
    /// </summary>
    public static IReadOnlyList<string> Possible(SyncCapture? capture)
    {
        // Seeding with the session's own mode keeps it in the result even when no screen sets a
        // mode.
        var modes = new HashSet<string>(StringComparer.Ordinal) { Of(capture) };
        var definition = (capture?.Studio?.Screens.Definition).GetValueOrDefault();
        // A definition without a version is read as version 1.
        var version1 = StudioFormats.VersionOf(definition) is null or 1;

        foreach (var design in DesignsOf(definition, version1))
        {
            var elements = StudioJson.Get(design, "elements");
            if (elements.ValueKind != JsonValueKind.Array)
            {
                continue;
            }

            foreach (var element in elements.EnumerateArray())
            {
                modes.UnionWith(ModesSetBy(element, version1));
            }
        }

        var ordered = new List<string>();
        // Filtering through StudioTakeModes.All fixes the order and drops anything not listed
        // there, so a duplicate never appears twice.
        ordered.AddRange(StudioTakeModes.All.Where(modes.Contains));

        return new ReadOnlyCollection<string>(ordered);
    }

    /// <summary>
    /// Whether no mode the event's screens can make the session take is plain photos.
    /// </summary>
    public static bool MakesNothingToPrint(SyncCapture? capture) => !Possible(capture).Contains("photos");

    /// <summary>
    /// Whether a take in <paramref name="mode"/> makes nothing that is printed.
    /// </summary>
    public static bool MakesNothingToPrintIn(string? mode) => mode == "gif" || StudioTakeModes.IsMoving(mode);

    /// <summary>
    /// Whether a session makes nothing that is printed: the session's own mode, else the take's.
    /// </summary>
    public static bool SessionMakesNothingToPrint(string? sessionMode, string takeMode)
        => MakesNothingToPrintIn(sessionMode ?? takeMode);

    // The start designs for each declared orientation, and — past version 1 — the
    // designs of every "choose" screen too.
    private static IEnumerable<JsonElement> DesignsOf(JsonElement screens, bool version1)
    {
        var wanted = StudioJson.AsString(StudioJson.Get(screens, "orientations"));
        // An orientations value that is missing or not one of the set values means walking every
        // orientation.
        var orientations = wanted is not null && StudioOrientations.SetValues.Contains(wanted, StringComparer.Ordinal)
            ? StudioOrientations.Declared(wanted)
            : StudioOrientations.All;

        var start = StudioJson.Get(StudioJson.Get(screens, "designs"), "start");

        foreach (var orientation in orientations)
        {
            yield return StudioJson.Get(start, orientation);
        }

        // Version 1 has no "choose" screens to walk.
        var chooseScreens = StudioJson.Get(screens, "choose");
        // Past version 1, a missing or non-array "choose" ends the walk after the start designs.
        if (version1 || chooseScreens.ValueKind != JsonValueKind.Array)
        {
            yield break;
        }

        foreach (var screen in chooseScreens.EnumerateArray())
        {
            foreach (var orientation in orientations)
            {
                yield return StudioJson.Get(screen, orientation);
            }
        }
    }

    // The modes an element sets: a version 1 button starting a session, a button
    // choosing a mode, or a smart options element whose choice is the mode.
    private static IEnumerable<string> ModesSetBy(JsonElement element, bool version1)
    {
        var choice = new List<JsonElement>();
        var type = StudioJson.Get(element, "type");
        var action = StudioJson.Get(element, "action");

        if (version1)
        {
            // Version 1 reads only start_session buttons; the choose buttons and smart options
            // below are never read for it.
            if (StudioJson.IsText(type, "button") && StudioJson.IsText(action, "start_session"))
            {
                choice.Add(StudioJson.Get(StudioJson.Get(element, "session"), "mode"));
            }
        }
        else if (StudioJson.IsText(type, "button") && StudioJson.IsText(action, "choose"))
        {
            choice.Add(StudioJson.Get(StudioJson.Get(element, "sets"), "mode"));
        }
        else if (StudioJson.IsText(type, "smart")
            && StudioJson.IsText(StudioJson.Get(element, "kind"), "options")
            && StudioJson.IsText(StudioJson.Get(element, "choice"), "mode")
            && StudioJson.Get(element, "items") is { ValueKind: JsonValueKind.Array } items)
        {
            choice.AddRange(items.EnumerateArray());
        }

        // Items or values that are not strings, or not known modes, are dropped quietly.
        return choice.Select(StudioJson.AsString)
            .OfType<string>()
            .Where(mode => StudioTakeModes.All.Contains(mode, StringComparer.Ordinal));
    }
}
