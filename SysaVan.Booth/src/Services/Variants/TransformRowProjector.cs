using SysaVan.Booth.Models;
using SysaVan.Booth.Services.Storage;

namespace SysaVan.Booth.Services.Variants;

/// <summary>
/// Builds the per-upload transformation-diagnostics rows: transforming tiles
/// (capped at <c>maxRows</c>) followed by every failed source. Counting lives in
/// <see cref="TransformCountsCalculator"/>.
/// </summary>
public static class TransformRowProjector
{
    /// <param name="uploaded">Succeeded image uploads; their order is preserved
    /// through the cap.</param>
    /// <param name="variantParentIds">Distinct parents of all cached variants.</param>
    /// <param name="failures">This event's platform transform-failure set.</param>
    /// <param name="now">Clock used to compute each transforming row's age.</param>
    /// <param name="maxRows">Cap on the number of transforming rows.</param>
    public static IReadOnlyList<TransformRow> Project(
        IReadOnlyList<SucceededImageUpload> uploaded,
        IReadOnlySet<string> variantParentIds,
        IReadOnlyList<MediaTransformFailureDto> failures,
        DateTimeOffset now,
        int maxRows)
    {
        // Per-source reason lookup (first reason wins per source).
        var reasonBySource = new Dictionary<string, string>();
        foreach (var f in failures)
        {
            if (string.IsNullOrWhiteSpace(f.SourceMediaId)) continue;
            // TryAdd keeps the first reason when a source appears more than once, matching the
            // failure store's first-wins rule.
            reasonBySource.TryAdd(f.SourceMediaId, f.Reason);
        }

        var seen = new HashSet<string>();
        var transforming = new List<TransformRow>();
        var failed = new List<TransformRow>();
        foreach (var u in uploaded)
        {
            if (!seen.Add(u.CloudMediaId)) continue;           // rows stay one-per-upload
            // An upload with any cached variant is finished and gets no row, even if a failure was
            // also recorded for it.
            if (variantParentIds.Contains(u.CloudMediaId)) continue;
            if (reasonBySource.TryGetValue(u.CloudMediaId, out var reason))
            {
                // Failed rows are not capped.
                failed.Add(new TransformRow(u.CloudMediaId, u.FilePath, true, TimeSpan.Zero, reason));
                continue;
            }
            if (transforming.Count >= maxRows) continue;      // no `break`: later rows may still be failed ones
            // UpdatedAt after now, e.g. from clock drift, would give a negative age, so it is
            // clamped to zero.
            var age = now - u.UpdatedAt;
            transforming.Add(new TransformRow(u.CloudMediaId, u.FilePath, false,
                age < TimeSpan.Zero ? TimeSpan.Zero : age, string.Empty));
        }

        // Transforming tiles first, then every failed source.
        var rows = new List<TransformRow>(transforming.Count + failed.Count);
        rows.AddRange(transforming);
        rows.AddRange(failed);
        return rows;
    }
}
