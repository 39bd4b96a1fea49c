using System.Text.Json;

namespace SysaVan.Booth.Services.Capture.Studio;

/// <summary>
/// The design check: whether this build can run a studio's documents, read as version 2 (a
/// version 1 flow and screen set are converted first, as the run will see them). Pure.
/// </summary>
public static class StudioRules
{
    private static readonly IReadOnlyList<string> RequiredSteps = ["start", "take_photos", "thank_you"];

    public static StudioCheckResult CheckPresetAsVersion2(JsonElement flow, JsonElement screens, JsonElement print,
        JsonElement overlay, JsonElement printId, JsonElement namedPrints)
    {
        var result = new StudioCheckResult();
        foreach (var (name, definition) in new[] { ("flow", flow), ("screens", screens), ("print", print), ("overlay", overlay) })
        {
            if (StudioFormats.VersionOf(definition) is null)
                result.AddError(StudioIssueCodes.UnknownVersion, name + ".version");
        }
        if (!result.Passed) return result;

        var (flow2, screens2) = StudioGuestChoices.From(flow, screens);
        var takePhotos = CheckFlow(flow2, result);
        var windows = CheckPrint(StudioGuestChoices.PrintFrom(print), takePhotos, result);
        // A choice of print names the studio's own print or one of its named prints.
        var prints = new List<string>();
        if (StudioJson.AsString(printId) is { } id) prints.Add(id);
        if (namedPrints.ValueKind == JsonValueKind.Array)
            prints.AddRange(namedPrints.EnumerateArray().Select(named => StudioJson.AsString(StudioJson.Get(named, "id"))).OfType<string>());
        CheckScreens(screens2, prints, result);

        // A photo session fills the print's windows, one shot each.
        var settings = StudioJson.Get(takePhotos, "settings");
        var mode = StudioJson.AsString(StudioJson.Get(settings, "mode")) ?? "photos";
        if (StudioTakeModes.TakesPrint(mode) && windows > 0
            && StudioJson.IsWholeNumber(StudioJson.Get(settings, "photos"), out var photos) && photos != windows)
            result.AddError(StudioIssueCodes.PhotoCountMismatch, "flow.take_photos.photos");
        return result;
    }

    /// <summary>Checks the steps and their arrows; the take_photos step, when there is one.</summary>
    private static JsonElement CheckFlow(JsonElement flow, StudioCheckResult result)
    {
        var steps = StudioJson.Get(flow, "steps");
        if (steps.ValueKind != JsonValueKind.Array)
        {
            result.AddError(StudioIssueCodes.InvalidValue, "flow.steps");
            return default;
        }

        var byId = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        var kinds = new HashSet<string>(StringComparer.Ordinal);
        var list = steps.EnumerateArray().ToList();
        for (var i = 0; i < list.Count; i++)
        {
            var path = StudioJson.ChildPath("flow.steps", i);
            var kind = StudioJson.AsString(StudioJson.Get(list[i], "kind"));
            var id = StudioJson.AsString(StudioJson.Get(list[i], "id"));
            if (kind is null || !StudioStepKinds.Outcomes.ContainsKey(kind) || StudioStepKinds.Pickers.Contains(kind))
                result.AddError(StudioIssueCodes.UnknownStepKind, path + ".kind");
            else if (!kinds.Add(kind))
                result.AddError(StudioIssueCodes.DuplicateStepKind, path + ".kind");
            if (id is null || StudioJson.IsBlank(id))
                result.AddError(StudioIssueCodes.InvalidValue, path + ".id");
            else if (!byId.TryAdd(id, list[i]))
                result.AddError(StudioIssueCodes.DuplicateStepId, path + ".id");
        }
        foreach (var required in RequiredSteps.Where(kind => !kinds.Contains(kind)))
            result.AddError(StudioIssueCodes.RequiredStepMissing, "flow.steps." + required);
        if (list.Count > 0 && !StudioJson.IsText(StudioJson.Get(list[0], "kind"), "start"))
            result.AddError(StudioIssueCodes.StepOrder, "flow.steps[0]");
        if (!result.Passed) return default;

        var start = StudioJson.AsString(StudioJson.Get(list[0], "id"))!;
        foreach (var (id, step) in byId)
        {
            var kind = StudioJson.AsString(StudioJson.Get(step, "kind"))!;
            var next = StudioJson.Get(step, "next");
            var path = "flow." + id + ".next";
            foreach (var outcome in StudioJson.Keys(next).Where(key => !StudioStepKinds.Outcomes[kind].Contains(key)))
                result.AddError(StudioIssueCodes.UnknownOutcome, StudioJson.ChildPath(path, outcome));
            // Only the default arrow must be drawn; camera_lost falls back to Start.
            foreach (var outcome in StudioStepKinds.Outcomes[kind])
            {
                var target = StudioJson.AsString(StudioJson.Get(next, outcome));
                if (target is null)
                {
                    if (outcome == "default") result.AddError(StudioIssueCodes.NextMissing, StudioJson.ChildPath(path, outcome));
                }
                else if (!byId.ContainsKey(target))
                    result.AddError(StudioIssueCodes.NextUnknownStep, StudioJson.ChildPath(path, outcome));
                else if (kind == "thank_you" && target != start)
                    result.AddError(StudioIssueCodes.MustReturnToStart, StudioJson.ChildPath(path, outcome));
            }
        }
        if (!result.Passed) return default;

        // The default arrows from Start must come back to Start without going round elsewhere.
        var seen = new HashSet<string>(StringComparer.Ordinal) { start };
        for (var at = Default(byId[start]); at != start; at = Default(byId[at]))
        {
            if (!seen.Add(at))
            {
                result.AddError(StudioIssueCodes.FlowCycle, "flow." + at);
                break;
            }
        }
        var reached = Reach(byId, start);
        foreach (var id in byId.Keys.Where(id => !reached.Contains(id)))
            result.AddError(StudioIssueCodes.StepUnreachable, "flow." + id);

        var takePhotos = byId.Values.First(step => StudioJson.IsText(StudioJson.Get(step, "kind"), "take_photos"));
        var settings = StudioJson.Get(takePhotos, "settings");
        var mode = StudioJson.Get(settings, "mode");
        if (!StudioJson.IsAbsent(mode) && !StudioJson.IsOneOf(StudioTakeModes.All, mode))
            result.AddError(StudioIssueCodes.InvalidValue, "flow.take_photos.mode");
        if (StudioJson.IsText(mode, "gif") && StudioJson.IsWholeNumber(StudioJson.Get(settings, "photos"), out var photos)
            && photos < StudioFormats.GifMinPhotos)
            result.AddError(StudioIssueCodes.GifNeedsTwoPhotos, "flow.take_photos.photos");
        return takePhotos;
    }

