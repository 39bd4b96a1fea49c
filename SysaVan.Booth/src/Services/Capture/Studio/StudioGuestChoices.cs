using System.Buffers;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SysaVan.Booth.Services.Capture.Studio;

/// <summary>
/// StudioGuestChoices converts a stored version 1 flow and screen set into version 2.
/// Version 1 guest choice steps become choose screens with option lists, and
/// start buttons become choose buttons carrying the settings they launched with.
/// </summary>
public static class StudioGuestChoices
{
    /// <summary>
    /// ConvertedScreens lists the two guest choice screens that version 1 stored
    /// as picker screens, each with the external identifier and title its
    /// choose entry takes after conversion.
    /// </summary>
    public static readonly IReadOnlyList<ConvertedScreen> ConvertedScreens =
    [
        new("look_picker", "pick-a-look", "Pick a Look"),
        new("ai_picker", "pick-a-style", "Pick a Style"),
    ];

    /// <summary>
    /// From converts a parsed version 1 flow and screen set together, so guest
    /// choice settings survive as smart options and launch buttons. Each input
    /// is converted only when it is itself marked version 1; any other input is
    /// returned untouched.
    /// </summary>
    public static (JsonElement Flow, JsonElement Screens) From(JsonElement flow, JsonElement screens)
    {
        // The flow passed to ScreensFrom is the unconverted input, so the screens are built from
        // the version 1 picker steps and look options. Screens without a designs record are
        // returned untouched even when marked version 1.
        return (
            IsVersion1(flow) ? Element(FlowFrom(flow)) : flow,
            IsVersion1(screens) && StudioJson.IsRecord(StudioJson.Get(screens, "designs"))
                ? Element(ScreensFrom(flow, screens))
                : screens);
    }

    /// <summary>
    /// PrintFrom converts a version 1 print settings record to version 2,
    /// together with its portrait record when that is marked version 1 too.
    /// Any other input is returned untouched.
    /// </summary>
    public static JsonElement PrintFrom(JsonElement print)
    {
        if (!IsVersion1(print))
        {
            return print;
        }
        var next = Copy(print);
        // Only the version marks change; every other member of the print record and its portrait
        // is copied as is.
        next["version"] = 2;
        var portrait = StudioJson.Get(print, "portrait");
        if (IsVersion1(portrait))
        {
            var next_portrait = Copy(portrait);
            next_portrait["version"] = 2;
            next["portrait"] = next_portrait;
        }
        return Element(next);
    }

    private static bool IsVersion1(JsonElement definition) =>
        StudioJson.IsRecord(definition) && StudioFormats.VersionOf(definition) == 1;

    private static bool IsPicker(string? kind) =>
        kind is not null && StudioStepKinds.Pickers.Contains(kind, StringComparer.Ordinal);

