namespace SysaVan.Booth.Services.Capture.NewDesigns;

/// <summary>A new design's file and size from its booth key (the print worker and enqueuer).</summary>
public interface INewDesignFiles
{
    string? PathOf(string eventId, string localMediaKey);

    (string ContentType, int Width, int Height)? MediaOf(string eventId, string localMediaKey);
}
