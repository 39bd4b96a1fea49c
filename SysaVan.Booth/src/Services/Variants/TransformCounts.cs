namespace SysaVan.Booth.Services.Variants;

/// <summary>The four headline counts behind the event-local transformation gauge.</summary>
/// <param name="Uploaded">Distinct uploaded media ids (the denominator).</param>
/// <param name="Transformed">Uploaded ids owning a cached variant.</param>
/// <param name="Transforming">Uploaded, no variant yet, no failure recorded.</param>
/// <param name="Failed">Uploaded, no variant, with a recorded transform failure.</param>
public readonly record struct TransformCounts(int Uploaded, int Transformed, int Transforming, int Failed);

/// <summary>Pure classifier producing the headline uploaded/transformed/transforming/failed
/// gauge counts from a snapshot's variant and failure id sets.</summary>
public static class TransformCountsCalculator
{
    public static TransformCounts Compute(
        IReadOnlyList<string> uploadedCloudIds,
        IReadOnlySet<string> variantParentIds,
        IReadOnlySet<string> failedSourceIds)
    {
        // Duplicate uploaded ids are counted once, e.g. [a, a, b] gives Uploaded = 2.
        var counted = new HashSet<string>(uploadedCloudIds);
        int transformed = 0;
        int failed = 0;
        foreach (var id in counted)
        {
            // A variant takes precedence over a recorded failure, so an id in both sets counts as
            // transformed, never failed.
            if (variantParentIds.Contains(id)) transformed++;
            else if (failedSourceIds.Contains(id)) failed++;
        }
        // Transforming is the remainder, e.g. 10 uploaded, 6 transformed, 1 failed gives 3
        // transforming; it is never negative because each id lands in at most one bucket.
        return new TransformCounts(counted.Count, transformed, counted.Count - transformed - failed, failed);
    }
}
