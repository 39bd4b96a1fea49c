/*
 * Immutable font reference pairing a name and weight with an asset id, used by studio text and
 * button elements.
 */
namespace SysaVan.Booth.Services.Capture.Studio;

public sealed record StudioFont(string Name, string AssetId, string Weight);