    private static JsonObject FlowFrom(JsonElement flow)
    {
        var steps_node = StudioJson.Get(flow, "steps");
        var steps = steps_node.ValueKind == JsonValueKind.Array
            ? [.. steps_node.EnumerateArray()]
            : new List<JsonElement>();

        // Each picker's forward target inside the original flow, read before
        // anything is rewritten.
        var removed = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        foreach (var step in steps)
        {
            if (!StudioJson.IsRecord(step) ||
                !IsPicker(StudioJson.AsString(StudioJson.Get(step, "kind"))))
            {
                continue;
            }
            var id = StudioJson.AsString(StudioJson.Get(step, "id"));
            if (id is not null)
            {
                // A picker whose next is not a record, or has no default, maps to an undefined
                // target; a step pointing at it then loses that event entirely.
                removed[id] = StudioJson.Get(step, "next") is var next &&
                    StudioJson.IsRecord(next) ? StudioJson.Get(next, "default") : default;
            }
        }
        // Targets naming a removed picker are followed to that picker's own
        // target; a closed cycle among pickers stops at the repeated identifier.
        JsonElement Past(JsonElement target)
        {
            var seen = new HashSet<string>(StringComparer.Ordinal);
            // Example: a -> look_picker -> ai_picker -> review resolves to review. If two pickers
            // name each other, the loop stops when an id repeats and returns that picker's id, so
            // the result can still name a removed step.
            while (StudioJson.AsString(target) is { } id && removed.TryGetValue(id, out var through) &&
                seen.Add(id))
            {
                target = through;
            }
            return target;
        }

        var version2 = new JsonArray();
        foreach (var step in steps)
        {
            // Non-record steps are kept as they are, in place, so the step order is unchanged.
            if (!StudioJson.IsRecord(step))
            {
                version2.Add(Node(step));
                continue;
            }
            if (IsPicker(StudioJson.AsString(StudioJson.Get(step, "kind"))))
            {
                continue;
            }
            var converted = Copy(step);
            var next = StudioJson.Get(step, "next");
            if (StudioJson.IsRecord(next))
            {
                var map = new JsonObject();
                foreach (var event_name in StudioJson.Keys(next))
                {
                    var value = Past(StudioJson.Get(next, event_name));
                    // An event whose resolved target is undefined is dropped from the map rather
                    // than written as null.
                    if (value.ValueKind != JsonValueKind.Undefined)
                    {
                        map[event_name] = Node(value);
                    }
                }
                converted["next"] = map;
            }
            // Take Photos no longer carries the look list; it moves to the
            // look choice screen's options.
            var settings = StudioJson.Get(step, "settings");
            // Only a record settings holding lookOptions is rewritten; other Take Photos settings
            // are copied unchanged.
            if (StudioJson.IsText(StudioJson.Get(step, "kind"), "take_photos") &&
                StudioJson.IsRecord(settings) &&
                StudioJson.Keys(settings).Contains("lookOptions", StringComparer.Ordinal))
            {
                var remaining = Copy(settings);
                remaining.Remove("lookOptions");
                converted["settings"] = remaining;
            }
            version2.Add(converted);
        }
        var next_flow = Copy(flow);
        next_flow["version"] = 2;
        next_flow["steps"] = version2;
        return next_flow;
    }

    /// <summary>
    /// DefaultLookOptions lists the look options a new Take Photos settings
    /// record starts with.
    /// </summary>
    private static JsonArray DefaultLookOptions()
    {
        var list = new JsonArray();
        foreach (var look in new StudioTakePhotosSettings().LookOptions)
        {
            list.Add(JsonValue.Create(look));
        }
        return list;
    }

    private static FlowFacts FlowFactsOf(JsonElement flow)
    {
        // Given is false only for an absent flow. Any other flow, even an unconverted or malformed
        // one, counts as given.
        var facts = new FlowFacts(!StudioJson.IsAbsent(flow));
        var steps = StudioJson.Get(flow, "steps");
        // Facts are read only from a version 1 flow with a step array; otherwise the defaults from
        // the constructor stand.
        if (!IsVersion1(flow) || steps.ValueKind != JsonValueKind.Array)
        {
            return facts;
        }
        foreach (var step in steps.EnumerateArray())
        {
            if (!StudioJson.IsRecord(step))
            {
                continue;
            }
            var kind = StudioJson.AsString(StudioJson.Get(step, "kind"));
            if (IsPicker(kind))
            {
                // If several steps share a picker kind, the last one's settings win.
                facts.Pickers[kind!] = StudioJson.Get(step, "settings");
            }
            if (kind == "take_photos")
            {
                var options = StudioJson.Get(StudioJson.Get(step, "settings"), "lookOptions");
                // A Take Photos step without a lookOptions array resets the list to the defaults,
                // even if an earlier Take Photos step listed options.
                facts.LookOptions = options.ValueKind == JsonValueKind.Array
                    ? [.. options.EnumerateArray().Select(Node)]
                    : DefaultLookOptions();
            }
        }
        return facts;
    }

