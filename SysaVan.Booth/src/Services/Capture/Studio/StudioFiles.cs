using System.Collections.Generic;
using System.Linq;
using SysaVan.Booth.Models;
using SysaVan.Booth.Services.LocalServer;

namespace SysaVan.Booth.Services.Capture.Studio;

/// <summary>
/// Identifies one picture of an element: the design that draws it, the
/// element's key, and the element's variant. Equality is by value, so the
/// dictionary built from the manifest matches keys built anywhere else.
/// </summary>
public readonly record struct StudioPictureKey(
    string DesignType,
    string DesignId,
    string ElementId,
    string Variant)
{
    public const string Screens = "screens";
    public const string Print = "print";
}

/// <summary>
/// One event's studio with its assets resolved against the local event folder.
///
/// Files resolve for two callers: logical names ("studio:&lt;asset id&gt;") and
/// picture keys. Resolution runs each path through
/// SafePathResolver.ResolveWithinRoot, because a path string inside a file the
/// booth fetched is input, not trust.
/// </summary>
public sealed class StudioFiles
{
    /// <summary>Studio asset references carry this prefix.</summary>
    public const string AssetPrefix = "studio:";

    private readonly string _root;                       // Event folder: relative paths resolve here.
    private readonly Dictionary<string, string> _files = new(System.StringComparer.Ordinal);  // Logical name -> relative path.
    private readonly Dictionary<StudioPictureKey, string> _pictures = new();  // Picture key -> asset reference.

    public StudioFiles(
        SyncStudio studio,
        string root,
        IEnumerable<KeyValuePair<string, string>> files)
    {
        Studio = studio;
        _root = root;
        // Duplicate logical names keep the first relative path; later ones are dropped without an
        // error.
        foreach (var (name, relativePath) in files)
            _files.TryAdd(name, relativePath);
        // For duplicate picture keys, the first picture in the studio wins.
        foreach (var p in studio.Pictures)
            _pictures.TryAdd(new StudioPictureKey(p.DesignType, p.DesignId, p.ElementId, p.Variant), p.Asset);
    }

    /// <summary>Copies another instance's file and picture tables under a
    /// different studio.</summary>
    private StudioFiles(StudioFiles files, SyncStudio studio)
    {
        Studio = studio;
        _root = files._root;
        // The tables are shared by reference, not copied. Nothing here changes them after
        // construction, so instances made by WithColors always see the same files.
        _files = files._files;
        _pictures = files._pictures;
        IsBuiltIn = files.IsBuiltIn;
    }

    /// <summary>The studio as delivered.</summary>
    public SyncStudio Studio { get; }

    /// <summary>Whether this is a built-in studio rather than one delivered
    /// with the event.</summary>
    public bool IsBuiltIn { get; init; }

    /// <summary>Whether an element may be drawn without a picture: field text
    /// on a built-in studio.</summary>
    public bool MayLackPicture(StudioElement element)
        => IsBuiltIn && element is StudioTextElement text && StudioFields.IsFieldText(text.Content);

    /// <summary>A copy of this studio under other colors. The asset files and
    /// pictures are shared.</summary>
    public StudioFiles WithColors(SyncStudioColors colors)
        => new(this, Studio with { Colors = colors });

    /// <summary>
    /// For example, "logo" becomes "studio:logo", the form under which FromManifest keys the files.
    /// </summary>
    public static string AssetName(string assetId) => AssetPrefix + assetId;

    /// <summary>Builds the studio's files from an event manifest, keeping only
    /// studio assets; null when the manifest carries no studio.</summary>
    public static StudioFiles FromManifest(SyncManifest manifest, string eventDirectory)
    {
        var studio = manifest.Capture?.Studio;
        // A manifest with no capture or no studio yields null. Assets whose names lack the prefix
        // are left out, so FileFor never finds them.
        return studio is null ? null : new StudioFiles(
            studio,
            eventDirectory,
            manifest.Assets
                .Where(asset => asset.LogicalName.StartsWith(AssetPrefix, System.StringComparison.Ordinal))
                .Select(asset => KeyValuePair.Create(asset.LogicalName, asset.RelativePath)));
    }

    /// <summary>The local path for a studio reference - a logical name or a
    /// picture key; null for a name or key with no asset or a path escaping
    /// the event folder.</summary>
    public string FileFor(string logicalName)
        => _files.TryGetValue(logicalName, out var relativePath)
            ? SafePathResolver.ResolveWithinRoot(_root, relativePath)
            : null;

    /// <summary>
    /// The picture's asset reference is looked up as a logical name, so it only resolves when it
    /// matches a kept manifest name, including the "studio:" prefix. The result is null when the
    /// key is unknown, the name has no file, or the path leaves the event folder.
    /// </summary>
    public string PictureFor(StudioPictureKey key)
        => _pictures.TryGetValue(key, out var assetId)
            ? FileFor(assetId)
            : null;
}
