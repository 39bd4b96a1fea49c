namespace SysaVan.Booth.Services.Media;

/// <summary>Applies media removed on the dashboard (RemovedMediaApplier).</summary>
public interface IRemovedMediaApplier
{
    IReadOnlyList<string> Apply(string eventId, IEnumerable<string> localMediaKeys);
}
