namespace SysaVan.Booth.Services.Carryover;

/// <summary>
/// The blocks of an event card on the pending board: media (uploads and shares) and prints.
/// </summary>
public enum CarryoverGroup
{
    Media,
    Prints,

    /// <summary>The media group as the group view names it ("Media &amp; messages").</summary>
    MediaPipeline = Media,
}
