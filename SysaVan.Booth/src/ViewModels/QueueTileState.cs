using System.Globalization;

namespace SysaVan.Booth.ViewModels;

/// <summary>
/// What a status tile paints. This is plain data, not a ViewModel.
/// </summary>
/// <remarks>
/// • <see cref="Word"/> is the tile's headline: the failed count, the count in flight,
///   or the completed word once nothing is in flight.
/// • <see cref="Badge"/> is the corner mark over the tile's progress: the failed count,
///   the active count, or empty once nothing is in flight. It comes from the same
///   counts as <see cref="Word"/>, so the two cannot disagree about whether a tile is done.
/// </remarks>
public sealed record QueueTileState(
    string Word,
    string Line,
    bool IsProblem,
    bool IsDone,
    bool IsMoving,
    string Badge)
{
    /// <summary>
    /// Nothing to say: an em dash and no detail line.
    /// </summary>
    public static readonly QueueTileState Stopped = new("—", string.Empty, false, false, false, string.Empty);

    // The completed words ("All sent", "All done").
    public const string AllSent = "All sent";
    public const string AllDone = "All done";

    // The no-reading em dash shown for a speed that has not been tested.
    // Kept next to the builder that recognises it.
    public const string NoReading = "—";

    /// <summary>Uploads / the field queue: "X sending" or "X didn't upload".</summary>
    public static QueueTileState Uploads(int sending, int failed, bool uploading, string speedLine)
    {
        // A failed upload outranks everything; with some of the job still in flight the
        // detail line shows the sending count instead of the speed.
        if (failed > 0)
        {
            // With failures, IsMoving stays false even while sending, so a problem tile never
            // animates as busy.
            return new QueueTileState(Count(failed, "didn't upload"), sending > 0 ? Count(sending, "sending") : speedLine, IsProblem: true, IsDone: false, IsMoving: false, Badge: Number(failed));
        }

        // Zero or a negative sending count both count as nothing in flight.
        if (sending <= 0)
        {
            return new QueueTileState(AllSent, speedLine, IsProblem: false, IsDone: true, IsMoving: false, Badge: string.Empty);
        }

        return new QueueTileState(Count(sending, "sending"), speedLine, IsProblem: false, IsDone: false, IsMoving: uploading, Badge: Number(sending));
    }

    /// <summary>Sharing to the web: "X sent" as the detail line.</summary>
    public static QueueTileState Sharing(int sending, int failed, bool sendingNow, int sent)
    {
        // The sent count is the detail line in every state, so it stays visible beside failures.
        var detail = Count(sent, "sent");

        if (failed > 0)
        {
            return new QueueTileState(Count(failed, "didn't send"), detail, IsProblem: true, IsDone: false, IsMoving: false, Badge: Number(failed));
        }

        if (sending <= 0)
        {
            return new QueueTileState(AllSent, detail, IsProblem: false, IsDone: true, IsMoving: false, Badge: string.Empty);
        }

        return new QueueTileState(Count(sending, "sending"), detail, IsProblem: false, IsDone: false, IsMoving: sendingNow, Badge: Number(sending));
    }

    /// <summary>
    /// Booth AI: "X making" / "X made". A problem outranks work in flight outranks done.
    /// </summary>
    public static QueueTileState Ai(int making, int failed, int made)
    {
        var line = Count(made, "made");

        if (failed > 0)
        {
            return new QueueTileState(Count(failed, "failed"), line, IsProblem: true, IsDone: false, IsMoving: false, Badge: Number(failed));
        }

        if (making <= 0)
        {
            return new QueueTileState(AllDone, line, IsProblem: false, IsDone: true, IsMoving: false, Badge: string.Empty);
        }

        // IsMoving is always true here because the AI count has no separate "working now" flag.
        return new QueueTileState(Count(making, "making"), line, IsProblem: false, IsDone: false, IsMoving: true, Badge: Number(making));
    }

    /// <summary>
    /// The speed tile's bottom line.
    /// </summary>
    /// <remarks>
    /// • Testing: "Testing…".
    /// • A failed run shows its explanation rather than a speed.
    /// • Not tested / blank / no reading: the tested note if there is one, otherwise
    ///   "Not tested".
    /// • A measured figure, followed by the tested note when there is one.
    /// </remarks>
    public static string SpeedLine(bool testing, bool testFailed, string testStatus, string mbps, string tested)
    {
        // Testing wins over every other state, so a stale failure or old figure never shows while
        // a run is in progress.
        if (testing)
        {
            return "Testing…";
        }

        // A failed run with an empty status falls through, so the tile still shows the last figure
        // or "Not tested" instead of a blank line.
        if (testFailed && testStatus.Length > 0)
        {
            return testStatus;
        }

        // The em dash is treated like an empty reading, so it is never printed as "— Mbps".
        if (mbps.Length == 0 || mbps == NoReading)
        {
            return tested.Length > 0 ? tested : "Not tested";
        }

        // For example, mbps "42.5" and a tested note "2 min ago" give "42.5 Mbps, 2 min ago".
        return tested.Length > 0 ? $"{mbps} Mbps, {tested}" : $"{mbps} Mbps";
    }

    private static string Count(int count, string what) => $"{Number(count)} {what}";

    /// <summary>
    /// Invariant culture with N0 groups thousands with a comma whatever the machine's locale, so
    /// 1234 always shows as "1,234".
    /// </summary>
    private static string Number(int count) => count.ToString("N0", CultureInfo.InvariantCulture);
}
