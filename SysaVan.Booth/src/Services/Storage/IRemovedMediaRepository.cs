namespace SysaVan.Booth.Services.Storage;

/// <summary>Tombstones of media removed on the dashboard; see <see cref="RemovedMediaRepository"/>.</summary>
public interface IRemovedMediaRepository
{
    IReadOnlyList<string> Record(string eventId, IEnumerable<string> localMediaKeys, DateTimeOffset now);
    bool AnyRemoved(string eventId, IEnumerable<string> localMediaKeys);
}
