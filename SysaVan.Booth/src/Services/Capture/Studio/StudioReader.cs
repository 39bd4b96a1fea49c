using System.Text.Json;

namespace SysaVan.Booth.Services.Capture.Studio;

/// <summary>
/// The Studio Reader (studio-and-flow.md § 6): the runtime's only contact
/// with stored definitions. It decodes the Studio's own records (the step
/// list, the per-pair screen set, the design per side) into plain data
/// trees; nothing else interprets a definition's shape. Decoders
/// do not know the capability sets behind `choose` values or `kind: smart`,
/// so the raw decode survives verbatim here and the authored truth is never
/// lost (§ 11).
/// </summary>
public static class StudioReader
{
    /// <summary>
    /// Decode a "booth.flow" record: the accepted and imported shape is the
    /// same. Unknown step kinds are rejected by the settings decode,
    /// attributes beyond those read are ignored.
    /// </summary>
    public static StudioFlow ReadFlow(JsonElement flow)
    {
        var version = VersionOf(flow);
        var steps = new List<StudioFlowStep>();
        // EnumerateArray throws InvalidOperationException when "steps" is not a JSON array, so a
        // flow without a step list is rejected rather than read as empty.
        foreach (var node in StudioJson.Get(flow, "steps").EnumerateArray())
        {
            var kind = StudioJson.AsString(StudioJson.Get(node, "kind"));
            var next = StudioJson.Get(node, "next");
            var route = new Dictionary<string, string>(StringComparer.Ordinal);
            // The route holds exactly the outcomes listed for this kind. Any other key under
            // "next" is ignored, and each listed outcome is read even when the record leaves it
            // out.
            foreach (var outcome in StudioStepKinds.Outcomes[kind])
            {
                route[outcome] = StudioJson.AsString(StudioJson.Get(next, outcome));
            }
            // Settings are decoded with the flow's own version, so a v1 flow never reads the
            // v2-only take-photos fields.
            steps.Add(new StudioFlowStep(StudioJson.AsString(StudioJson.Get(node, "id")), kind, ReadSettings(kind, StudioJson.Get(node, "settings"), version), route));
        }
        return new StudioFlow(version, steps);
    }

    /// <summary>
    /// Decode the per-pair screen set: each side's artboard, its background,
    /// and its ordered elements, plus the look chooser screens and the staff
    /// button. A null or absent background is shown, not repaired.
    /// </summary>
    public static StudioScreens ReadScreens(JsonElement screens)
    {
        var version = VersionOf(screens);
        var designs = StudioJson.Get(screens, "designs");
        var decoded = new Dictionary<string, StudioScreenPair>(StringComparer.Ordinal);
        foreach (var key in StudioJson.Keys(designs))
        {
            var pair = StudioJson.Get(designs, key);
            var background = StudioJson.Get(pair, "video");
            // The "video" background is read with the same landscape/portrait shape as the pair
            // itself. The with-expression then replaces only Video on the decoded pair.
            decoded[key] = ReadPair(pair) with
            {
                Video = StudioJson.IsAbsent(background) ? null : ReadPair(background)
            };
        }
        // The chooser list is never null. At v1 it is always empty, whatever the record holds
        // under "choose".
        return new StudioScreens(version, StudioJson.AsString(StudioJson.Get(screens, "orientations")), decoded)
        {
            // A baseline record (v1) carries no chooser screens.
            Choose = version == 1 ? new List<StudioChooseScreen>() : ReadChooseScreens(StudioJson.Get(screens, "choose")),
            Staff = ReadStaff(StudioJson.Get(screens, "staff"))
        };
    }

    /// <summary>
    /// Decode one side's design: its artboard, its background, its elements
    /// in storage order. Reserved type keys decode as their named variants,
    /// every other element as a photo window.
    /// </summary>
    public static StudioDesign ReadDesign(JsonElement design)
    {
        var version = VersionOf(design);
        var elements = new List<StudioElement>();
        foreach (var element in StudioJson.Get(design, "elements").EnumerateArray())
        {
            elements.Add(ReadElement(element, version));
        }
        return new StudioDesign(version, StudioJson.AsString(StudioJson.Get(design, "artboard")), ReadBackground(StudioJson.Get(design, "background")), elements, StudioJson.AsString(StudioJson.Get(design, "tapAnywhere")));
    }

