using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using SysaVan.Booth.Models;

namespace SysaVan.Booth.Services.Capture.Studio;

/// <summary>
/// Bundled Studio files - the booth's own art and pose-picker photos.
/// <para>
/// Files stay on disk and are found by their <c>studio:</c> logical names.
/// </para>
/// </summary>
public static class BuiltInStudioAssets
{
	/// <summary>Directory read at runtime - art copied next to the binary, not an embedded resource.</summary>
	public static string SamplePeopleDirectory { get; } =
		Path.Combine(AppContext.BaseDirectory, "Assets", "Capture", "SamplePeople");

	/// <summary>The bundled sample-people photos.</summary>
	public static readonly IReadOnlyList<BuiltInSamplePerson> SamplePeople =
	[
		new("367a5a10-6245-5b84-abe0-272d35116383", "cover-dip.jpg"),
		new("9452ea64-5b31-5af5-b297-d852fa473a66", "cover-party.jpg"),
		new("368cebbd-c48e-5886-ae2c-4374d0283e34", "bridesmaids.jpg"),
	];

	/// <summary>The bundled classic strip, parsed once (lazily).</summary>
	static readonly System.Lazy<StudioFiles?> _bundle = new(LoadBundle);

	/// <summary>
	/// The bundled file behind a logical name - from the classic strip or the sample people. Null for
	/// anything else and when the file isn't on disk.
	/// </summary>
	public static string? Find(string logicalName)
	{
		// Only studio: names are bundled, so anything else skips parsing the strip.
		if (!logicalName.StartsWith("studio:", System.StringComparison.Ordinal)) return null;
		// The strip is tried first; sample people are looked up only when it has no file for the
		// name or failed to load.
		var path = _bundle.Value?.FileFor(logicalName) ?? SamplePersonFile(logicalName);
		// A name may map to a path whose file was never copied; that counts as not found.
		return path != null && File.Exists(path) ? path : null;
	}

	/// <summary>The disk path behind one of <see cref="SamplePeople"/>'s logical names.</summary>
	static string? SamplePersonFile(string logicalName)
	{
		var person = System.Linq.Enumerable.FirstOrDefault(SamplePeople, p => string.Equals(p.LogicalName, logicalName, System.StringComparison.Ordinal));
		return person is null ? null : Path.Combine(SamplePeopleDirectory, person.FileName);
	}

	static StudioFiles? LoadBundle()
	{
		// A broken or missing bundle yields null once and stays null for the process, since the
		// Lazy caches the result.
		try { return ClassicStrip.Load(); }
		catch (Exception e) when (e is IOException or JsonException or KeyNotFoundException or InvalidOperationException or FormatException or UnauthorizedAccessException) { return null; }
	}
}

/// <summary>
/// One bundled sample-people photo.
/// </summary>
/// <param name="AssetId">Library id; folds into the logical name.</param>
/// <param name="FileName">Photo file name under <see cref="BuiltInStudioAssets.SamplePeopleDirectory"/>.</param>
public sealed record BuiltInSamplePerson(string AssetId, string FileName)
{
	/// <summary>The name <see cref="BuiltInStudioAssets.Find"/> uses.</summary>
	public string LogicalName => StudioFiles.AssetName(AssetId);
}

/// <summary>
/// Parses the bundled classic strip (<c>classic-strip.json</c>). The wrapper holds the preset, its definitions
/// and the pictures with their ids and file paths.
/// </summary>
public static class ClassicStrip
{
	/// <summary>File name of the bundled wrapper.</summary>
	public const string FileName = "classic-strip.json";

	/// <summary>The bundle from <see cref="DefaultDirectory"/>.</summary>
	public static StudioFiles Load() => Load(DefaultDirectory);

