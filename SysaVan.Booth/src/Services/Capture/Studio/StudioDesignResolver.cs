using System.Text.Json;
using Microsoft.Extensions.Logging;
using SysaVan.Booth.Models;
using SysaVan.Booth.Services.Sync;

namespace SysaVan.Booth.Services.Capture.Studio;

/// <summary>
/// Reads an event's Studio design, checks that this build can run it, and builds its flow, screens
/// and prints. Every design that passes is kept on disk as the event's last passing design
/// (capture-designs/{eventId}/). When the event's own design can't run, the last passing copy is
/// used, and after that the built-in Classic Strip in the event's colours.
///
/// Buttons that set a choice this build doesn't know don't refuse the event: they show faded
/// (<see cref="FadedButtons"/>) and a tap on one does nothing. A design whose screens don't fit the
/// guest display's orientation is refused with a line for the operator.
/// Singleton: resolves are serialised, so the copy on disk is never read while it is being swapped.
/// </summary>
public sealed class StudioDesignResolver : IStudioDesignResolver, IDisposable
{
    public const string CopiesFolderName = "capture-designs";

    internal const string CopyFileName = "design.json";

    internal const string CopyFilesFolderName = "files";

    /// <summary>
    /// The key in an exception's <c>Data</c> that names the stage of the read that threw, so the log
    /// line says which step failed.
    /// </summary>
    internal const string ReadStage = "SysaVan.StudioReadStage";

    /// <summary>
    /// The prefix of a copy being saved before it is swapped in. A crash mid-save leaves it —
    /// <see cref="SaveLastPassing"/> sweeps its own event's leftovers on the next save.
    /// </summary>
    private const string StagingPrefix = ".tmp-";

    private readonly ISyncManifestStore _manifests;
    private readonly IAppPaths _paths;
    private readonly IGuestDisplay _display;
    private readonly string _classicStripDirectory;
    private readonly ILogger<StudioDesignResolver> _log;
    // Serialises Resolve: the disk cache's write-then-swap and its read are a pair, and two resolves
    // racing one event's directory would read each other's half-swapped copy.
    private readonly SemaphoreSlim _gate = new(1, 1);

    public StudioDesignResolver(ISyncManifestStore manifests, IAppPaths paths, IGuestDisplay display, ILogger<StudioDesignResolver> log)
        : this(manifests, paths, display, log, ClassicStrip.DefaultDirectory) { }

    /// <summary>Where Classic Strip is read from: beside the app at run time, the solution's folder in tests.</summary>
    internal StudioDesignResolver(ISyncManifestStore manifests, IAppPaths paths, IGuestDisplay display, ILogger<StudioDesignResolver> log, string classicStripDirectory)
    {
        _manifests = manifests;
        _paths = paths;
        _display = display;
        _classicStripDirectory = classicStripDirectory;
        _log = log;
    }

    public void Dispose() => _gate.Dispose();

