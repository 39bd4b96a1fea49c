namespace SysaVan.Booth.Services.Capture.Kiosk;

/// <summary>
/// The guest screen's section of settings.json. It holds no values of its own yet; the section
/// is kept so files that carry it round-trip.
/// </summary>
public sealed record GuestScreenSettings
{
    public static GuestScreenSettings Defaults => new();
}
