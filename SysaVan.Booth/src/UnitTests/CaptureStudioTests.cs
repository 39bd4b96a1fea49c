/*
 * Exercises the studio design checks in two parts. StudioDesignResolver chooses between an event's
 * own design, the last one that passed and the built-in Classic Strip. StudioRules names the issue
 * code for each way a flow, print layout or screen set can break. Each test starts from the
 * Classic Strip preset loaded from its default folder and changes one JSON definition through
 * Edit. Check runs the version 2 rules over the four definitions, passing default and an empty
 * JSON array as the last two arguments.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging.Abstractions;
using SysaVan.Booth.Models;
using SysaVan.Booth.Services.Capture;
using SysaVan.Booth.Services.Capture.Studio;
using SysaVan.Booth.Services.Sync;

namespace SysaVan.Booth.UnitTests;

public sealed class CaptureStudioTests
{
    [Test]
    public async Task A_broken_design_falls_back_to_the_last_passing_one_then_to_Classic_Strip()
    {
        using var data = new TestData();
        // The good design is Classic Strip under the id event-design, so the resolver's answer
        // shows whether it used the event's own design or the built-in one.
        var good = ClassicStrip.Load(ClassicStrip.DefaultDirectory).Studio with { PresetId = "event-design" };
        // Pointing step 4's default next back to review breaks the flow. The fallback case below
        // asserts that the problem mentions must_return_to_start.
        var broken = good with { Flow = good.Flow with { Definition = Edit(good.Flow.Definition, flow => flow["steps"]![4]!["next"]!["default"] = "review") } };
        var manifests = new SyncManifestStore(data.Paths, NullLogger<SyncManifestStore>.Instance);
        // Writes the manifest where the store reads it, creating the event folder first so the
        // write works on a fresh data root.
        void Save(string eventId, SyncStudio studio)
        {
            Directory.CreateDirectory(manifests.GetEventDirectory(eventId));
            File.WriteAllText(Path.Combine(manifests.GetEventDirectory(eventId), SyncManifestStore.ManifestFileName), JsonSerializer.Serialize(
                new SyncManifest { EventId = eventId, Capture = new SyncCapture { Studio = studio } }, SyncJsonOptions.Default));
        }
        // The resolver gets a fixed guest display of 1920 by 1080 at 96 dpi from Display.
        using var resolver = new StudioDesignResolver(manifests, data.Paths, new Display(), NullLogger<StudioDesignResolver>.Instance, ClassicStrip.DefaultDirectory);

        Save("e1", good);
        // A passing design is used as it stands, and its answer carries no operator line.
        var own = await resolver.ResolveAsync("e1");
        Assert.That((own.Source, own.Preset?.Files.Studio.PresetId, own.OperatorLine), Is.EqualTo((StudioDesignSource.Block, "event-design", (string?)null)));

        Save("e1", broken);
        // Event e1 now holds a broken design, so the resolver falls back to the passing version it
        // resolved earlier for e1 and reports the problem.
        var last = await resolver.ResolveAsync("e1");
        Assert.That((last.Source, last.Preset?.Files.Studio.PresetId), Is.EqualTo((StudioDesignSource.LastPassing, "event-design")));
        Assert.That(last.OperatorLine, Is.EqualTo("Its screens couldn't be used, so the booth runs the last good version."));
        Assert.That(last.Problem, Does.Contain("must_return_to_start"));

        Save("e2", broken);
        // Event e2 never had a passing design, so the only fallback is the built-in classic-strip.
        var builtIn = await resolver.ResolveAsync("e2");
        Assert.That((builtIn.Source, builtIn.Preset?.Files.Studio.PresetId), Is.EqualTo((StudioDesignSource.BuiltIn, "classic-strip")));
        Assert.That(builtIn.OperatorLine, Is.EqualTo("Its screens couldn't be used, so the booth runs Classic Strip."));
    }

    /// <summary>
    /// Each entry breaks the Classic Strip flow in one way, and its index is the edit number in the
    /// test cases below. Assignments return the node they set, while the removal returns null to
    /// fit the Func type.
    /// </summary>
    private static readonly Func<JsonObject, JsonNode?>[] Breaks =
    [
        flow => flow["steps"]!.AsArray()[0]!["kind"] = "dance",
        flow => flow["steps"]!.AsArray()[1]!["id"] = "start",
        flow => flow["steps"]!.AsArray()[2]!["next"] = new JsonObject(),
        flow => flow["steps"]!.AsArray()[2]!["next"]!["default"] = "nowhere",
        flow => flow["steps"]!.AsArray()[3]!["next"]!["default"] = "get_ready",
        flow => flow["steps"]!.AsArray()[2]!["settings"] = new JsonObject { ["mode"] = "gif", ["photos"] = 1 },
        flow => flow["steps"]!.AsArray()[2]!["settings"]!["photos"] = 4,
        flow => { flow["steps"]!.AsArray().RemoveAt(0); return null; },
    ];

    [TestCase(0, StudioIssueCodes.UnknownStepKind)]
    [TestCase(1, StudioIssueCodes.DuplicateStepId)]
    [TestCase(2, StudioIssueCodes.NextMissing)]
    [TestCase(3, StudioIssueCodes.NextUnknownStep)]
    [TestCase(4, StudioIssueCodes.FlowCycle)]
    [TestCase(5, StudioIssueCodes.GifNeedsTwoPhotos)]
    [TestCase(6, StudioIssueCodes.PhotoCountMismatch)]
    [TestCase(7, StudioIssueCodes.RequiredStepMissing)]
    public void The_rules_name_what_breaks_a_flow(int edit, string code)
    {
        // The untouched preset is first confirmed to pass, so any new error code can only come
        // from the edit.
        var studio = ClassicStrip.Load(ClassicStrip.DefaultDirectory).Studio;
        Assert.That(Check(studio).Passed, Is.True);
        var result = Check(studio with { Flow = studio.Flow with { Definition = Edit(studio.Flow.Definition, Breaks[edit]) } });
        Assert.That(result.ErrorCodes, Does.Contain(code));
    }

    [Test]
    public void Print_windows_and_unknown_choices()
    {
        var studio = ClassicStrip.Load(ClassicStrip.DefaultDirectory).Studio;
        // Setting print element 2's shot to 4 must raise PhotoWindowShotsGap.
        var gap = Edit(studio.Print.Definition, print => print["elements"]![2]!["shot"] = 4);
        Assert.That(Check(studio with { Print = studio.Print with { Definition = gap } }).ErrorCodes, Does.Contain(StudioIssueCodes.PhotoWindowShotsGap));
        // A choose button setting a choice this build doesn't know fades; the design still passes.
        var faded = Edit(studio.Screens.Definition, screens => screens["designs"]!["start"]!["landscape"]!["elements"] = new JsonArray(
            new JsonObject { ["id"] = "b", ["type"] = "button", ["action"] = "choose", ["sets"] = new JsonObject { ["sticker"] = "x" } }));
        var result = Check(studio with { Screens = studio.Screens with { Definition = faded } });
        // Passed is false while PassesWithFades is true. The strict check counts the unknown
        // sticker choice, and the fading check lets it go.
        Assert.That((result.Passed, result.PassesWithFades), Is.EqualTo((false, true)));
    }

    private static StudioCheckResult Check(SyncStudio studio) => StudioRules.CheckPresetAsVersion2(studio.Flow.Definition,
        studio.Screens.Definition, studio.Print.Definition, studio.Overlay.Definition, default, JsonSerializer.SerializeToElement(Array.Empty<object>()));

    /// <summary>
    /// Parses the raw JSON into a mutable tree, applies the edit in place while ignoring its return
    /// value, and serializes the tree back. The element passed in is never changed.
    /// </summary>
    private static JsonElement Edit(JsonElement definition, Func<JsonObject, JsonNode?> edit)
    {
        var node = JsonNode.Parse(definition.GetRawText())!.AsObject();
        edit(node);
        return JsonSerializer.SerializeToElement(node);
    }

    private sealed class Display : IGuestDisplay
    {
        public GuestDisplayInfo? Read() => GuestDisplayInfo.From(1920, 1080, 96);
    }
}