    /// <summary>
    /// StartSessions lists the session record of every start session button on
    /// the start design, across its declared orientations.
    /// </summary>
    private static List<JsonElement> StartSessions(JsonElement screens)
    {
        var found = new List<JsonElement>();
        var pair = StudioJson.Get(StudioJson.Get(screens, "designs"), "start");
        var orientations = StudioJson.Get(screens, "orientations");
        // Without a recognised orientations value no start buttons are read, so no styles are
        // pooled and the look screen cannot rely on a guest_picks session.
        if (!StudioJson.IsRecord(pair) || !StudioJson.IsOneOf(StudioOrientations.SetValues, orientations))
        {
            return found;
        }
        foreach (var key in StudioOrientations.Declared(StudioJson.AsString(orientations)))
        {
            var elements = StudioJson.Get(StudioJson.Get(pair, key), "elements");
            if (elements.ValueKind != JsonValueKind.Array)
            {
                continue;
            }
            foreach (var element in elements.EnumerateArray())
            {
                if (StudioJson.IsText(StudioJson.Get(element, "type"), "button") &&
                    StudioJson.IsText(StudioJson.Get(element, "action"), "start_session"))
                {
                    var session = StudioJson.Get(element, "session");
                    if (session.ValueKind == JsonValueKind.Object)
                    {
                        found.Add(session);
                    }
                }
            }
        }
        return found;
    }

    private static JsonObject ScreensFrom(JsonElement flow, JsonElement screens)
    {
        var facts = FlowFactsOf(flow);
        var starts = StartSessions(screens);
        var pool = new List<string>();
        // Only sessions whose ai record holds a pick key contribute styles. A fixed style on such
        // a session contributes that style alone, because SessionAiStyleIds prefers style.
        foreach (var ai in starts.Select(session => StudioJson.Get(session, "ai"))
                     .Where(ai => StudioJson.IsRecord(ai) && StudioJson.Keys(ai).Contains("pick", StringComparer.Ordinal)))
        {
            foreach (var id in SessionAiStyleIds(ai))
            {
                // The pool keeps first-seen order and drops duplicates, so the choices stay in
                // button order.
                if (!pool.Contains(id, StringComparer.Ordinal))
                {
                    pool.Add(id);
                }
            }
        }
        var takes = new JsonArray();
        // The pool is cut to the item maximum before the minimum is checked, so extra styles are
        // lost and never push the count past the limit.
        foreach (var id in pool.Take(StudioChoices.Items.Max).Select(id => JsonValue.Create(id)!))
        {
            takes.Add(id);
        }
        // A choice screen converts only when its design is truthy in every
        // declared orientation. The look screen also needs no flow at all, a
        // look picker step in the flow, or a start session that lets the guest
        // pick; the style screen needs at least the minimum number of styles.
        var version1Screens = new Dictionary<string, bool>(StringComparer.Ordinal)
        {
            ["look_picker"] = ScreensHaveStep(screens, "look_picker"),
            ["ai_picker"] = ScreensHaveStep(screens, "ai_picker"),
        };
        // The look screen is kept when no flow was supplied, since nothing then shows it unused.
        // With a flow, it needs a look picker step or a guest_picks start session.
        var withChoice = new Dictionary<string, bool>(StringComparer.Ordinal)
        {
            ["look_picker"] = version1Screens["look_picker"] &&
                              (!facts.Given ||
                               facts.Pickers.ContainsKey("look_picker") ||
                               starts.Exists(session => StudioJson.IsText(StudioJson.Get(session, "look"), "guest_picks"))),
            ["ai_picker"] = version1Screens["ai_picker"] && takes.Count >= StudioChoices.Items.Min,
        };
        var items = new Dictionary<string, JsonArray>(StringComparer.Ordinal)
        {
            ["look_picker"] = facts.LookOptions,
            ["ai_picker"] = takes,
        };

        var designs = StudioJson.Get(screens, "designs");
        var version2 = new JsonObject();
        // Picker designs are left out of designs; they reappear only as choose entries, and only
        // for screens that pass withChoice.
        foreach (var key in StudioJson.Keys(designs))
        {
            if (!IsPicker(key))
            {
                var place = key == "start" ? Place.Start : Place.Other;
                version2[key] = PairFrom(StudioJson.Get(designs, key), place, null);
            }
        }
        var choose = new JsonArray();
        // Choose entries follow the order of ConvertedScreens, not the order of the designs map.
        foreach (var screen in ConvertedScreens)
        {
            if (!withChoice[screen.Picker])
            {
                continue;
            }
            // A picker step whose settings are not a record falls back to every default below.
            var configured = facts.Pickers.TryGetValue(screen.Picker, out var config) && StudioJson.IsRecord(config)
                ? config
                : default;
            var entry = new JsonObject
            {
                ["id"] = screen.Id,
                ["title"] = screen.Title,
                ["timeoutSeconds"] = Setting(configured, "timeoutSeconds", JsonValue.Create(45)),
                ["sound"] = Setting(configured, "sound", JsonValue.Create(true)),
                ["soundAssetId"] = Setting(configured, "soundAssetId", null),
            };
            if (PairFrom(StudioJson.Get(designs, screen.Picker), screen.Picker == "look_picker" ? Place.LookPicker : Place.AiPicker, items[screen.Picker])
                is JsonObject pair)
            {
                // Orientation designs move from the pair onto the entry itself. Other pair
                // members, such as video, are not carried onto the entry.
                foreach (var key in StudioOrientations.All)
                {
                    if (pair.TryGetPropertyValue(key, out var design))
                    {
                        pair.Remove(key);
                        entry[key] = design;
                    }
                }
            }
            choose.Add(entry);
        }
        var nextScreens = Copy(screens);
        nextScreens["version"] = 2;
        nextScreens["designs"] = version2;
        nextScreens["choose"] = choose;
        return nextScreens;
    }

