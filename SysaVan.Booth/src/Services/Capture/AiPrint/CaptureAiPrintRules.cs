namespace SysaVan.Booth.Services.Capture.AiPrint;

/// <summary>
/// The event's auto AI-print switch: on, and the moment it was switched on. Only
/// sessions kept at or after that instant are printed.
/// </summary>
/// <param name="On">
/// <c>AutoPrint</c> and <c>AiPrint</c> are both true on the applied config.
/// </param>
/// <param name="Since">
/// <c>CaptureEventPrintingApplied.AiPrintSince</c>; null while off.
/// </param>
public sealed record CaptureAiPrintSwitch(bool On, DateTimeOffset? Since)
{
    /// <summary>No applied config, or a switch off.</summary>
    public static readonly CaptureAiPrintSwitch Off = new(false, null);

    /// <summary>Read the switch off the applied config.</summary>
    public static CaptureAiPrintSwitch Read(CaptureEventPrintingApplied? applied)
        => applied is { Choices.AutoPrint: true, Choices.AiPrint: true }
            ? new CaptureAiPrintSwitch(true, applied.AiPrintSince)
            : Off;
}

/// <summary>
/// One source photo's state, as the worker reads it off the local store.
/// </summary>
/// <param name="LocalMediaKey">
/// The local media key of the frame, or null when there is no local media row.
/// </param>
/// <param name="CloudMediaId">
/// The source's cloud identity; null while it has none.
/// </param>
/// <param name="Gone">
/// The source's original no longer exists on disk.
/// </param>
public sealed record CaptureAiPrintSource(string? LocalMediaKey, string? CloudMediaId, bool Gone)
{
    /// <summary>A frame that was never uploaded and has no local row.</summary>
    public static readonly CaptureAiPrintSource NoUpload = new(null, null, false);
}

/// <summary>One worker pass's verdict for one waiting session.</summary>
public sealed record CaptureAiPrintVerdict(CaptureAiPrintStep Step, string? Reason = null)
{
    /// <summary>Still gathering — leave it waiting, look again next pass.</summary>
    public static readonly CaptureAiPrintVerdict Wait = new(CaptureAiPrintStep.Wait);

    /// <summary>Every source has an AI version — make the print.</summary>
    public static readonly CaptureAiPrintVerdict Make = new(CaptureAiPrintStep.Make);

    public static CaptureAiPrintVerdict Skip(string reason) => new(CaptureAiPrintStep.Skip, reason);
}

/// <summary>
/// The pure decision for one waiting row, free of side effects.
/// </summary>
public static class CaptureAiPrintRules
{
    /// <summary>
    /// Decide one row.
    /// </summary>
    /// <remarks>
    /// Every source of the row is examined. The row is made once every source's cloud id
    /// has an AI version. Otherwise a source with a local row that is gone skips the row
    /// "gone", which wins over a source on the fail list ("failed"); anything else waits.
    /// </remarks>
    public static CaptureAiPrintVerdict Decide(
        CaptureAiPrintRow row,
        SysaVan.Booth.Models.SyncBranding branding,
        SysaVan.Booth.Models.SyncCapture capture,
        DateTimeOffset? switchedOnAt,
        IReadOnlyList<CaptureAiPrintSource> sources,
        IReadOnlySet<string> parentsWithAiVersion,
        IReadOnlySet<string> failedSourceIds)
    {
        ArgumentNullException.ThrowIfNull(row);
        ArgumentNullException.ThrowIfNull(branding);
        ArgumentNullException.ThrowIfNull(capture);
        ArgumentNullException.ThrowIfNull(sources);
        ArgumentNullException.ThrowIfNull(parentsWithAiVersion);
        ArgumentNullException.ThrowIfNull(failedSourceIds);

        // A session that printed nothing is skipped before the switch window or the AI
        // kind are judged.
        if (CaptureTakeMode.SessionMakesNothingToPrint(row.SessionMode,
                CaptureTakeMode.Of(capture)))
        {
            return CaptureAiPrintVerdict.Skip("nothing_to_print");
        }

        if (!CaptureKindRules.UsesAiCall(branding, capture)
            || !string.Equals(CaptureKindRules.TransformedKind(capture.AiSource), row.AiKind, StringComparison.Ordinal))
        {
            return CaptureAiPrintVerdict.Skip("not_coming");
        }

        if (switchedOnAt is { } onAt && row.KeptAt < onAt)
        {
            return CaptureAiPrintVerdict.Skip("before_switch_on");
        }

        if (sources.Count == 0)
        {
            return CaptureAiPrintVerdict.Skip("not_made");
        }

        var everySourceHasAi = true;
        var anyGone = false;
        var anyFailed = false;
        foreach (var source in sources)
        {
            if (source.CloudMediaId is { } id && parentsWithAiVersion.Contains(id))
            {
                continue;
            }

            everySourceHasAi = false;
            // Gone wins over a fail-list member; everything else waits.
            if (source.LocalMediaKey is not null)
            {
                if (source.Gone)
                {
                    anyGone = true;
                }
                else if (source.CloudMediaId is { } deadId && failedSourceIds.Contains(deadId))
                {
                    anyFailed = true;
                }
            }
        }

        if (everySourceHasAi)
        {
            return CaptureAiPrintVerdict.Make;
        }

        if (anyGone)
        {
            return CaptureAiPrintVerdict.Skip("gone");
        }

        return anyFailed
            ? CaptureAiPrintVerdict.Skip("failed")
            : CaptureAiPrintVerdict.Wait;
    }
}
