namespace SysaVan.Booth.Services.Capture.Kiosk;

/// <summary>
/// The pictures a preset's Start screen choices show, as file paths: each choice button's
/// picture keyed by the button's id, each print item's tile and each look item's tile keyed by
/// the item's id.
/// </summary>
/// <remarks>
/// A button or an item may have no picture when it couldn't be made.
/// </remarks>
public sealed record StudioChoicePictures(
    IReadOnlyDictionary<string, string> Faces, IReadOnlyDictionary<string, string> PrintTiles,
    IReadOnlyDictionary<string, string> LookTiles);