    /// <summary>
    /// SessionAiStyleIds lists the style identifiers a version 1 session's AI
    /// settings can pick: the fixed style alone, or else the pick list in order.
    /// </summary>
    private static List<string> SessionAiStyleIds(JsonElement ai)
    {
        // A string style wins even when a pick list is also present.
        if (StudioJson.AsString(StudioJson.Get(ai, "style")) is { } one)
        {
            return [one];
        }
        var pick = StudioJson.Get(ai, "pick");
        return pick.ValueKind != JsonValueKind.Array
            ? []
            : [.. pick.EnumerateArray().Select(StudioJson.AsString).OfType<string>()];
    }

    /// <summary>
    /// ScreensHaveStep reports whether every orientation the schema declares
    /// holds a truthy design for the screen in the version 1 designs map.
    /// </summary>
    private static bool ScreensHaveStep(JsonElement screens, string kind)
    {
        var orientations = StudioJson.Get(screens, "orientations");
        var designs = StudioJson.Get(screens, "designs");
        if (!StudioJson.IsOneOf(StudioOrientations.SetValues, orientations) ||
            !StudioJson.IsRecord(designs))
        {
            return false;
        }
        var pair = StudioJson.Get(designs, kind);
        return StudioOrientations.Declared(StudioJson.AsString(orientations))
            .All(orientation => StudioJson.IsRecord(pair) &&
                                IsTruthy(StudioJson.Get(pair, orientation)));
    }

    /// <summary>
    /// IsTruthy reports whether a version 1 design member counts as set: an
    /// object or array, a nonempty string, any number that is not zero, or
    /// true. Zero, an empty string, false, null, or an absent cell each leave
    /// the design unset.
    /// </summary>
    private static bool IsTruthy(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.Object or JsonValueKind.Array or JsonValueKind.True =>
            true,
        JsonValueKind.String =>
            value.GetRawText().Length > 2,
        JsonValueKind.Number =>
            value.TryGetDouble(out var decimal_value) && decimal_value != 0,
        _ =>
            false,
    };

    /// <summary>
    /// Setting keeps a version 1 setting as supplied, so a present null stays
    /// null; an absent setting takes the fallback.
    /// </summary>
    private static JsonNode? Setting(JsonElement settings, string key, JsonNode? fallback)
    {
        var value = StudioJson.Get(settings, key);
        return StudioJson.IsAbsent(value) ? fallback : Node(value);
    }

    private static JsonNode? PairFrom(JsonElement pair, Place place, JsonArray? items)
    {
        if (!StudioJson.IsRecord(pair))
        {
            return Node(pair);
        }
        var output = new JsonObject();
        PairInto(output, pair, place, items);
        return output;
    }

