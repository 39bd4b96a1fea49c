using System.Windows.Media.Imaging;
using SysaVan.Booth.ViewModels.Capture;

namespace SysaVan.Booth.Views.Capture;

/// <summary>
/// The choice tiles' pictures, decoded once per file for the life of the tiles box: a rebuild
/// for other tiles keeps the pictures it still shows. A picture that can't be read is no picture.
/// </summary>
internal sealed class TilePictures
{
    private Dictionary<string, BitmapImage?> _held = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>How many files were decoded so far.</summary>
    public int Decodes { get; private set; }

    public IReadOnlyList<BitmapImage?> For(IReadOnlyList<string?> paths)
    {
        var next = new Dictionary<string, BitmapImage?>(StringComparer.OrdinalIgnoreCase);
        var pictures = paths.Select(path =>
        {
            if (path is null) return null;
            if (!next.TryGetValue(path, out var picture) && !_held.TryGetValue(path, out picture))
            {
                Decodes++;
                try
                {
                    picture = (BitmapImage)GuestDesignScreen.Decode(path);
                }
                catch (Exception)
                {
                    picture = null;
                }
            }
            next[path] = picture;
            return picture;
        }).ToList();
        // Only what this set shows is kept, so pictures of tiles gone are let go.
        _held = next;
        return pictures;
    }
}
