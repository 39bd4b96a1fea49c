using System.Windows.Media;

namespace SysaVan.Booth.ViewModels;

/// <summary>
/// One picture offered on the print queue screen, named by the key its bytes are
/// cached under. <see cref="TakenAt"/> is the original shot's capture time.
/// </summary>
public sealed record PrintPictureViewModel(string LocalMediaKey, ImageSource Picture, string Name, PictureMotion Motion = PictureMotion.Still, DateTimeOffset? TakenAt = null)
{
    /// <summary>
    /// Whether this tile shows a play mark: true for any picture that is not a still.
    /// </summary>
    public bool ShowsPlayMark => Motion is not PictureMotion.Still;

    /// <summary>
    /// What the tile shows and announces: the picture's name for a still, and
    /// "Play video" for a moving file.
    /// </summary>
    public string TileName =>
        !ShowsPlayMark
            ? Name
            : "Play video";


    /// <summary>The asset's content type read as the tile's motion: video, gif, or otherwise a still.</summary>
    internal static PictureMotion MotionOf(string contentType) =>
        contentType.StartsWith("video/", StringComparison.OrdinalIgnoreCase)
            ? PictureMotion.Video
            : contentType.Equals("image/gif", StringComparison.OrdinalIgnoreCase)
                ? PictureMotion.Gif
                : PictureMotion.Still;

    /// <summary>
    /// Shown as its name wherever the record is turned into text, not as the record's field list.
    /// </summary>
    public override string ToString() => Name;
}