    private static string Default(JsonElement step) => StudioJson.AsString(StudioJson.Get(StudioJson.Get(step, "next"), "default"))!;

    private static HashSet<string> Reach(Dictionary<string, JsonElement> byId, string start)
    {
        var reached = new HashSet<string>(StringComparer.Ordinal) { start };
        var queue = new Queue<string>([start]);
        while (queue.TryDequeue(out var id))
        {
            var next = StudioJson.Get(byId[id], "next");
            foreach (var key in StudioJson.Keys(next))
            {
                if (StudioJson.AsString(StudioJson.Get(next, key)) is { } target && byId.ContainsKey(target) && reached.Add(target))
                    queue.Enqueue(target);
            }
        }
        return reached;
    }

    /// <summary>Checks the print's photo windows; how many it has.</summary>
    private static int CheckPrint(JsonElement print, JsonElement takePhotos, StudioCheckResult result)
    {
        var artboard = StudioJson.AsString(StudioJson.Get(print, "artboard"));
        if (artboard is null || !StudioArtboards.PrintOrOverlay.Contains(artboard, StringComparer.Ordinal))
            result.AddError(StudioIssueCodes.ArtboardMismatch, "print.artboard");
        var elements = StudioJson.Get(print, "elements");
        if (elements.ValueKind != JsonValueKind.Array)
        {
            result.AddError(StudioIssueCodes.InvalidValue, "print.elements");
            return 0;
        }

        var shots = new List<int>();
        foreach (var element in elements.EnumerateArray())
        {
            // Reserved types aside, every element is a photo window with its shot number.
            if (StudioJson.IsOneOf(["image", "text", "button", "smart"], StudioJson.Get(element, "type"))) continue;
            if (StudioJson.IsWholeNumber(StudioJson.Get(element, "shot"), out var shot)) shots.Add((int)shot);
            else result.AddError(StudioIssueCodes.InvalidValue, "print.elements.shot");
        }
        var mode = StudioJson.AsString(StudioJson.Get(StudioJson.Get(takePhotos, "settings"), "mode")) ?? "photos";
        if (shots.Count == 0 && StudioTakeModes.TakesPrint(mode))
            result.AddError(StudioIssueCodes.PhotoWindowMissing, "print.elements");
        // Shots run 1, 2, 3... with none left out; a shot may fill more than one window.
        var distinct = shots.Distinct().Order().ToList();
        if (distinct.Count > 0 && (distinct[0] != 1 || distinct[^1] != distinct.Count))
            result.AddError(StudioIssueCodes.PhotoWindowShotsGap, "print.elements");
        return distinct.Count;
    }

    /// <summary>Checks the screens' orientations, the start screen, and what its choose buttons set.</summary>
    private static void CheckScreens(JsonElement screens, IReadOnlyList<string> prints, StudioCheckResult result)
    {
        var orientations = StudioJson.Get(screens, "orientations");
        if (!StudioJson.IsOneOf(StudioOrientations.SetValues, orientations))
        {
            result.AddError(StudioIssueCodes.OrientationMissing, "screens.orientations");
            return;
        }
        var start = StudioJson.Get(StudioJson.Get(screens, "designs"), "start");
        foreach (var orientation in StudioOrientations.Declared(StudioJson.AsString(orientations)))
        {
            var design = StudioJson.Get(start, orientation);
            var path = "screens.start." + orientation;
            if (!StudioJson.IsRecord(design))
            {
                result.AddError(StudioIssueCodes.ScreenMissing, path);
                continue;
            }
            if (!StudioJson.IsText(StudioJson.Get(design, "artboard"), StudioArtboards.ForOrientation(orientation)))
                result.AddError(StudioIssueCodes.ArtboardMismatch, path + ".artboard");
            var elements = StudioJson.Get(design, "elements");
            if (elements.ValueKind != JsonValueKind.Array) continue;
            foreach (var button in elements.EnumerateArray().Where(element => StudioJson.IsText(StudioJson.Get(element, "action"), "choose")))
            {
                // A choice this build doesn't know fades its button rather than refusing the design.
                var sets = StudioJson.Get(button, "sets");
                var at = path + "." + StudioJson.AsString(StudioJson.Get(button, "id"));
                if (StudioJson.Keys(sets).Any(key => !StudioChoices.All.Contains(key) && !StudioJson.IsAbsent(StudioJson.Get(sets, key))))
                    result.AddError(StudioIssueCodes.UnknownChoice, at);
                if (StudioJson.AsString(StudioJson.Get(sets, "print")) is { } print && !prints.Contains(print, StringComparer.Ordinal))
                    result.AddError(StudioIssueCodes.UnknownPrint, at + ".sets.print");
            }
        }
    }
}
