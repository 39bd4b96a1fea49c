using System;

namespace SysaVan.Booth.Services.Variants;

/// <summary>
/// Normalises the wire <c>guestMediaVisibility</c> value and exposes the predicate the
/// booth's AI-guest backfill applies when deciding which locally-stored media to
/// broadcast. Kept in one place so the activation/update path
/// (<see cref="ActivationService"/>) and the variant-sync path
/// (<see cref="Services.EventMediaVariantSyncService"/>) cannot drift.
///
/// Option names mirror BrareMex<c>EventGuestMediaMode</c>; <see cref="OriginalsOnly"/> is the
/// fail-closed default (a missing/unknown visibility must never widen guest exposure).
/// </summary>
public static class GuestMediaVisibility
{
    public const string OriginalsOnly = "originals_only";
    public const string TransformedOnly = "transformed_only";
    public const string OriginalsAndTransformed = "originals_and_transformed";

    // Composite-key label of a transformed variant: "ai:{variantId}". Any other key under an
    // AiILoRA event is an original source row.
    private const string VariantKeyPrefix = "ai:";

    /// <summary>
    /// Maps any incoming value to one of the three canonical options. Unknown / missing /
    /// casing-mismatched input collapses to <see cref="OriginalsOnly"/> (fail-closed).
    /// </summary>
    public static string Normalize(string? raw) => raw switch
    {
        TransformedOnly => TransformedOnly,
        OriginalsAndTransformed => OriginalsAndTransformed,
        _ => OriginalsOnly,
    };

    /// <summary>
    /// True when a local media item (keyed by its composite key) should be re-broadcast to
    /// peers under the given visibility. Transformed variants carry the <c>ai:</c> prefix;
    /// every other key is an original source row.
    /// </summary>
    public static bool ShouldBroadcast(string localMediaKey, string normalizedVisibility)
    {
        // Ordinal prefix check: "ai:123" is a transformed variant, while "AI:123" or "123" count
        // as originals.
        var isTransformed = localMediaKey.StartsWith(VariantKeyPrefix, StringComparison.Ordinal);
        // Expects a value already passed through Normalize; any other string, including an
        // unnormalised option, is handled like originals_only and never exposes transformed
        // variants.
        return normalizedVisibility switch
        {
            TransformedOnly => isTransformed,
            OriginalsAndTransformed => true,
            _ => !isTransformed, // originals_only
        };
    }
}
