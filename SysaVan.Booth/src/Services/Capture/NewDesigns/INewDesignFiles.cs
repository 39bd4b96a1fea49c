namespace SysaVan.Booth.Services.Capture.NewDesigns;

/// <summary>A booth key of a new design to its file and size (NewDesignFiles).</summary>
public interface INewDesignFiles
{
    string? PathOf(string eventId, string localMediaKey);

    (string ContentType, int Width, int Height)? MediaOf(string eventId, string localMediaKey);
}
