using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using SysaVan.Booth.Services.Variants;

namespace SysaVan.Booth.ViewModels;

/// <summary>
/// One companion-window effects row: plain file name + humanized status. A failed photo
/// shows WHY beside the filename (ReasonDisplay) — never a blank status.
/// </summary>
public sealed partial class TransformRowViewModel : ObservableObject
{
    public string CloudMediaId { get; init; } = string.Empty;
    public string FileName { get; init; } = string.Empty;
    public bool IsFailed { get; init; }

    /// <summary>
    /// Observable so the row can update after construction.
    /// </summary>
    [ObservableProperty]
    private string _reasonDisplay = string.Empty;

    /// <summary>
    /// How long this photo took, formatted; empty for a failed row.
    /// </summary>
    [ObservableProperty]
    private string _elapsedDisplay = string.Empty;

    /// <summary>
    /// WPF objects render through ToString(); the file name is the row's label.
    /// </summary>
    public override string ToString() => FileName;

    public static TransformRowViewModel FromTransformRow(TransformRow row)
    {
        return new TransformRowViewModel
        {
            CloudMediaId = row.CloudMediaId,
            FileName = UploadRowViewModel.SafeFileName(row.FilePath),
            IsFailed = row.IsFailed,
            ReasonDisplay = row.IsFailed ? HumanizeReason(row.Reason) : string.Empty,
            ElapsedDisplay = row.IsFailed ? string.Empty : FormatElapsed(row.Elapsed),
        };
    }

    /// <summary>
    /// Plain copy for the server's failure codes. An unknown code reads as its words, an
    /// empty one as "Failed".
    /// </summary>
    internal static string HumanizeReason(string? reason)
    {
        // Ordinal, case-sensitive match. An unlisted "foo_bar" shows as "foo bar", and null or
        // blank shows as "Failed".
        return reason switch
        {
            "ai_rules_not_confirmed" => "The AI rules are not confirmed",
            "provider_error" => "Transform failed",
            "provider_rate_limited" => "AI service was busy",
            "provider_retry" or "infra_retry" => "Retrying automatically",
            "persist_error" => "Save failed",
            "stale_processing" => "Stuck",
            "source_missing" => "Original photo missing",
            "not_eligible_shape" => "Photo shape not supported for AI",
            "not_eligible_capture_kind" => "Not sent to AI by the capture settings",
            "ai_no_guest_choice" or "not_eligible_no_choice" => "No guest chose AI",
            "ai_turned_off" => "AI was turned off",
            "ai_effect_unavailable" => "The effect was paused before this photo's turn",
            "content_refused" => "Declined by the content check",
            "generation_cap_reached" => "Event generation cap reached",
            "credit_cap_reached" => "Event credit cap reached",
            "already_transformed" => "Already transformed",
            "already_in_progress" => "Already transforming",
            "insufficient_credits" => "Out of credits",
            "reserve_failed" => "Credit hold failed",
            "enqueue_failed" => "Couldn't start",
            "processing" => "Still processing",
            "not_generated" => "Not sent to AI yet",
            "refunded" => "Refunded",
            "succeeded" => "AI output hidden",
            _ => string.IsNullOrWhiteSpace(reason) ? "Failed" : reason.Replace('_', ' '),
        };
    }

    /// <summary>
    /// "3:07" under an hour, "1:03:07" past it, with invariant digits.
    /// </summary>
    internal static string FormatElapsed(TimeSpan elapsed)
    {
        // A negative span would put minus signs in each field. Clamping shows "0:00".
        if (elapsed < TimeSpan.Zero)
        {
            elapsed = TimeSpan.Zero;
        }

        // Fractional seconds are cut, not rounded. 187 s gives "3:07", 3787 s gives "1:03:07", and
        // 25 h gives "25:00:00" because days fold into the hour count.
        return elapsed.TotalHours < 1
            ? string.Create(CultureInfo.InvariantCulture, $"{elapsed.Minutes}:{elapsed.Seconds:d2}")
            : string.Create(
                CultureInfo.InvariantCulture,
                $"{(int)elapsed.TotalHours}:{elapsed.Minutes:d2}:{elapsed.Seconds:d2}");
    }
}
