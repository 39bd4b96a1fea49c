namespace SysaVan.Booth.Services.Imaging;

/// <summary>Trial-stamped copies of the booth's media (TrialStampService).</summary>
public interface ITrialStampService
{
    /// <summary>The stamped copy of a file, made once; null when its type isn't stamped or the stamp failed.</summary>
    Task<StampedFile?> GetOrCreateAsync(string eventId, string localMediaKey, string sourcePath, string contentType, CancellationToken ct);

    /// <summary>The stamped twin (<c>*.trial.*</c>) of a clean thumbnail; null when it couldn't be made.</summary>
    Task<string?> StampThumbnailAsync(string cleanThumbnailPath, CancellationToken ct);

    /// <summary>Removes every stamped copy and thumbnail.</summary>
    void DeleteAll();
}