    /// <summary>
    /// Read a definition's format version; a record without one is the
    /// baseline (1).
    /// </summary>
    private static int VersionOf(JsonElement definition)
    {
        // Every decoded record is stamped with this version, and the reader branches on it only as
        // v1 versus anything later.
        return StudioFormats.VersionOf(definition) ?? 1;
    }

    private static StudioDesign? ReadOptional(JsonElement design)
    {
        // An absent side decodes as null, so a pair may carry only one orientation.
        return StudioJson.IsAbsent(design) ? null : ReadDesign(design);
    }

    private static StudioScreenPair ReadPair(JsonElement pair)
    {
        return new StudioScreenPair(ReadOptional(StudioJson.Get(pair, "landscape")), ReadOptional(StudioJson.Get(pair, "portrait")));
    }

    // A non-array record carries no chooser screens.
    private static List<StudioChooseScreen> ReadChooseScreens(JsonElement choose)
    {
        var screens = new List<StudioChooseScreen>();
        if (choose.ValueKind != JsonValueKind.Array)
        {
            // "choose" holding an object, text or number decodes as no screens, not as an error.
            return screens;
        }
        foreach (var screen in choose.EnumerateArray())
        {
            screens.Add(new StudioChooseScreen(
                StudioJson.AsString(StudioJson.Get(screen, "id")),
                StudioJson.AsString(StudioJson.Get(screen, "title")),
                Int(screen, "timeoutSeconds", 45),
                Bool(screen, "sound", true),
                Text(screen, "soundAssetId", null),
                ReadOptional(StudioJson.Get(screen, "landscape")),
                ReadOptional(StudioJson.Get(screen, "portrait"))));
        }
        return screens;
    }

    // Unlike the chooser, the staff button decodes as authored at every
    // version.
    private static StudioStaffButton? ReadStaff(JsonElement staff)
    {
        return StudioJson.IsAbsent(staff)
            ? null
            : new StudioStaffButton(
                ReadOptionalBox(StudioJson.Get(staff, "landscape")),
                ReadOptionalBox(StudioJson.Get(staff, "portrait")),
                Number(staff, "opacity") ?? default,
                StudioJson.AsString(StudioJson.Get(staff, "assetId")));
    }

