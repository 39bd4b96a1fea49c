using System.Text.Json.Serialization;

namespace SysaVan.Booth.Models;

/// <summary>
/// Tethered‑camera setup that survives restarts, keyed by whatever model the camera reports — the
/// same key the browser camera settings use, so a camera configured once here reads as configured
/// in the app the same way.
/// </summary>
public sealed record CameraSettings
{
    /// <summary>Profiles keyed by camera model, ordinal-exact like the renderer's store.</summary>
    [JsonPropertyName("profiles")] public IReadOnlyDictionary<string, CameraProfile> Profiles { get; init; } =
        new Dictionary<string, CameraProfile>(StringComparer.Ordinal);

    /// <summary>
    /// The stored profile for a model, or defaults when this camera has never been set up — exactly
    /// like the browser's unknown-model fallback, so a stranger's camera behaves the same as an
    /// untouched model instead of erroring or borrowing someone else's tuning.
    /// </summary>
    public CameraProfile For(string? model) => model is not null && this.Profiles.TryGetValue(model, out var p) ? p : CameraProfile.Defaults;

    /// <summary>
    /// A new, empty, ordinal-keyed map on each access, so every model falls back to the default
    /// profile.
    /// </summary>
    public static CameraSettings Defaults => new();

    /// <summary>Profile-wise, so a map that arrived deserialized at runtime compares like one built in code.</summary>
    public bool Equals(CameraSettings? other) => other is not null && CameraProfile.SameEntries(this.Profiles, other.Profiles);

    // Record defaults are reference equality and would disagree with Equals.
    public override int GetHashCode() => this.Profiles.Count;
}

/// <summary>The ways a camera can be strapped to the booth, mirroring the renderer's mount mode.</summary>
public static class CameraMounts
{
    /// <summary>
    /// These strings are persisted in the settings file and matched ordinally. Renaming one sends
    /// saved profiles to the fallback, which means no turn and EXIF 1.
    /// </summary>
    public const string Landscape = "landscape";
    public const string PortraitGripUp = "portraitGripUp";
    /// <summary>
    /// Grip down turns 90° clockwise, which is EXIF Orientation 6. Grip up turns 270°, which is
    /// EXIF 8.
    /// </summary>
    public const string PortraitGripDown = "portraitGripDown";
    public const string UpsideDown = "upsideDown";

    /// <summary>Clockwise quarter turns that square the finished image up for the mount.</summary>
    public static int TurnOf(string? mount) => mount switch
    {
        PortraitGripUp => 270,
        PortraitGripDown => 90,
        UpsideDown => 180,
        _ => 0,
    };

    /// <summary>
    /// The EXIF Orientation tag for the mount, passed on rather than baking a turn into the pixels —
    /// so every gallery and KDP that reads EXIF rotates it back upright, which a baked turn never
    /// reaches once the file has been resized for upload.
    /// </summary>
    public static ushort ExifOf(string? mount) => TurnOf(mount) switch
    {
        90 => 6,
        180 => 3,
        270 => 8,
        _ => 1,
    };

    /// <summary>Picker order, landscape first as the default.</summary>
    public static IReadOnlyList<string> All { get; } = [Landscape, PortraitGripUp, PortraitGripDown, UpsideDown];
}

/// <summary>
/// One camera's tuning: the SDK property values the camera report listed as settable, plus how the
/// capture is carried out and how it should be presented afterwards.
/// </summary>
public sealed record CameraProfile
{
    /// <summary>Property name → value string, ordinal-exact like the Wi‑Fi defaults map.</summary>
    [JsonPropertyName("values")] public IReadOnlyDictionary<string, string> Values { get; init; } =
        new Dictionary<string, string>(StringComparer.Ordinal);

    /// <summary>
    /// How long the driver steps down and stays down before the exposure takes the frame. Past
    /// straps a cord tremor after the fall rode out in the image; sustained settle time beats a
    /// peak clamp.
    /// </summary>
    [JsonPropertyName("shutterLeadMs")] public int ShutterLeadMs { get; init; }

    /// <summary>Driven down to a confirmed focus before the frame, when the body reports focus at all.</summary>
    [JsonPropertyName("focusBeforeShot")] public bool FocusBeforeShot { get; init; } = true;

    /// <summary>Lifts the shadows of the fed preview only — a monitor aid under dim booth light, never the photo.</summary>
    [JsonPropertyName("brightenLiveView")] public bool BrightenLiveView { get; init; }

    /// <summary>A <see cref="CameraMounts"/> value; landscape when unset, matching untilted bodies.</summary>
    [JsonPropertyName("mount")] public string Mount { get; init; } = CameraMounts.Landscape;

    /// <summary>Video-mode overrides read instead of <see cref="Values"/> while the LCD is in movie mode.</summary>
    [JsonPropertyName("movieValues"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyDictionary<string, string>? MovieValues { get; init; }

    /// <summary>
    /// Held-still time clamped into range, so a hand-edited file can't stall the capture behind a
    /// fall that should barely register.
    /// </summary>
    [JsonIgnore]
    public int LeadMs => Math.Clamp(this.ShutterLeadMs, 0, MaxShutterLeadMs);

    /// <summary>
    /// A new instance on each access. Unknown models get this one, with focus on, no lead and a
    /// landscape mount.
    /// </summary>
    public static CameraProfile Defaults => new();

    /// <summary>Upper bound the lead is held to, so a hand-edit can't invent a multi-second pause.</summary>
    public const int MaxShutterLeadMs = 500;

    /// <summary>
    /// Member-by-member by design: maps don't compare by content, so a deserialized profile would
    /// otherwise never be equal to the one it was saved from.
    /// </summary>
    public bool Equals(CameraProfile? other) =>
        other is not null &&
        this.ShutterLeadMs == other.ShutterLeadMs &&
        this.FocusBeforeShot == other.FocusBeforeShot &&
        this.BrightenLiveView == other.BrightenLiveView &&
        string.Equals(this.Mount, other.Mount, StringComparison.Ordinal) &&
        SameEntries(this.Values, other.Values) &&
        (this.MovieValues is null
            ? other.MovieValues is null
            : other.MovieValues is not null && SameEntries(this.MovieValues, other.MovieValues));

    /// <summary>
    /// Leaves out map contents and MovieValues on purpose. Equal profiles still hash equally
    /// because they share these members and the Values count. Profiles differing only in content
    /// simply collide.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(
        this.Values.Count, this.ShutterLeadMs, this.FocusBeforeShot, this.BrightenLiveView, this.Mount);

    /// <summary>
    /// Needs equal counts plus every key of a found in b with an equal value. Keys are looked up
    /// with b's comparer, and values use T's default equality, so nested profiles compare through
    /// their own Equals. Two empty maps are equal.
    /// </summary>
    internal static bool SameEntries<T>(IReadOnlyDictionary<string, T> a, IReadOnlyDictionary<string, T> b) =>
        a.Count == b.Count && a.All(entry => b.TryGetValue(entry.Key, out var other) && EqualityComparer<T>.Default.Equals(entry.Value, other));
}
