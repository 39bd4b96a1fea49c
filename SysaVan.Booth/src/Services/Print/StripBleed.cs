using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace SysaVan.Booth.Services.Print;

/// <summary>
/// Outward extension of the print page by a mirror reflection of the edge rows
/// and columns, so the printer gets slack paper around the image without a
/// visible border.
/// </summary>
internal static class StripBleed
{
    /// <summary>
    /// Output is always 32bpp ARGB and grows by twice each margin, e.g. a 1200x1800 source with
    /// margins 36/24 gives 1272x1848. The caller owns and disposes the result.
    /// </summary>
    public static Bitmap Extend(Bitmap source, int marginX, int marginY)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentOutOfRangeException.ThrowIfNegative(marginX);
        ArgumentOutOfRangeException.ThrowIfNegative(marginY);

        var srcW = source.Width;
        var srcH = source.Height;
        var bitmap = new Bitmap(srcW + 2 * marginX, srcH + 2 * marginY, PixelFormat.Format32bppArgb);
        try
        {
            var read = source.LockBits(new Rectangle(0, 0, srcW, srcH),
                ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                var write = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height),
                    ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                try
                {
                    var row = new int[srcW];
                    var extended = new int[bitmap.Width];
                    for (var destY = 0; destY < bitmap.Height; destY++)
                    {
                        // Every destination row, including margin rows, reads one whole source
                        // row; rows above the image reflect downward, so destY 0 with marginY 2
                        // reads source row 1.
                        var readAt = read.Scan0 + Mirror(destY - marginY, srcH) * read.Stride;
                        Marshal.Copy(readAt, row, 0, srcW);
                        for (var destX = 0; destX < extended.Length; destX++)
                            extended[destX] = row[Mirror(destX - marginX, srcW)];
                        // Stride can exceed width * 4 for padding, so each row is addressed by
                        // Stride rather than packed back to back.
                        Marshal.Copy(extended, 0, write.Scan0 + destY * write.Stride, extended.Length);
                    }
                }
                finally
                {
                    bitmap.UnlockBits(write);
                }
            }
            finally
            {
                source.UnlockBits(read);
            }
        }
        catch
        {
            // The new bitmap is disposed only on failure; on success ownership passes to the
            // caller.
            bitmap.Dispose();
            throw;
        }

        return bitmap;
    }

    /// <summary>
    /// Reflect an out-of-range index back into the image, repeating the edge pixel:
    /// -1 maps to 0, -2 to 1, length to length - 1. The period is 2 * length.
    /// </summary>
    private static int Mirror(int index, int length)
    {
        // A zero length makes the period zero and the modulo throw, so an empty source cannot be
        // extended.
        var period = 2 * length;
        // Adding the period before the second modulo keeps negative indices positive: -1 with
        // length 4 gives 7, which folds to 0.
        var position = ((index % period) + period) % period;
        return position < length ? position : period - 1 - position;
    }
}
