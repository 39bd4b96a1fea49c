using SysaVan.Booth.Models;

namespace SysaVan.Booth.Services.Variants;

/// <summary>The latest transform failures per event (TransformFailureStore).</summary>
public interface ITransformFailureStore
{
    void Replace(string eventId, IReadOnlyList<MediaTransformFailureDto> failures);
    IReadOnlySet<string> GetFailedSourceIds(string eventId);
    IReadOnlyList<MediaTransformFailureDto> GetFailures(string eventId);
}
