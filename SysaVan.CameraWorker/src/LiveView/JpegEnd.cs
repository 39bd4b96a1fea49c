using System;

namespace SysaVan.CameraWorker.LiveView;

/// <summary>
///     Finds where a JPEG actually ends, by walking its markers rather than by searching its bytes.
/// </summary>
internal static class JpegEnd
{
    /// <summary>
    ///     True with the image's length up to and including its end marker. False when this is not a JPEG
    ///     at all (no <c>FFD8</c>) or no end marker is found.
    /// </summary>
    public static bool TryFind(ReadOnlySpan<byte> data, out int length)
    {
        length = 0;
        // Anything shorter than four bytes cannot hold a start marker and a following marker, so
        // it is rejected before any indexing.
        if (data.Length < 4 || data[0] != 0xFF || data[1] != 0xD8)
            return false;
        var i = 2;
        while (i + 1 < data.Length)
        {
            if (data[i] != 0xFF)
                return false;                   // lost the marker grammar; do not guess
            byte marker = data[i + 1];
            switch (marker)
            {
                case 0xFF:                      // fill byte
                    i++;
                    continue;
                case 0xD9:                      // EOI: this is the end
                    length = i + 2;
                    return true;
                // no payload
                case >= 0xD0 and <= 0xD7:       // RST
                case 0x01:                      // TEM
                    i += 2;
                    continue;
            }

            // Markers with a payload need two length bytes after them; without those the end
            // cannot be found.
            if (i + 3 >= data.Length)
                return false;                   // segment length missing
            // Segment lengths are big-endian and count their own two bytes, so a segment of length
            // 16 moves i forward by 18.
            int segment = (data[i + 2] << 8) | data[i + 3];
            if (segment < 2)
                return false;                   // length includes its own two bytes
            i += 2 + segment;
            // After the scan header, i points at the entropy data, which is skipped by looking for
            // a real marker rather than by a length.
            if (marker == 0xDA)                 // SOS: entropy data follows, not markers
                i = AfterImageData(data, i);
        }
        return false;
    }

    /// <summary>
    ///     Entropy-coded data is byte-stuffed: a literal <c>0xFF</c> inside it is always followed by
    ///     <c>0x00</c>, and restart markers may appear within it. Any other marker ends it.
    /// </summary>
    private static int AfterImageData(ReadOnlySpan<byte> data, int i)
    {
        while (i + 1 < data.Length)
        {
            // Only 0xFF bytes matter inside image data, so the search jumps straight to the next
            // one.
            int at = data.Slice(i).IndexOf((byte)0xFF);
            // A 0xFF as the very last byte cannot be read as a marker, so the data is treated as
            // running to the end.
            if (at < 0 || i + at + 1 >= data.Length)
                return data.Length;             // no marker follows
            i += at;
            byte marker = data[i + 1];

            // 0xFF00 is a stuffed literal and 0xFFD0 to 0xFFD7 are restarts; any other marker, EOI
            // included, is handed back to the marker walk.
            if (!((marker is >= 0xD0 and <= 0xD7) || marker == 0x00))
                return i;                       // back in the frame's own structure
            i += 2;                             // stuffed byte or restart marker: still image data
        }
        return data.Length;
    }
}