    private static void PairInto(JsonObject target, JsonElement pair, Place place, JsonArray? items, bool withVideo = true)
    {
        if (!StudioJson.IsRecord(pair))
        {
            return;
        }
        foreach (var key in StudioJson.Keys(pair))
        {
            var orientation = StudioJson.Get(pair, key);
            // Only orientation keys holding a record are converted as designs; an orientation key
            // holding anything else is copied as is.
            if (StudioOrientations.All.Contains(key, StringComparer.Ordinal) &&
                StudioJson.IsRecord(orientation))
            {
                target[key] = DesignFrom(orientation, place, items);
            }
            else if (withVideo && key == "video" && StudioJson.IsRecord(orientation))
            {
                // A video pair nests its own orientation designs; they convert
                // once, without choice items.
                var video = new JsonObject();
                // Nested video designs convert as Place.Other with no items and withVideo false,
                // so a video member inside a video pair is copied, not converted again.
                PairInto(video, orientation, Place.Other, null, false);
                target[key] = video;
            }
            else
            {
                target[key] = Node(orientation);
            }
        }
    }

    private static JsonObject DesignFrom(JsonElement design, Place place, JsonArray? items)
    {
        var output = Copy(design);
        output["version"] = 2;
        var elements = StudioJson.Get(design, "elements");
        if (elements.ValueKind == JsonValueKind.Array)
        {
            output["elements"] = new JsonArray([.. elements.EnumerateArray()
                .SelectMany(element => ElementFrom(element, place, items))]);
        }
        // Choice screens drop tapAnywhere so a tap outside an option cannot leave the screen.
        if (place is Place.LookPicker or Place.AiPicker)
        {
            output.Remove("tapAnywhere");
        }
        return output;
    }

    /// <summary>
    /// ElementFrom converts one version 1 layout element. Members version 2
    /// reads only on the elements it writes itself are dropped first. A smart
    /// option element becomes an options element on its own choice screen and
    /// is dropped on any other; launch and look buttons become choose buttons.
    /// </summary>
    private static List<JsonNode?> ElementFrom(JsonElement raw, Place place, JsonArray? items)
    {
        if (!StudioJson.IsRecord(raw))
        {
            return [Node(raw)];
        }

        var copied = Copy(raw);
        // These keys are removed before any rewrite, so a version 1 element never carries stale
        // values into fields that version 2 fills only on choose buttons and options.
        foreach (var key in _version2ElementKeys)
        {
            copied.Remove(key);
        }
        if (StudioJson.IsText(StudioJson.Get(raw, "type"), "smart"))
        {
            var option_kind = StudioJson.Get(raw, "kind");
            var matches =
                StudioJson.IsText(option_kind, "look_options") ? Place.LookPicker :
                StudioJson.IsText(option_kind, "ai_options") ? Place.AiPicker :
                (Place?)null;
            // A smart element of any other kind passes through unchanged on every screen.
            if (matches == null)
            {
                return [copied];
            }
            // An options element for the other choice is removed, so each choice screen lists only
            // its own options.
            if (matches != place)
            {
                return [];
            }
            copied["kind"] = "options";
            copied["choice"] = matches == Place.LookPicker ? "look" : "ai";
            // Each options element gets its own copy of the items, since a node can belong to only
            // one parent.
            copied["items"] = items?.DeepClone() ?? new JsonArray();
            return [copied];
        }
        if (!StudioJson.IsText(StudioJson.Get(raw, "type"), "button") ||
            StudioJson.AsString(StudioJson.Get(raw, "action")) is not { } action)
        {
            return [copied];
        }
        if (action == "start_session")
        {
            var session = StudioJson.Get(raw, "session");
            copied.Remove("session");
            copied["action"] = "choose";
            // A session that is not a record still yields a choose button with an empty sets
            // record.
            copied["sets"] = SetsFrom(StudioJson.IsRecord(session) ? session : default);
            return [copied];
        }
        if (action == "start")
        {
            copied["action"] = "choose";
            return [copied];
        }
        // Buttons whose action names a fixed look become choose buttons that set that look.
        if (StudioButtonActions.ChosenLook(action) is { } chosen)
        {
            copied["action"] = "choose";
            copied["sets"] = new JsonObject { ["look"] = chosen };
            return [copied];
        }
        return [copied];
    }

