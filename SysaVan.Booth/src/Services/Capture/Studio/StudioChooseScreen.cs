/*
 * Holds one choose screen's settings and two designs; For returns Portrait only for exactly
 * "portrait" and Landscape for anything else.
 */
using System;

namespace SysaVan.Booth.Services.Capture.Studio;

public sealed record StudioChooseScreen(
    string Id,
    string Title,
    int TimeoutSeconds,
    bool Sound,
    string? SoundAssetId,
    StudioDesign Landscape,
    StudioDesign Portrait)
{
    public StudioDesign For(string orientation) => string.Equals(orientation, "portrait", StringComparison.Ordinal) ? Portrait : Landscape;
}
