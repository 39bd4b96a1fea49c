namespace SysaVan.Booth.Services.Capture.NewDesigns;

/// <summary>Puts a saved new design on the upload queue.</summary>
public interface INewDesignUploads
{
    Task<bool> AddAsync(string eventId, string watchFolder, string path, string role, string aiStyle, CancellationToken ct);
}
