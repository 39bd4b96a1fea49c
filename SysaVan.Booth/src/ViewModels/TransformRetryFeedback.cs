using System.Globalization;
using SysaVan.Booth.Models;

namespace SysaVan.Booth.ViewModels;

/// <summary>
/// What the companion window says after the guest presses Retry on failed photo effects.
/// <para>
/// The wording is deliberately plain rather than quoting <c>reason</c> codes, keeping
/// jargon away from the guest.
/// </para>
/// </summary>
public static class TransformRetryFeedback
{
    /// <summary>
    /// Shown when the RETRY REQUEST ITSELF fails (network error or non-2xx response): the
    /// server-side change may or may not have happened, so this is NOT a claim that nothing
    /// happened.
    /// </summary>
    public const string RequestDidNotComplete = "Retry didn't complete — wait a moment; if the photos are still listed, click Retry again.";

    /// <summary>
    /// The plain-language line for the companion window. Out of credits first — it explains a
    /// queue of ZERO and tells the right person what to do.
    /// </summary>
    public static string Format(MediaTransformRetryResponse response)
    {
        // Throws ArgumentNullException on null.
        ArgumentNullException.ThrowIfNull(response);

        // Checked before the counts because an out-of-credits response also has zero enqueued. The
        // counts alone would give the wrong message.
        if (response.InsufficientCredits)
        {
            return "Out of AI credits — add credits from the dashboard, then retry.";
        }

        if (response.Requested == 0 && response.Enqueued == 0)
        {
            return "Nothing to retry — the list refreshes within a few seconds.";
        }

        // Partial queueing, e.g. "3 of 5 queued". Requested 0 with Enqueued above 0 falls through
        // to the empty string.
        if (response.Enqueued < response.Requested)
        {
            return string.Create(
                CultureInfo.InvariantCulture,
                $"{response.Enqueued} of {response.Requested} queued — each photo below says why it's still waiting.");
        }

        // Fully queued: the list carries the outcome, so no banner.
        return string.Empty;
    }
}