    private static StudioStepSettings ReadSettings(string kind, JsonElement settings, int version)
    {
        StudioStepSettings decoded = kind switch
        {
            "start" => ReadStart(settings),
            "disclaimer" => new StudioDisclaimerSettings(),
            "look_picker" => ReadLookPicker(settings),
            "ai_picker" => ReadAiPicker(settings),
            "get_ready" => ReadGetReady(settings),
            "take_photos" => ReadTakePhotos(settings, version),
            "review" => ReadReview(settings),
            "share" => ReadShare(settings),
            "thank_you" => ReadThankYou(settings),
            _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "Not a step kind this version knows.")
        };
        // Sound and SoundAssetId are laid over every kind's decoded record in one place, after the
        // kind-specific read. The fallback is whatever that kind's record already holds, so an
        // absent key keeps the per-kind default rather than a shared one.
        return decoded with
        {
            Sound = Bool(settings, "sound", decoded.Sound),
            SoundAssetId = Text(settings, "soundAssetId", decoded.SoundAssetId)
        };
    }

    // The start step's idle reset: how long an unattended Ready screen
    // survives; a record that does not carry it keeps the default.
    private static StudioStartSettings ReadStart(JsonElement settings)
    {
        var defaults = new StudioStartSettings();
        // Only idleSeconds is read for the start step. Every other start setting keeps its
        // platform default.
        return defaults with { IdleSeconds = Int(settings, "idleSeconds", defaults.IdleSeconds) };
    }

    // The decoder's platform default stands where a record carries no
    // timeout.
    private static StudioLookPickerSettings ReadLookPicker(JsonElement settings)
    {
        var defaults = new StudioLookPickerSettings();
        // A timeout of 0 or less is kept as authored. Only an absent value takes the default.
        return defaults with { TimeoutSeconds = Int(settings, "timeoutSeconds", defaults.TimeoutSeconds) };
    }

    // Same timeout rule as the look picker above.
    private static StudioAiPickerSettings ReadAiPicker(JsonElement settings)
    {
        var defaults = new StudioAiPickerSettings();
        return defaults with { TimeoutSeconds = Int(settings, "timeoutSeconds", defaults.TimeoutSeconds) };
    }

    private static StudioGetReadySettings ReadGetReady(JsonElement settings)
    {
        var defaults = new StudioGetReadySettings();
        return defaults with { Seconds = Int(settings, "seconds", defaults.Seconds) };
    }

    // A record not carrying a knob decodes at the platform default. At v1
    // the pick-four list (lookOptions) is no Studio field at all.
    private static StudioTakePhotosSettings ReadTakePhotos(JsonElement settings, int version)
    {
        var defaults = new StudioTakePhotosSettings();
        var photos = StudioJson.Get(settings, "photos");
        var retakes = StudioJson.Get(settings, "retakes");
        // At v1 the stored "lookOptions" key is never consulted, even if present.
        var authoredLookOptions = version == 1
            ? default
            : StudioJson.Get(settings, "lookOptions");
        return defaults with
        {
            Mode = Text(settings, "mode", defaults.Mode),
            // "layout" leaves the photo count to the layout.
            Photos = StudioJson.IsAbsent(photos)
                ? defaults.Photos
                : StudioJson.IsText(photos, "layout") ? null : (int?)photos.GetDouble(),
            CountdownSeconds = Int(settings, "countdownSeconds", defaults.CountdownSeconds),
            CountdownStyle = Text(settings, "countdownStyle", defaults.CountdownStyle),
            QuickViewSeconds = Int(settings, "quickViewSeconds", defaults.QuickViewSeconds),
            Mirror = Bool(settings, "mirror", defaults.Mirror),
            Look = Text(settings, "look", defaults.Look),
            LookOptions = StudioJson.IsAbsent(authoredLookOptions)
                ? defaults.LookOptions
                : [.. authoredLookOptions.EnumerateArray().Select(look => StudioJson.AsString(look))],
            GlamStrength = Int(settings, "glamStrength", defaults.GlamStrength),
            GifFrameMs = Int(settings, "gifFrameMs", defaults.GifFrameMs),
            // null is the user's unlimited retake count, not an absent value.
            Retakes = StudioJson.IsAbsent(retakes) ? defaults.Retakes : StudioJson.IsText(retakes, "unlimited") ? null : (int?)retakes.GetDouble(),
            CameraSounds = Bool(settings, "cameraSounds", defaults.CameraSounds),
            VideoSeconds = Int(settings, "videoSeconds", defaults.VideoSeconds),
            VideoSound = Bool(settings, "videoSound", defaults.VideoSound),
            SlowmoSeconds = Int(settings, "slowmoSeconds", defaults.SlowmoSeconds)
        };
    }

    private static StudioReviewSettings ReadReview(JsonElement settings)
    {
        var defaults = new StudioReviewSettings();
        return defaults with { Seconds = Int(settings, "seconds", defaults.Seconds) };
    }

    // The share record carries timeoutSeconds and copiesMax plus the shared
    // sound pair; each absent key keeps its default.
    private static StudioShareSettings ReadShare(JsonElement settings)
    {
        var defaults = new StudioShareSettings();
        return defaults with
        {
            TimeoutSeconds = Int(settings, "timeoutSeconds", defaults.TimeoutSeconds),
            CopiesMax = Int(settings, "copiesMax", defaults.CopiesMax)
        };
    }

    // The whole-second end countdown.
    private static StudioThankYouSettings ReadThankYou(JsonElement settings)
    {
        var defaults = new StudioThankYouSettings();
        return defaults with { Seconds = Int(settings, "seconds", defaults.Seconds) };
    }

    private static StudioBackground ReadBackground(JsonElement background)
    {
        var type = StudioJson.AsString(StudioJson.Get(background, "type"));
        // Color is read only for type "color", and the asset id only for "image" or "video". Any
        // other type keeps just its type string.
        var color = type == "color" ? StudioJson.AsString(StudioJson.Get(background, "color")) : null;
        var hasAsset = type is "image" or "video";
        return new StudioBackground(type, color, hasAsset ? StudioJson.AsString(StudioJson.Get(background, "assetId")) : null);
    }

    private static StudioElement ReadElement(JsonElement element, int version)
    {
        var id = StudioJson.AsString(StudioJson.Get(element, "id"));
        var box = ReadBox(element);
        // An element without an opacity is fully opaque (1), and one without a rotation is
        // unrotated (0).
        var opacity = Number(element, "opacity") ?? 1d;
        var rotation = Number(element, "rotation") ?? 0d;
        // A missing or null "anchor" is the same stored default; the reader
        // does not invent "left".
        var anchor = StudioJson.AsString(StudioJson.Get(element, "anchor"));
        // Only "image", "text", "button" and "smart" are reserved. Any other type, including a
        // missing one, becomes a photo window and must then carry a numeric "shot".
        return StudioJson.AsString(StudioJson.Get(element, "type")) switch
        {
            "image" => new StudioImageElement
            {
                Id = id, Box = box, Opacity = opacity, Rotation = rotation, Anchor = anchor,
                AssetId = StudioJson.AsString(StudioJson.Get(element, "assetId")),
                Field = StudioJson.AsString(StudioJson.Get(element, "field"))
            },
            "text" => new StudioTextElement
            {
                Id = id, Box = box, Opacity = opacity, Rotation = rotation, Anchor = anchor,
                Content = StudioJson.AsString(StudioJson.Get(element, "content")), Font = ReadFont(StudioJson.Get(element, "font")),
                Size = Number(element, "size") ?? throw new KeyNotFoundException("text element without size"),
                Color = StudioJson.AsString(StudioJson.Get(element, "color")), Align = StudioJson.AsString(StudioJson.Get(element, "align")),
                LetterSpacing = Number(element, "letterSpacing") ?? 0d,
                LineHeight = Number(element, "lineHeight") ?? 1.2
            },
            "button" => new StudioButtonElement
            {
                Id = id, Box = box, Opacity = opacity, Rotation = rotation, Anchor = anchor,
                Action = StudioJson.AsString(StudioJson.Get(element, "action")), Label = StudioJson.AsString(StudioJson.Get(element, "label")),
                Font = ReadFont(StudioJson.Get(element, "font")), Size = Number(element, "size"),
                Fill = StudioJson.AsString(StudioJson.Get(element, "fill")), TextColor = StudioJson.AsString(StudioJson.Get(element, "textColor")),
                Radius = Number(element, "radius"), ImageAssetId = StudioJson.AsString(StudioJson.Get(element, "imageAssetId")),
                Touch = ReadOptionalBox(StudioJson.Get(element, "touch")),
                // The baseline never wrote the session payload, so a v1
                // record carries no session intent.
                Session = version == 1 ? null : ReadSession(StudioJson.Get(element, "session")),
                // choose's capability sets are version-2 leaves: the
                // baseline never wrote them. Decoders do not know the
                // capability sets, so this raw decode is exactly what
                // survives verbatim for the authoring validator.
                Sets = version != 1 && StudioJson.IsText(StudioJson.Get(element, "action"), "choose") ? ReadSets(StudioJson.Get(element, "sets")) : null,
                // the look-stack preview pages of a choose button
                Preview = ReadPreview(StudioJson.Get(element, "preview"))
            },
            "smart" => StudioJson.IsText(StudioJson.Get(element, "kind"), "options")
                ? new StudioSmartElement { Id = id, Box = box, Opacity = opacity, Rotation = rotation, Anchor = anchor, Kind = StudioJson.AsString(StudioJson.Get(element, "kind")), Choice = StudioJson.AsString(StudioJson.Get(element, "choice")), Items = [.. StudioJson.Get(element, "items").EnumerateArray().Select(item => StudioJson.AsString(item))], ShowNames = Bool(element, "showNames", true) }
                : new StudioSmartElement { Id = id, Box = box, Opacity = opacity, Rotation = rotation, Anchor = anchor, Kind = StudioJson.AsString(StudioJson.Get(element, "kind")), Choice = null, Items = [], ShowNames = true },
            _ => new StudioPhotoWindowElement { Id = id, Box = box, Opacity = opacity, Rotation = rotation, Anchor = anchor, Shot = (int)StudioJson.Get(element, "shot").GetDouble() }
        };
    }

    private static StudioStartSession? ReadSession(JsonElement session)
    {
        return StudioJson.IsAbsent(session) ? null : new StudioStartSession(
            StudioJson.AsString(StudioJson.Get(session, "mode")),
            StudioJson.AsString(StudioJson.Get(session, "printId")),
            StudioJson.AsString(StudioJson.Get(session, "look")),
            ReadSessionAi(StudioJson.Get(session, "ai")));
    }

    // The session's optional `ai` value: absent is no intent record; "off"
    // is the authored "no ai this session"; a record with a pick list or a
    // style is the picked prompt intent (pick outranks style, and a record
    // with neither is malformed -> no intent).
    private static StudioSessionAi? ReadSessionAi(JsonElement ai)
    {
        if (StudioJson.IsAbsent(ai))
        {
            return null;
        }
        // "off" is tested before the object check, because it is the one non-object value that
        // carries an intent.
        if (StudioJson.AsString(ai) == "off")
        {
            return StudioSessionAi.Off;
        }
        if (ai.ValueKind != JsonValueKind.Object)
        {
            return null;
        }
        var pick = StudioJson.Get(ai, "pick");
        // A pick array wins even when empty or when a style is also present. Style is only read
        // when there is no array.
        if (pick.ValueKind == JsonValueKind.Array)
        {
            // Readers are tolerant (§6): only usable string ids survive.
            return new StudioSessionAi(null, [.. pick.EnumerateArray().Select(id => StudioJson.AsString(id)).OfType<string>()]);
        }
        var style = StudioJson.AsString(StudioJson.Get(ai, "style"));
        return style is null ? null : new StudioSessionAi(style, null);
    }

    // Kept verbatim for the authoring validator: an absent record is the
    // empty sets value, never a repaired one.
    private static StudioChoiceSets ReadSets(JsonElement sets)
    {
        return StudioJson.IsAbsent(sets)
            ? StudioChoiceSets.None
            : new StudioChoiceSets(
                StudioJson.AsString(StudioJson.Get(sets, "print")),
                StudioJson.AsString(StudioJson.Get(sets, "look")),
                StudioJson.AsString(StudioJson.Get(sets, "ai")),
                StudioJson.AsString(StudioJson.Get(sets, "mode")),
                StudioJson.AsString(StudioJson.Get(sets, "video")))
            {
                // Any carried key outside the closed five is unknown markup.
                Unknown = StudioJson.Keys(sets).Any(key => !StudioChoices.All.Contains(key, StringComparer.Ordinal) && !StudioJson.IsAbsent(StudioJson.Get(sets, key)))
            };
    }

    // The look-stack preview's reader: a missing key is null (the old flat
    // look-strip), a present key yields the slot rows exactly as authored,
    // trailing null slots preserved in place; a present preview without
    // asset ids is an empty slot list.
    private static StudioButtonPreview? ReadPreview(JsonElement preview)
    {
        if (StudioJson.IsAbsent(preview))
        {
            return null;
        }
        var slots = StudioJson.Get(preview, "assetIds");
        // GetString returns null for a JSON null, so null slots keep their place; [null, "x",
        // null] stays three slots. A number or object slot makes GetString throw. Each slot must
        // be a string or null.
        return new StudioButtonPreview([.. StudioJson.IsAbsent(slots) ? [] : slots.EnumerateArray().Select(id => id.GetString()).ToList()]);
    }

    private static StudioBox ReadBox(JsonElement box)
    {
        // Value throws InvalidOperationException when a coordinate is absent, so every box needs
        // all four of x, y, w and h.
        return new StudioBox(Number(box, "x").Value, Number(box, "y").Value,
            Number(box, "w").Value, Number(box, "h").Value);
    }

    private static StudioBox? ReadOptionalBox(JsonElement box)
    {
        return StudioJson.IsAbsent(box) ? null : ReadBox(box);
    }

    private static StudioFont? ReadFont(JsonElement font)
    {
        return StudioJson.IsAbsent(font) ? null : new StudioFont(StudioJson.AsString(StudioJson.Get(font, "name")), StudioJson.AsString(StudioJson.Get(font, "assetId")),
            StudioJson.AsString(StudioJson.Get(font, "weight")) ?? "regular");
    }

    private static double? Number(JsonElement record, string key)
    {
        var value = StudioJson.Get(record, key);
        // GetDouble throws when the value is present but not a JSON number; quoted numbers are not
        // accepted.
        return StudioJson.IsAbsent(value) ? null : value.GetDouble();
    }

    private static int Int(JsonElement record, string key, int fallback)
    {
        var value = StudioJson.Get(record, key);
        // The cast truncates toward zero, so 2.9 becomes 2 and -1.5 becomes -1.
        return StudioJson.IsAbsent(value) ? fallback : (int)value.GetDouble();
    }

    private static bool Bool(JsonElement record, string key, bool fallback)
    {
        var value = StudioJson.Get(record, key);
        // GetBoolean accepts only JSON true or false. A string such as "true" throws instead of
        // falling back.
        return StudioJson.IsAbsent(value) ? fallback : value.GetBoolean();
    }

    private static string? Text(JsonElement record, string key, string? fallback)
    {
        var value = StudioJson.Get(record, key);
        return StudioJson.IsAbsent(value) ? fallback : StudioJson.AsString(value);
    }
}
