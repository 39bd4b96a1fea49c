using System;
using System.Collections.Generic;
using SysaVan.Booth.Services.Storage;

namespace SysaVan.Booth.Services.Capture.Share;

/// <summary>
/// What a send carries about one share queue row: the media keys <see cref="ShareQueueRow"/> stores as
/// comma-separated text, split apart, and its flags.
/// A record (value equality): built fresh per send, never a cached value.
/// </summary>
public sealed record CaptureShareMessage(
    IReadOnlyList<string> Keys,
    bool AiCall,
    bool SendNow,
    bool AiVideo = false)
{
    /// <summary>Splits the row's media keys and copies its flags.</summary>
    public static CaptureShareMessage From(ShareQueueRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        // Keys is an array, so two messages with the same keys in separate arrays are not equal
        // under record equality.
        return new CaptureShareMessage(
            row.LocalMediaKeys.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
            row.AiCall,
            row.SendNow,
            row.AiVideo);
    }
}
