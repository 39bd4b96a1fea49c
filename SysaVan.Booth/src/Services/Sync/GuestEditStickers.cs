using SysaVan.Booth.Models;

namespace SysaVan.Booth.Services.Sync;

/// <summary>
/// An event's own stickers as the sync caches them: <c>stickers/&lt;uuid&gt;.png</c> in the event
/// folder, served to tablets by the booth's <c>/api/stickers/{id}</c>.
/// </summary>
public static class GuestEditStickers
{
    /// <summary>The cached file name of a sticker; null when the id is not a UUID.</summary>
    public static string? FileName(string? id) =>
        Guid.TryParse(id, out var uuid) ? uuid.ToString("D") + ".png" : null;

    /// <summary>The sticker's file in <paramref name="eventDir"/>, or null when it isn't cached there.</summary>
    public static string? CachedPath(string eventDir, string? id) =>
        FileName(id) is { } name && Path.Combine(eventDir, "stickers", name) is var path && File.Exists(path)
            ? path
            : null;

    /// <summary>
    /// The guest-edit settings as a tablet gets them: only cached stickers, each pointing at this
    /// booth. Without a bound address the tablet gets the settings with no stickers.
    /// </summary>
    public static SyncGuestEdit ForIPad(SyncGuestEdit guestEdit, string eventDir, string? host, int? port) =>
        guestEdit with
        {
            CustomStickers = host is null || port is null
                ? Array.Empty<SyncGuestEditSticker>()
                : guestEdit.CustomStickers
                    .Where(s => CachedPath(eventDir, s.Id) is not null)
                    .Select(s => s with { Url = $"http://{host}:{port}/api/stickers/{Uri.EscapeDataString(s.Id)}" })
                    .ToList(),
        };
}
