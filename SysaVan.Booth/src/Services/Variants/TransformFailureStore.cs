using SysaVan.Booth.Models;

namespace SysaVan.Booth.Services.Variants;

/// <summary>
/// In-process holder of the per-event transform-failure set fetched by
/// <see cref="MediaVariantsPollingService"/>. Readers receive immutable
/// snapshots. Empty for events never polled.
/// </summary>
public sealed class TransformFailureStore : ITransformFailureStore
{
    private readonly object _lock = new();
    private readonly Dictionary<string, Snapshot> _byEvent = new();

    /// <summary>One replace-wins store push. Failures and the derived id set install
    /// together under the lock so readers always see a matching pair.</summary>
    private sealed record Snapshot(
        IReadOnlyList<MediaTransformFailureDto> Failures,
        IReadOnlySet<string> Ids);

    /// <summary>
    /// A single shared empty snapshot is returned for events never polled; readers must not mutate
    /// it.
    /// </summary>
    private static readonly Snapshot _empty = new(
        Array.Empty<MediaTransformFailureDto>(), new HashSet<string>());

    public void Replace(string eventId, IReadOnlyList<MediaTransformFailureDto> failures)
    {
        // Distinct, non-blank sourceMediaId; first reason wins.
        var list = new List<MediaTransformFailureDto>();
        var ids = new HashSet<string>();
        // A null failure list installs an empty set, clearing any earlier failures for that event.
        if (failures is not null)
        {
            foreach (var f in failures)
            {
                // Blank ids are dropped because they could never match an uploaded id.
                if (string.IsNullOrWhiteSpace(f.SourceMediaId)) continue;
                if (!ids.Add(f.SourceMediaId)) continue;
                list.Add(f);
            }
        }
        // The snapshot is built outside the lock, so the lock covers only the dictionary swap and
        // readers are never blocked by the filtering.
        var snapshot = new Snapshot(list, ids);
        lock (_lock) _byEvent[eventId] = snapshot;
    }

    public IReadOnlySet<string> GetFailedSourceIds(string eventId) => Get(eventId).Ids;

    public IReadOnlyList<MediaTransformFailureDto> GetFailures(string eventId) => Get(eventId).Failures;

    private Snapshot Get(string eventId)
    {
        lock (_lock) return _byEvent.TryGetValue(eventId, out var s) ? s : _empty;
    }
}
