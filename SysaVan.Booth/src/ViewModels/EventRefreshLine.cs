using SysaVan.Booth.Services.Sync;

namespace SysaVan.Booth.ViewModels;

/// <summary>
/// The text under Settings > General's Event row: when the running event last got its
/// dashboard edits, or that getting them keeps failing, and any change that couldn't apply
/// live, one per line.
/// </summary>
public static class EventRefreshLine
{
    public const string KeepsFailing = "Couldn't get the latest changes. Trying again.";

    /// <summary>
    /// Empty when <paramref name="status"/> isn't the running event's and run's.
    /// </summary>
    public static string Of(EventRefreshStatus? status, string? runningEventId, string? runSessionId, TimeZoneInfo zone)
    {
        // A status left over from another event or an earlier run of this event shows nothing, so
        // stale news isn't shown against the current run.
        if (status is null || runningEventId is null
            || !string.Equals(status.EventId, runningEventId, StringComparison.Ordinal)
            || !string.Equals(status.RunSessionId, runSessionId, StringComparison.Ordinal))
        {
            return string.Empty;
        }

        var lines = new List<string>();

        // Failing takes the place of the last update time, since that time may no longer be
        // current.
        if (status.KeepsFailing)
        {
            lines.Add(KeepsFailing);
        }
        else if (status.UpdatedAt is { } at)
        {
            lines.Add(Updated(at, zone));
        }

        // Shown whether or not fetching fails, on its own line after the first.
        if (!string.IsNullOrEmpty(status.CantApplyLive))
        {
            lines.Add(status.CantApplyLive);
        }

        return string.Join("\n", lines);
    }

    /// <summary>
    /// Uses the invariant culture so the time reads the same on every booth; for example 14:05 in
    /// the zone shows "2:05 PM".
    /// </summary>
    public static string Updated(DateTimeOffset at, TimeZoneInfo zone) =>
        $"Updated from the dashboard {TimeZoneInfo.ConvertTime(at, zone).ToString("h:mm tt", System.Globalization.CultureInfo.InvariantCulture)}";
}
