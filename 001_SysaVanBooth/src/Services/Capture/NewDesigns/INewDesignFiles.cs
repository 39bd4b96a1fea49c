namespace SysaVan.Booth.Services.Capture.NewDesigns;

/// <summary>Finds a new design's file and its media facts, for the print queue and the print worker.</summary>
public interface INewDesignFiles
{
    string? PathOf(string eventId, string localMediaKey);
    (string ContentType, int Width, int Height)? MediaOf(string eventId, string localMediaKey);
}
