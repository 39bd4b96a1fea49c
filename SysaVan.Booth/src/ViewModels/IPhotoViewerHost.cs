namespace SysaVan.Booth.ViewModels;

/// <summary>The window the photo viewer opens over: its tiles, where their files are, and its print button.</summary>
public interface IPhotoViewerHost
{
    bool ViewOnly { get; }

    IReadOnlyList<PrintPhotoTileViewModel> VisibleTiles { get; }

    string? SourcePathFor(PrintPhotoTileViewModel tile);

    /// <summary>Prints the one photo; the line to show, or null.</summary>
    Task<string?> PrintOneAsync(PrintPhotoTileViewModel tile);
}
