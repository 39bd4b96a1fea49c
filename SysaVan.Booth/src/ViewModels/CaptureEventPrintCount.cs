using System.Globalization;
using SysaVan.Booth.Services.Print;

namespace SysaVan.Booth.ViewModels;

/// <summary>
/// How many prints the booth has produced for a capture event, and how close
/// the event is to its print limit, in the words a shooter reads.
/// </summary>
public static class CaptureEventPrintCount
{
    /// <summary>"n printed today".</summary>
    public static string PrintedToday(int sheets) => $"{sheets} printed today";

    /// <summary>
    /// "n printed", or "n of limit printed" once the event sets a print limit.
    /// </summary>
    public static string Printed(EventPrintStanding standing)
    {
        // The limit, when set, is shown beside the count, so 1200 of a 1500 limit reads "1,200 of
        // 1,500 printed".
        ArgumentNullException.ThrowIfNull(standing);
        return standing.Limit is { } limit
            ? $"{Number(standing.Printed)} of {Number(limit)} printed"
            : $"{Number(standing.Printed)} printed";
    }

    /// <summary>
    /// The limited-event line: at the limit it says the prints are used (as
    /// "Auto print paused" while auto print is on) and how many files were not
    /// printed; near the limit it says how many prints are left; otherwise empty.
    /// </summary>
    public static string LimitLine(EventPrintStanding standing, bool autoPrintOn)
    {
        ArgumentNullException.ThrowIfNull(standing);
        // At the limit, the used line takes priority over the near-limit line.
        if (standing is { Limit: { } full, AtLimit: true })
        {
            string used = autoPrintOn
                ? $"Auto print paused: this event's {Number(full)} prints are used"
                : $"This event's {Number(full)} prints are used";
            // Zero skipped files adds nothing; one file is singular; any other count uses the
            // plural.
            return standing.SkippedFiles switch
            {
                0 => used,
                1 => $"{used} · 1 file not printed",
                var missed => $"{used} · {Number(missed)} files not printed",
            };
        }
        // The near-limit line needs both Near and a known Left; otherwise the line is empty.
        return standing is { Near: true, Left: { } left }
            ? left == 1
                ? "1 more print before this event's limit"
                : $"{Number(left)} more prints before this event's limit"
            : string.Empty;
    }

    /// <summary>
    /// Invariant N0 groups thousands with commas whatever the machine's culture, so 1500 is shown
    /// as "1,500".
    /// </summary>
    private static string Number(int count) => count.ToString("N0", CultureInfo.InvariantCulture);
}
