namespace SysaVan.Booth.Services.Sync;

using SysaVan.Booth.Models;

/// <summary>
/// Decides whether an offline cached event may be started:
/// the gallery manifest's event window, evaluated in its own timezone, must contain now.
/// The window runs up to and including the day after the end date.
/// </summary>
public static class OfflineStartWindow
{
    public static bool Contains(SyncManifest manifest, DateTimeOffset now, TimeZoneInfo zone)
    {
        DateOnly localDate = LocalDate(now, zone);
        // Each bound is reduced to its local date in the given zone, so the time of day never
        // narrows the window.
        return localDate >= LocalDate(manifest.StartDate, zone)
               && localDate <= LocalDate(manifest.EndDate, zone).AddDays(1);
    }

    private static DateOnly LocalDate(DateTimeOffset instant, TimeZoneInfo zone)
        => DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(instant, zone).DateTime);
}