	/// <summary>Parses the wrapper in <paramref name="directory"/>.</summary>
	public static StudioFiles Load(string directory)
	{
		using var doc = JsonDocument.Parse(File.ReadAllBytes(Path.Combine(directory, FileName)));
		var root = doc.RootElement;
		var preset = root.GetProperty("preset");
		var flow = Part(root.GetProperty("flow"));
		var screens = Part(root.GetProperty("screens"));
		var print = Part(root.GetProperty("print"));
		var overlay = Part(root.GetProperty("overlay"));
		// Keyed by design id; a picture whose designId isn't one of these three throws
		// KeyNotFoundException, which the loader treats as no bundle. Flow is left out, so flow
		// pictures can't be listed.
		var revisions = new Dictionary<string, int>(System.StringComparer.Ordinal)
		{
			[screens.Id] = screens.DesignVersion,
			[print.Id] = print.DesignVersion,
			[overlay.Id] = overlay.DesignVersion,
		};
		var pictures = new List<SyncStudioPicture>();
		var files = new List<KeyValuePair<string, string>>();
		foreach (var picture in root.GetProperty("pictures").EnumerateArray())
		{
			var design = Text(picture, "designId");
			var asset = StudioFiles.AssetName(Text(picture, "assetId"));
			pictures.Add(new()
			{
				DesignType = Text(picture, "designType"),
				DesignId = design,
				ElementId = Text(picture, "elementId"),
				Variant = Text(picture, "variant"),
				DesignVersion = revisions[design],
				Asset = asset,
			});
			// Pairs the logical name with the file as written in the wrapper.
			files.Add(new(asset, Text(picture, "file")));
		}
		return new(new()
		{
			PresetId = Text(preset, "id"),
			Name = Text(preset, "name"),
			Flow = flow,
			Screens = screens,
			Print = print,
			Overlay = overlay,
			Pictures = pictures,
			FieldPictures = "ready",
		}, directory, files)
		{ IsBuiltIn = true };
	}

	/// <summary>One definitions container: id, revision, definition.</summary>
	static SyncStudioPart Part(JsonElement part) => new()
	{
		Id = Text(part, "id"),
		DesignVersion = part.GetProperty("revision").GetInt32(),
		Definition = part.GetProperty("definition").Clone(),
	};

	/// <summary>Required string field - a null one throws before a name is built from it.</summary>
	static string Text(JsonElement element, string name) =>
		element.GetProperty(name).GetString() ?? throw new InvalidOperationException($"Classic Strip's {name} is null");

	/// <summary>The bundled folder beside the executable.</summary>
	public static string DefaultDirectory { get; } =
		Path.Combine(AppContext.BaseDirectory, "Assets", "Capture", "ClassicStrip");
}

/// <summary>
/// The files behind the pose picker's countdown pictures, from the synced Studio's countdown entries; none for
/// the built-in bundle.
/// </summary>
public static class StudioCountdown
{
	/// <summary>The set with no number - the "smile" entry.</summary>
	public const string Smile = "smile";

	/// <summary>Set order: "1" up to "10", then <see cref="Smile"/>. Read once.</summary>
	public static readonly IReadOnlyList<string> Keys =
		[.. Enumerable.Range(1, 10).Select(n => n.ToString(System.Globalization.CultureInfo.InvariantCulture)), Smile];

	/// <summary>Every entry's logical name and file at once, or null when any is missing - one set or none.</summary>
	public static IReadOnlyList<StudioCountdownPicture>? Pictures(StudioFiles files)
	{
		// The built-in bundle has no countdown set, and a studio without countdown entries gets
		// none either.
		if (files.IsBuiltIn || files.Studio.Countdown is not { } entries) return null;
		var pictures = new System.Collections.Generic.List<StudioCountdownPicture>(Keys.Count);
		foreach (var key in Keys)
		{
			// A single missing key or file drops the whole set, so callers never show a partial
			// countdown such as 1 to 7 without smile.
			if (!entries.TryGetValue(key, out var assetId)) return null;
			var path = files.FileFor(assetId);
			if (path == null || !File.Exists(path)) return null;
			pictures.Add(new(key, assetId, path));
		}
		return pictures;
	}
}

/// <summary>One countdown picture: its set key, logical name and file.</summary>
public sealed record StudioCountdownPicture(string Key, string LogicalName, string Path);

/// <summary>A placed box on the Studio ground - design dimensions, scaled at display time.</summary>
public readonly record struct StudioBox(double X, double Y, double W, double H);

/// <summary>The ground painted behind one session's photos: a flat color and/or an asset's full-bleed style.</summary>
/// <param name="Type"><c>random</c>, <c>color</c> or <c>style</c> - as the preset stores it.</param>
/// <param name="Color">An <c>#rrggbb</c> value.</param>
/// <param name="AssetId">A full-bleed style picture's id for picture grounds; null otherwise.</param>
public sealed record StudioBackground(string Type, string? Color, string? AssetId);