    /// <summary>
    /// The design the event runs: its own when it passes, the last passing copy from disk otherwise,
    /// the built-in Classic Strip at last — with the reason the event's own design wasn't used.
    /// </summary>
    public async Task<StudioDesignChoice> ResolveAsync(string eventId, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(eventId);
        // Waiting honours the token before the gate is taken, so a cancelled wait never releases a
        // gate it didn't take.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var block = await ReadBlockAsync(eventId, ct).ConfigureAwait(false);
            // The rules read documents and files off disk — off the UI thread, like the capture
            // pipeline's own file work.
            return await Task.Run(() => Resolve(eventId, block), ct).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>The event's own design only, or why it has none that can run — no fallback.</summary>
    public async Task<StudioDesignChoice> ResolveOwnAsync(string eventId, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(eventId);
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var block = await ReadBlockAsync(eventId, ct).ConfigureAwait(false);
            if (block == null)
            {
                return new StudioDesignChoice(null, StudioDesignSource.Block, null, "it has no studio block");
            }

            var checked_ = await Task.Run(() => Check(block), ct).ConfigureAwait(false);
            return new StudioDesignChoice(checked_.Preset, StudioDesignSource.Block, null, checked_.Problem);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<StudioFiles?> ReadBlockAsync(string eventId, CancellationToken ct)
    {
        try
        {
            var manifest = await _manifests.ReadAsync(eventId, ct).ConfigureAwait(false);
            return manifest == null ? null : StudioFiles.FromManifest(manifest, _manifests.GetEventDirectory(eventId));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A manifest that can't be read is not a reason to refuse the event either.
            _log.LogWarning(ex, "Capture: couldn't read the manifest of event {EventId}; its design falls back", eventId);
            return null;
        }
    }

    private StudioDesignChoice Resolve(string eventId, StudioFiles? block)
    {
        // The design the event asked for, checked by this build. A design that fails says what
        // failed — and falls through to the copy this event last ran.
        string? freshProblem = null;
        if (block == null)
        {
            freshProblem = "it has no studio block";
        }
        else
        {
            var checked_ = Check(block);
            var fresh = checked_.Preset;
            if (fresh != null)
            {
                // Only a design that passes its full check is saved, together with exactly the
                // files that check found, so the copy can be rechecked later without the event's
                // own folder.
                SaveLastPassing(eventId, block, checked_.Files);
                return ForDisplay(fresh, StudioDesignSource.Block, null, null);
            }

            freshProblem = checked_.Problem;
        }

        _log.LogWarning("Capture: event {EventId}'s design can't run ({Problem}); it falls back", eventId, freshProblem);

        // The last copy this event ran passing, with its own files.
        var lastPassing = ReadLastPassing(eventId);
        if (lastPassing != null)
        {
            // The copy is checked again because this build's rules, the display or the copied
            // files may have changed since it was saved.
            var checked_ = Check(lastPassing);
            var copy = checked_.Preset;
            if (copy != null)
            {
                return ForDisplay(copy, StudioDesignSource.LastPassing,
                    "Its screens couldn't be used, so the booth runs the last good version.", freshProblem);
            }

            _log.LogWarning("Capture: event {EventId}'s last passing copy can't run either ({Problem})",
                eventId, checked_.Problem);
        }

        // Classic Strip, in the event's colours when the event has a block.
        StudioFiles builtIn;
        try
        {
            builtIn = ClassicStrip.Load(_classicStripDirectory);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Capture: the built-in Classic Strip in {Folder} can't be read", _classicStripDirectory);
            // The operator line is the same whether Classic Strip can't be read or can't pass its
            // check; the log line tells the two apart.
            return new StudioDesignChoice(null, StudioDesignSource.BuiltIn, "Classic Strip is missing from this install.", freshProblem);
        }

        // With no block there are no event colours, so Classic Strip runs as shipped.
        var recolour = block == null ? builtIn : builtIn.WithColors(block.Studio.Colors);
        var builtInCheck = Check(recolour);
        var usable = builtInCheck.Preset;
        if (usable == null)
        {
            _log.LogError("Capture: the built-in Classic Strip can't run ({Problem})", builtInCheck.Problem);
            return new StudioDesignChoice(null, StudioDesignSource.BuiltIn, "Classic Strip is missing from this install.", freshProblem);
        }

        return ForDisplay(usable, StudioDesignSource.BuiltIn,
            "Its screens couldn't be used, so the booth runs Classic Strip.", freshProblem);
    }

    /// <summary>
    /// The choice for <paramref name="preset"/>, unless its screens support only the orientation the
    /// guest display doesn't have: then the event can't start, and the operator is told why.
    /// </summary>
    private StudioDesignChoice ForDisplay(StudioPreset preset, StudioDesignSource source, string? operatorLine, string? problem)
    {
        var wants = preset.Screens.Orientations;
        var shows = DisplayOrientation();
        // An unread display says nothing: the rule needs a fact it doesn't have, and «both» makes no claim.
        if (shows != null && wants != "both" && !string.Equals(wants, shows, StringComparison.Ordinal))
        {
            _log.LogWarning("Capture: the design's screens are {Orientations} only and the guest display is {Display}; the event can't start",
                wants, shows);
            var line = wants == "portrait"
                ? "Its screens are portrait only, and the guest screen is landscape."
                : "Its screens are landscape only, and the guest screen is portrait.";
            // The source is kept even on refusal so the caller can tell which design was refused.
            return new StudioDesignChoice(null, source, line, problem);
        }

        return new StudioDesignChoice(preset, source, operatorLine, problem);
    }

    private string? DisplayOrientation()
    {
        try
        {
            // A null reading or a throw both yield null, which ForDisplay treats as no claim about
            // orientation.
            return _display.Read()?.Orientation;
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Capture: couldn't read the guest display's orientation");
            return null;
        }
    }

    /// <summary>Reads <paramref name="files"/>' preset and checks everything it needs: the preset with its files, or the reason it can't run.</summary>
    private Checked Check(StudioFiles files)
    {
        var studio = files.Studio;
        StudioPreset preset;
        try
        {
            (var read, var failed) = ReadAsVersion2(files);
            if (read == null)
            {
                return Checked.Fails(failed);
            }

            preset = read;
        }
        catch (Exception ex)
        {
            // The stage that threw, from the throw's own data.
            var stage = ex.Data[ReadStage] as string ?? "reading it";
            _log.LogError(ex, "Capture: {Stage} threw on preset {PresetId}", stage, studio.PresetId);
            return Checked.Fails(stage + " threw");
        }

        // The field pictures must be exactly "ready", compared ordinally; any other state,
        // including null, refuses the design.
        if (!string.Equals(studio.FieldPictures, "ready", StringComparison.Ordinal))
        {
            return Checked.Fails($"its field pictures are '{studio.FieldPictures}', not ready");
        }

        // Buttons that set a choice this build doesn't know show faded instead of refusing the event.
        var faded = FadedButtons(preset);
        // Faded buttons are only logged here; they never make the check fail.
        if (faded is { Count: > 0 })
        {
            _log.LogWarning("Capture: preset {PresetId}'s buttons {Buttons} set a choice this booth doesn't know; " +
                "they show faded and a tap on one does nothing", studio.PresetId, string.Join(", ", faded));
        }

        var needs = Needs.Of(preset);
        // Needs stops at the first unreachable file or picture, so only one problem is reported at
        // a time.
        if (needs.Problem != null)
        {
            return Checked.Fails(needs.Problem);
        }

        // The countdown's pictures are kept with the copy too; whether they exist is checked when
        // the countdown runs.
        foreach (var picture in StudioCountdown.Pictures(files) ?? [])
        {
            // TryAdd keeps a design's own mapping when a countdown picture shares its logical
            // name; the countdown's files are copied without being checked here.
            needs.Files.TryAdd(picture.LogicalName, picture.Path);
        }

        return new Checked(preset, null, needs.Files);
    }

    /// <summary>
    /// Checks the studio's documents against the rules, converts them and reads the preset: the
    /// preset, or why the rules refuse it. A throw carries the stage it happened in under
    /// <see cref="ReadStage"/>.
    /// </summary>
    internal static (StudioPreset? Preset, string? Failed) ReadAsVersion2(StudioFiles files)
    {
        var studio = files.Studio;
        // The step name is set before each stage so a throw is tagged with the stage it happened
        // in.
        var step = "the Studio rules";
        try
        {
            var rules = StudioRules.CheckPresetAsVersion2(studio.Flow.Definition,
                studio.Screens.Definition, studio.Print.Definition, studio.Overlay.Definition,
                PrintIdOf(studio), NamedPrintsOf(studio));
            // Errors the rules only fade, such as unknown choices, still let the design pass.
            if (!rules.PassesWithFades)
            {
                return (null, RulesFailed(rules));
            }

            step = "the version 2 conversion";
            var (flow, screens) = StudioGuestChoices.From(studio.Flow.Definition, studio.Screens.Definition);
            var print = StudioGuestChoices.PrintFrom(studio.Print.Definition);
            var overlay = StudioGuestChoices.PrintFrom(studio.Overlay.Definition);
            var namedPrints = studio.Prints.ToDictionary(part => part.Id,
                part => StudioGuestChoices.PrintFrom(part.Definition), StringComparer.Ordinal);
            step = "the Studio reader";
            var preset = new StudioPreset(files,
                StudioReader.ReadFlow(flow), StudioReader.ReadScreens(screens),
                StudioReader.ReadDesign(print), StudioReader.ReadDesign(overlay))
            { Prints = namedPrints.ToDictionary(pair => pair.Key,
                pair => StudioReader.ReadDesign(pair.Value), StringComparer.Ordinal) };
            return (preset, null);
        }
        catch (Exception ex)
        {
            ex.Data[ReadStage] = step;
            throw;
        }
    }

    /// <summary>The studio's print id as the rules read it: its stored id, or an undefined element when it has none.</summary>
    private static JsonElement PrintIdOf(SyncStudio studio)
    {
        // An empty or missing id becomes an undefined JsonElement, which the rules read as no
        // print id rather than an empty string.
        return string.IsNullOrEmpty(studio.Print.Id) ? default : JsonSerializer.SerializeToElement(studio.Print.Id);
    }

    /// <summary>The studio's extra prints as the rules see them: each id with its document as stored.</summary>
    private static JsonElement NamedPrintsOf(SyncStudio studio) => JsonSerializer.SerializeToElement(
        studio.Prints.Select(part => new NamedPrint(part.Id, part.Definition)).ToList());

    private static string RulesFailed(StudioCheckResult rules)
    {
        // Unknown choices are left out because they fade buttons rather than refuse; at most three
        // errors are listed to keep the log and operator line short.
        var lead = string.Join(", ", rules.Errors.Where(issue => issue.Code != "unknown_choice")
            .Take(3).Select(issue => $"{issue.Code} at '{issue.Path}'"));
        return "the rules failed: " + lead;
    }

    /// <summary>
    /// The ids of the buttons on the start and choose screens that set a choice this build doesn't
    /// know; they show faded.
    /// </summary>
    internal static IReadOnlyList<string>? FadedButtons(StudioPreset preset)
    {
        var screens = preset.Screens;
        IEnumerable<StudioDesign> designs =
        [
            ..StudioOrientations.All.Select(orientation => screens.Design("start", orientation)),
            ..screens.Choose.SelectMany(screen => new[] { screen.Landscape, screen.Portrait }),
        ];
        // OfType drops the null designs for orientations a start screen doesn't define; Distinct
        // keeps a button shown on both orientations to one entry.
        return designs.OfType<StudioDesign>()
            .SelectMany(design => design.Elements)
            .OfType<StudioButtonElement>()
            .Where(button => button.Sets?.Unknown ?? false)
            .Select(button => button.Id)
            .Distinct(StringComparer.Ordinal)
            .ToList();
    }

    #region The last passing copy

    private string CopiesRoot => Path.Combine(_paths.DataDirectory, CopiesFolderName);

    /// <summary>Saves the passing design over the event's copy — a failure losing one copy is not a reason to refuse the event.</summary>
    private void SaveLastPassing(string eventId, StudioFiles block, IReadOnlyDictionary<string, string> files)
    {
        var staging = Path.Combine(CopiesRoot, $"{StagingPrefix}{eventId}-{Guid.NewGuid():N}");
        try
        {
            var live = Path.Combine(CopiesRoot, eventId);

            // File names: a sequence prefix keeps two logical names that sanitise to one name apart.
            var names = new SortedDictionary<string, string>(StringComparer.Ordinal);
            // Ordinal ordering keeps the saved document byte-for-byte stable between saves of the
            // same design, so an unchanged design is recognised and not rewritten.
            foreach (var (logicalName, sourcePath) in files.OrderBy(file => file.Key, StringComparer.Ordinal))
            {
                // Names are numbered in key order, so "logo.png" under two logical names becomes
                // "files/000-logo.png" and "files/001-logo.png"; the same set of names always
                // gives the same paths, which lets IsSaved compare bytes.
                names[logicalName] = $"{CopyFilesFolderName}/{names.Count:D3}-{Path.GetFileName(sourcePath)}";
            }

            var json = JsonSerializer.SerializeToUtf8Bytes(
                new SavedCopy(block.Studio, names), SyncJsonOptions.Default);

            // The copy on disk already holds this design and its files: nothing to rewrite.
            if (IsSaved(live, json, names.Values))
            {
                return;
            }

            Directory.CreateDirectory(CopiesRoot);
            // Only this event's leftovers are swept, matched by the "{prefix}{eventId}-" pattern;
            // another event's save in progress is never touched because resolves are serialised.
            foreach (var leftover in Directory.EnumerateDirectories(CopiesRoot, StagingPrefix + eventId + "-*"))
            {
                TryDelete(leftover);
            }

            Directory.CreateDirectory(Path.Combine(staging, CopyFilesFolderName));
            foreach (var (logicalName, relativePath) in names)
            {
                File.Copy(files[logicalName], Path.Combine(staging, relativePath));
            }

            File.WriteAllBytes(Path.Combine(staging, CopyFileName), json);
            // The document is written last, so a staging folder that reached the swap always holds
            // every file the document lists.
            Replace(staging, live);
            _log.LogInformation("Capture: saved preset {PresetId} as event {EventId}'s last passing design",
                block.Studio.PresetId, eventId);
        }
        catch (Exception ex)
        {
            // Covers a failure at any step, including the swap; the old copy is put back by
            // Replace, so the event keeps what it had.
            TryDelete(staging);
            _log.LogWarning(ex, "Capture: couldn't save event {EventId}'s design as its last passing copy", eventId);
        }
    }

    /// <summary>Whether <paramref name="live"/> is already the cache's copy of these bytes and files.</summary>
    private static bool IsSaved(string live, byte[] json, IEnumerable<string> relativePaths)
    {
        var document = Path.Combine(live, CopyFileName);
        return File.Exists(document)
            && File.ReadAllBytes(document).AsSpan().SequenceEqual(json)
            && relativePaths.All(relativePath => File.Exists(Path.Combine(live, relativePath)));
    }

    /// <summary>Moves <paramref name="staging"/> over <paramref name="live"/>: the old copy goes first, and comes back if the move doesn't take.</summary>
    private static void Replace(string staging, string live)
    {
        if (!Directory.Exists(live))
        {
            Directory.Move(staging, live);
            return;
        }

        var old = staging + "-old";
        // Directory.Move cannot overwrite an existing folder, so the live copy is moved aside
        // before the staging copy takes its name.
        Directory.Move(live, old);
        try
        {
            Directory.Move(staging, live);
        }
        catch
        {
            // Puts the old copy back: an event left with nothing to fall back on is worse than a
            // stale copy.
            try { Directory.Move(old, live); } catch { /* reported with the save's own failure */ }
            // Rethrows so SaveLastPassing logs the failure and removes the staging folder.
            throw;
        }

        // Deleting the old copy only after the move succeeds means a crash here leaves a "-old"
        // folder that matches the staging pattern and is swept on the next save.
        TryDelete(old);
    }

    /// <summary>The event's last passing design from disk, or null when it has none or the copy can't be read.</summary>
    private StudioFiles? ReadLastPassing(string eventId)
    {
        var folder = Path.Combine(CopiesRoot, eventId);
        var metadata = Path.Combine(folder, CopyFileName);
        try
        {
            if (!File.Exists(metadata))
            {
                return null;
            }

            var copy = JsonSerializer.Deserialize<SavedCopy>(File.ReadAllBytes(metadata), SyncJsonOptions.Default);
            // A document missing either part is treated as no copy at all rather than a failure.
            return copy?.Studio == null || copy.Files == null
                ? null
                : new StudioFiles(copy.Studio, folder, copy.Files);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            _log.LogWarning(ex, "Capture: event {EventId}'s last passing copy can't be read", eventId);
            return null;
        }
    }

    private static void TryDelete(string directory)
    {
        try
        {
            if (Directory.Exists(directory))
            {
                Directory.Delete(directory, true);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A leftover the next save's cleanup sweeps again.
        }
    }

    // The studio block and which files were copied at which path.
    private sealed record SavedCopy(
        [property: System.Text.Json.Serialization.JsonPropertyName("studio")] SyncStudio Studio,
        [property: System.Text.Json.Serialization.JsonPropertyName("files")] IReadOnlyDictionary<string, string> Files);

    /// <summary>A named extra print as the rules read it: its id and its document as stored.</summary>
    private sealed record NamedPrint(
        [property: System.Text.Json.Serialization.JsonPropertyName("id")] string Id,
        [property: System.Text.Json.Serialization.JsonPropertyName("definition"),
         System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
        JsonElement Definition);

    #endregion

    /// <summary>What a design check concluded: the reading, or why it can't run.</summary>
    private sealed record Checked(StudioPreset? Preset, string? Problem, IReadOnlyDictionary<string, string> Files)
    {
        /// <summary>
        /// A failed check reaches no files, so nothing is saved from it.
        /// </summary>
        public static Checked Fails(string problem) => new(null, problem, NoFiles);

        private static readonly IReadOnlyDictionary<string, string> NoFiles = new Dictionary<string, string>();
    }

    /// <summary>
    /// What a preset reaches: the files its designs name and the pictures their elements need,
    /// or the first thing that can't be reached.
    /// </summary>
    internal sealed class Needs
    {
        public Dictionary<string, string> Files { get; } = new(StringComparer.Ordinal);

        private Needs(StudioFiles files)
        {
            _files = files;
            foreach (var picture in files.Studio.Pictures)
            {
                // TryAdd keeps the first picture listed for a key; later duplicates are ignored.
                _pictures.TryAdd(new StudioPictureKey(
                    picture.DesignType, picture.DesignId, picture.ElementId, picture.Variant), picture);
            }
        }

        private readonly StudioFiles _files;
        private readonly Dictionary<StudioPictureKey, SyncStudioPicture> _pictures = new();

        /// <summary>Every file and picture <paramref name="preset"/> would reach.</summary>
        public static Needs Of(StudioPreset preset)
        {
            var studio = preset.Files.Studio;
            var needs = new Needs(preset.Files);

            // A step's own sound.
            foreach (var step in preset.Flow.Steps)
            {
                if (step.Settings.SoundAssetId is { } asset)
                {
                    needs.File(StudioFiles.AssetName(asset));
                }
            }

            // A choose screen's own sound.
            foreach (var screen in preset.Screens.Choose.Where(screen => screen.SoundAssetId is not null))
            {
                needs.File(StudioFiles.AssetName(screen.SoundAssetId!));
            }

            // Only declared orientations are walked, so files used only by an undeclared
            // orientation are neither required nor copied.
            foreach (var orientation in preset.Screens.DeclaredOrientations)
            {
                foreach (var screens in preset.Screens.Designs.Values)
                {
                    if (screens.For(orientation) is { } design)
                    {
                        needs.Design(design, "screens", studio.Screens, orientation);
                    }

                    // A screen's video design, under the same orientation.
                    if (screens.Video?.For(orientation) is { } video)
                    {
                        needs.Design(video, "screens", studio.Screens, orientation);
                    }
                }

                // The choose screens' own designs too.
                foreach (var screen in preset.Screens.Choose)
                {
                    if (screen.For(orientation) is { } layer)
                    {
                        needs.Design(layer, "screens", studio.Screens, orientation);
                    }
                }
            }

            // A placeholder staff photo, shared by every screen that names it.
            if (preset.Screens.Staff?.AssetId is { } staffAsset)
            {
                needs.File(StudioFiles.AssetName(staffAsset));
            }

            // The print and overlay designs, and every named extra print.
            needs.Design(preset.Print, "print", studio.Print, "print");
            needs.Design(preset.Overlay, "print", studio.Overlay, "print");
            foreach (var part in studio.Prints)
            {
                // Indexing by id assumes every stored extra print was read into the preset's
                // Prints under the same id; ReadAsVersion2 builds that map from the same list.
                needs.Design(preset.Prints[part.Id], "print", part, "print");
            }

            // The overlay's pictures for the two photo formats, only when the overlay has elements.
            if (StudioOverlay.HasElements(preset.Overlay, studio.Overlay))
            {
                needs.Picture(StudioOverlay.Key(studio.Overlay, "photo_3x2"), studio.Overlay.DesignVersion);
                needs.Picture(StudioOverlay.Key(studio.Overlay, "photo_2x3"), studio.Overlay.DesignVersion);
            }

            // The sponsor's logo.
            if (studio.SponsorLogo is { } sponsorLogo)
            {
                needs.File(sponsorLogo);
            }

            return needs;
        }

        public string? Problem { get; private set; }

        /// <summary>Walks one design's background, elements' pictures and buttons' preview images into the needs.</summary>
        public void Design(StudioDesign design, string designType, SyncStudioPart part, string variant)
        {
            if (design.Background.Type is "image" or "video")
            {
                // An image or video background without an asset id is looked up under the asset
                // name for an empty id and fails as not on disk.
                File(StudioFiles.AssetName(design.Background.AssetId ?? string.Empty));
            }

            foreach (var element in design.Elements)
            {
                switch (element)
                {
                    case StudioTextElement:
                    case StudioButtonElement:
                        // Every text element and button is drawn from its picture, which must match
                        // the design's version; some may lack one (see StudioFiles.MayLackPicture).
                        Picture(
                            new StudioPictureKey(designType, part.Id, element.Id, variant),
                            part.DesignVersion,
                            mayLack: _files.MayLackPicture(element));
                        // A button's preview images.
                        foreach (var asset in (element as StudioButtonElement)?.Preview?.AssetIds ?? [])
                        {
                            File(StudioFiles.AssetName(asset));
                        }

                        break;
                    case StudioImageElement { AssetId: { } asset }:
                        File(StudioFiles.AssetName(asset));
                        break;
                }
            }
        }

        /// <summary>Reaches <paramref name="logicalName"/> — its mapped source file, or what can't be reached.</summary>
        public void File(string logicalName)
        {
            // After the first problem every later lookup is skipped, so Problem always names the
            // first unreachable thing; a name already reached is not checked twice.
            if (Problem != null || Files.ContainsKey(logicalName))
            {
                return;
            }

            var source = _files.FileFor(logicalName);
            // A mapped file that has gone from disk fails the check, which stops a copy being
            // saved without it.
            if (source is null || !System.IO.File.Exists(source))
            {
                Problem = $"{logicalName} isn't on disk";
                return;
            }

            Files[logicalName] = source;
        }

        /// <summary>
        /// The picture an element needs, at exactly the design's version. A missing picture is a
        /// problem unless <paramref name="mayLack"/> says the element may go without one.
        /// </summary>
        public void Picture(StudioPictureKey key, int designVersion, bool mayLack = false)
        {
            if (Problem != null)
            {
                return;
            }

            var where = $"{key.DesignType} {key.Variant} '{key.ElementId}'";
            if (!_pictures.TryGetValue(key, out var picture))
            {
                if (!mayLack)
                {
                    Problem = $"no picture for {where}";
                }

                return;
            }

            // The picture must match the design's version exactly; an older or newer picture
            // refuses the design.
            if (picture.DesignVersion != designVersion)
            {
                Problem = $"the picture for {where} is version {picture.DesignVersion}, its design {designVersion}";
                return;
            }

            // A found, matching picture still needs its own file on disk.
            File(picture.Asset);
        }
    }
}