    private static JsonObject SetsFrom(JsonElement session)
    {
        var sets = new JsonObject();
        // A print id is kept only for modes that take a print, and only when nonempty.
        if (StudioTakeModes.TakesPrint(StudioJson.AsString(StudioJson.Get(session, "mode"))) &&
            StudioJson.AsString(StudioJson.Get(session, "printId")) is { Length: > 0 } print_id)
        {
            sets["print"] = print_id;
        }
        // guest_picks is not a fixed look; it is left unset so the choice screen decides.
        if (StudioJson.AsString(StudioJson.Get(session, "look")) is { } look && look != "guest_picks")
        {
            sets["look"] = look;
        }
        var ai = StudioJson.Get(session, "ai");
        // An ai record without a string style, such as a pick list, sets no ai value; the style
        // screen supplies it.
        if (StudioJson.IsText(ai, "off"))
        {
            sets["ai"] = "off";
        }
        else if (StudioJson.IsRecord(ai) &&
                 StudioJson.AsString(StudioJson.Get(ai, "style")) is { } style)
        {
            sets["ai"] = style;
        }
        if (StudioJson.AsString(StudioJson.Get(session, "mode")) is { } mode)
        {
            sets["mode"] = mode;
        }
        return sets;
    }

    // Building and serializing the destination documents.

    private static JsonObject Copy(JsonElement record)
    {
        var output = new JsonObject();
        foreach (var key in StudioJson.Keys(record))
        {
            output[key] = Node(StudioJson.Get(record, key));
        }
        return output;
    }

    /// <summary>
    /// Null and undefined both become a null node, so a copied member that held null stays present
    /// with a null value.
    /// </summary>
    private static JsonNode? Node(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.Object => Copy(value),
        JsonValueKind.Array => new JsonArray([.. value.EnumerateArray().Select(Node)]),
        JsonValueKind.Undefined or JsonValueKind.Null => null,
        _ => JsonValue.Create(value),
    };

    private static JsonElement Element(JsonNode? node)
    {
        var buffer = new ArrayBufferWriter<byte>();
        using (var writer = new Utf8JsonWriter(buffer))
        {
            Write(writer, node);
        }
        // The document is disposed here, so the root is cloned to outlive it.
        using var document = JsonDocument.Parse(buffer.WrittenMemory);
        return document.RootElement.Clone();
    }

    private static void Write(Utf8JsonWriter writer, JsonNode? node)
    {
        switch (node)
        {
            case null:
                writer.WriteNullValue();
                break;
            case JsonObject record:
                writer.WriteStartObject();
                foreach (var (key, value) in record)
                {
                    writer.WritePropertyName(key);
                    Write(writer, value);
                }
                writer.WriteEndObject();
                break;
            case JsonArray list:
                writer.WriteStartArray();
                foreach (var value in list)
                {
                    Write(writer, value);
                }
                writer.WriteEndArray();
                break;
            // Scalars copied from elements are written from their raw text, keeping the exact
            // number and string forms of the input without validating them again.
            case JsonValue scalar when scalar.TryGetValue<JsonElement>(out var raw):
                writer.WriteRawValue(raw.GetRawText(), skipInputValidation: true);
                break;
            default:
                node.WriteTo(writer, null);
                break;
        }
    }

    // Element members that version 2 reads only on the element kinds it
    // writes itself; copied version 1 elements lose them before conversion.
    private static readonly string[] _version2ElementKeys = ["sets", "choice", "items", "showNames"];

    private enum Place
    {
        Start,
        LookPicker,
        AiPicker,
        Other,
    }

    /// <summary>
    /// ConvertedScreen is one guest choice screen whose version 1 record at the
    /// Picker key converts to a choose entry carrying the fixed title and the
    /// screen's converted designs.
    /// </summary>
    /// <param name="Picker">The version 1 screen kind and design map key this entry converts from.</param>
    /// <param name="Id">The stable external identifier of the choose entry.</param>
    /// <param name="Title">The fixed guest-visible title.</param>
    public sealed record ConvertedScreen(string Picker, string Id, string Title);

    /// <summary>
    /// FlowFacts carries what the flow settled that the screens conversion
    /// needs: whether a flow was given at all, the settings each picker step
    /// carried, and the look options the flow listed under Take Photos.
    /// </summary>
    private sealed class FlowFacts
    {
        public FlowFacts(bool given)
        {
            Given = given;
            Pickers = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
            LookOptions = DefaultLookOptions();
        }

        public bool Given { get; }
        public Dictionary<string, JsonElement> Pickers { get; }
        public JsonArray LookOptions { get; set; }
    }
}
