using System.IO;

using Microsoft.Extensions.Logging;

using SysaVan.Booth.Services.Compositing;

using WpfMedia = System.Windows.Media;
using WpfImaging = System.Windows.Media.Imaging;

namespace SysaVan.Booth.ViewModels.Capture;

/// <summary>
/// The shots the guest's screens show, decoded once off the UI thread and reused.
/// </summary>
/// <remarks>
/// What was decoded is kept until the view lets it go (<see cref="KeepOnly" />), so the screens
/// that show the same shot share one decode.  Each is decoded at the size it's shown at, not the
/// photo's own.
/// </remarks>
public sealed class GuestPhotos
{
    /// <summary>The width a guest display's screen shows a photo at.</summary>
    public const int Large = 1920;

    /// <summary>What the preview rail's little stills are decoded at.</summary>
    public const int Small = 640;

    private readonly ILogger _log;
    /// <summary>
    /// Keyed by the decode's look, so the same photo in two looks is held twice; the Task is kept
    /// so a second caller awaits the same decode.
    /// </summary>
    private readonly Dictionary<(string Path, int Width, CaptureLook Look), Task<WpfImaging.BitmapSource?>> _loaded = [];

    public GuestPhotos(ILogger log) => _log = log;

    /// <summary>How many decodes are held.</summary>
    internal int Held => _loaded.Count;

    /// <summary>
    /// The photo at <paramref name="path" />, its longer edge no larger than <paramref name="width" />,
    /// upright and frozen: off the calling thread, and the same answer thereafter.
    /// </summary>
    // Decoded in the colours the look sets, once per look; every look without colour filters
    // shares the plain decode.
    public Task<WpfImaging.BitmapSource?> Load(string path, int width, CaptureLook look = CaptureLook.Color)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        // Every look without filters is folded into Color, so they all share one key and one
        // decode.
        if (CaptureLooks.ColourFilters(look).IsEmpty)
        {
            look = CaptureLook.Color;
        }
        if (!_loaded.TryGetValue((path, width, look), out Task<WpfImaging.BitmapSource?>? task))
        {
            // Kept at once, before it finishes, so concurrent asks on this thread share it. A
            // failed decode is kept as null and not retried until KeepOnly drops it.
            task = Task.Run(() => Decode(path, width, look));
            _loaded[(path, width, look)] = task;
        }
        return task;
    }

    /// <summary>
    /// Lets go of the decodes of every photo not among <paramref name="paths" />, at every size and
    /// look.
    /// </summary>
    public void KeepOnly(IEnumerable<string> paths)
    {
        // OrdinalIgnoreCase here but the keys in `_loaded` are ordinal, so paths differing only in
        // case are held apart yet let go together.
        HashSet<string> keep = new(paths, StringComparer.OrdinalIgnoreCase);
        foreach (var key in _loaded.Keys.Where(key => !keep.Contains(key.Path)).ToList())
        {
            _loaded.Remove(key);
        }
    }

    private WpfImaging.BitmapSource? Decode(string path, int width, CaptureLook look)
    {
        try
        {
            // Read whole first, sharing read, write and delete, so the screen holds no lock on a
            // file that's still being written or moved.
            byte[] buffer;
            using (FileStream file = new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (MemoryStream memory = new())
            {
                file.CopyTo(memory);
                buffer = memory.ToArray();
            }

            // The photo's own size and its EXIF orientation, read before the sized decode.
            int pixelWidth, pixelHeight, turn;
            using (MemoryStream source = new(buffer, writable: false))
            {
                // DelayCreation reads only the header and metadata, not the pixels, so the size
                // and orientation cost little.
                var container = WpfImaging.BitmapDecoder.Create(source, WpfImaging.BitmapCreateOptions.DelayCreation | WpfImaging.BitmapCreateOptions.IgnoreColorProfile, WpfImaging.BitmapCacheOption.None).Frames[0];
                pixelWidth = container.PixelWidth;
                pixelHeight = container.PixelHeight;
                turn = TurnOf(container);
            }
            var quarter = turn is 90 or 270;

            // Decoded at the size it's shown at: a full-size decode costs far more memory.
            WpfImaging.BitmapImage copy = new();
            copy.BeginInit();
            copy.CacheOption = WpfImaging.BitmapCacheOption.OnLoad;
            copy.CreateOptions = WpfImaging.BitmapCreateOptions.IgnoreColorProfile;
            copy.StreamSource = new MemoryStream(buffer, writable: false);

            // A photo turned a quarter is shown with its stored height across, so that's the edge
            // held to the width.
            if (quarter)
            {
                // Capped at the photo's own size, so a small photo is never decoded larger than it
                // is; WPF keeps the aspect ratio from the one edge given.
                copy.DecodePixelHeight = Math.Min(width, pixelHeight);
            }
            else
            {
                copy.DecodePixelWidth = Math.Min(width, pixelWidth);
            }
            copy.EndInit();
            // Frozen so the bitmap made on the pool thread can be used on the UI thread.
            copy.Freeze();
            WpfImaging.BitmapSource upright = copy;
            if (turn != 0)
            {
                WpfImaging.TransformedBitmap turning = new(copy, new WpfMedia.RotateTransform(turn));
                turning.Freeze();
                upright = turning;
            }

            return GuestLook.Of(upright, look);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Capture: the guest screen couldn't show the photo {Path}", path);
            return null;
        }
    }

    /// <summary>
    /// Clockwise, in degrees, that this photo must be turned to be upright, from its EXIF
    /// orientation; 0 where it has none or it can't be read.
    /// </summary>
    private static int TurnOf(WpfImaging.BitmapFrame frame)
    {
        try
        {
            var exif = (frame.Metadata as WpfImaging.BitmapMetadata)?.GetQuery("/app1/ifd/{ushort=274}");
            // EXIF tag 274: 3 and 4 turn 180, 5 and 6 turn 90, 7 and 8 turn 270; the mirrored
            // values (2, 4, 5, 7) turn but aren't flipped back.
            return exif is ushort o ? o switch { 3 or 4 => 180, 5 or 6 => 90, 7 or 8 => 270, _ => 0 } : 0;
        }
        catch (Exception ex) when (ex is NotSupportedException or InvalidOperationException or ArgumentException or System.Runtime.InteropServices.COMException)
        {
            return 0;
        }
    }
}
