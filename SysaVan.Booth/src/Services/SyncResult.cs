using System.Globalization;

namespace SysaVan.Booth.Services;

/// <summary>
/// Outcome of a settings sync.
/// </summary>
public abstract record SyncResult
{
    /// <summary>The app now holds freshly synced settings.</summary>
    /// <param name="SyncedAt">When the sync ran.</param>
    public sealed record Ok(DateTimeOffset SyncedAt) : SyncResult;

    /// <summary>The sync failed.</summary>
    /// <param name="Message">Human-readable text describing the failure.</param>
    public sealed record Failed(string Message) : SyncResult;

    /// <summary>
    /// The device could not reach the cloud and uses previously synced settings.
    /// </summary>
    /// <param name="SyncedAt">When the saved settings were synced.</param>
    public sealed record UsingSaved(DateTimeOffset SyncedAt) : SyncResult;

    /// <summary>Builds the offline-notice text: "No internet. Using settings synced ...".</summary>
    public static string UsingSavedNotice(DateTimeOffset syncedAt, TimeZoneInfo zone) =>
        "No internet. Using settings synced " + SyncedAtLabel(syncedAt, zone);

    /// <summary>Builds the offline start text: "Started offline. Using settings synced ...".</summary>
    public static string StartedOfflineNotice(DateTimeOffset syncedAt, TimeZoneInfo zone) =>
        "Started offline. Using settings synced " + SyncedAtLabel(syncedAt, zone);

    /// <summary>
    /// The time is converted to the given zone first, then formatted with the invariant culture so
    /// the day and AM/PM are always English. For example, a sync at 14:05 UTC, shown in UTC+2,
    /// reads "Fri 4:05 PM" if that day was a Friday. The label has no date, so syncs a week apart
    /// look the same.
    /// </summary>
    private static string SyncedAtLabel(DateTimeOffset syncedAt, TimeZoneInfo zone) =>
        TimeZoneInfo.ConvertTime(syncedAt, zone).ToString("ddd h:mm tt", CultureInfo.InvariantCulture);
}
