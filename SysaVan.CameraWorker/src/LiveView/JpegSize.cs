using System;

namespace SysaVan.CameraWorker.LiveView;

/// <summary>
///     Reads the pixel dimensions a viewfinder frame declares about itself.
/// </summary>
internal static class JpegSize
{
    /// <summary>
    ///     True when <paramref name="jpeg" /> carries its dimensions in a frame header found before the
    ///     image data starts.
    /// </summary>
    public static bool TryRead(ReadOnlySpan<byte> jpeg, out int width, out int height)
    {
        width = 0;
        height = 0;
        if (jpeg.Length < 4 || jpeg[0] != 0xFF || jpeg[1] != 0xD8)
            return false;   // not a JPEG at all

        var i = 2;
        // The loop needs four bytes ahead so that a segment's two length bytes can always be read.
        while (i + 3 < jpeg.Length)
        {
            if (jpeg[i] != 0xFF)
                return false;   // lost the marker structure; do not guess

            byte marker = jpeg[i + 1];
            if (marker == 0xFF) { i++; continue; }          // fill byte
            // Reaching EOI or the scan before any frame header means this frame does not declare
            // its size.
            if (marker is 0xD9 or 0xDA)
                return false;                               // end of image or image data without a frame header
            if (marker is 0x01 or >= 0xD0 and <= 0xD7)
            { i += 2; continue; }                           // no payload

            int length = (jpeg[i + 2] << 8) | jpeg[i + 3];
            if (length < 2)
                return false;                               // length includes its own two bytes

            // 0xC0..0xCF minus 0xC4 (huffman tables), 0xC8 (reserved) and 0xCC (DAC) is the frame header.
            if (marker is >= 0xC0 and <= 0xCF && marker is not (0xC4 or 0xC8 or 0xCC))
            {
                // A frame header needs the precision byte plus two bytes each of height and width,
                // so nine bytes from the marker.
                if (i + 9 > jpeg.Length)
                    return false;
                // Height comes before width in the frame header, both big-endian.
                height = (jpeg[i + 5] << 8) | jpeg[i + 6];
                width = (jpeg[i + 7] << 8) | jpeg[i + 8];
                // A zero dimension counts as not found, since it cannot size a frame.
                return width > 0 && height > 0;
            }
            i += 2 + length;
        }
        return false;
    }
}
