using System.Buffers.Binary;

namespace SysaVan.Booth.Services.Capture.Session;

/// <summary>
/// Sets a JPEG's EXIF orientation without touching its picture: the tag is rewritten where the
/// file's EXIF has it, and a small EXIF block holding only the orientation goes in where it has none.
/// </summary>
public static class JpegOrientation
{
    private const ushort OrientationTag = 0x0112;

    public static async Task StampAsync(string path, ushort exif, CancellationToken ct = default)
    {
        var bytes = await File.ReadAllBytesAsync(path, ct).ConfigureAwait(false);
        if (bytes.Length < 4 || bytes[0] != 0xFF || bytes[1] != 0xD8)
            throw new InvalidDataException($"{Path.GetFileName(path)} isn't a JPEG");
        if (TryRewrite(bytes, exif))
        {
            await AtomicFile.WriteAllBytesAsync(path, bytes, ct).ConfigureAwait(false);
            return;
        }

        // APP1 "Exif\0\0", a little-endian TIFF header, and IFD0 with the one orientation entry.
        byte[] block =
        [
            0xFF, 0xE1, 0x00, 0x22, (byte)'E', (byte)'x', (byte)'i', (byte)'f', 0, 0,
            (byte)'I', (byte)'I', 0x2A, 0x00, 0x08, 0x00, 0x00, 0x00,
            0x01, 0x00, 0x12, 0x01, 0x03, 0x00, 0x01, 0x00, 0x00, 0x00, (byte)exif, (byte)(exif >> 8), 0x00, 0x00,
            0x00, 0x00, 0x00, 0x00,
        ];
        await AtomicFile.WriteAllBytesAsync(path, [.. bytes.AsSpan(0, 2), .. block, .. bytes.AsSpan(2)], ct).ConfigureAwait(false);
    }

    /// <summary>Rewrites the orientation entry of the file's first EXIF block; false when there is none to rewrite.</summary>
    private static bool TryRewrite(byte[] bytes, ushort exif)
    {
        var at = 2;
        // Segments run until the picture data starts.
        while (at + 4 <= bytes.Length && bytes[at] == 0xFF && bytes[at + 1] is not (0xDA or 0xD9))
        {
            var length = BinaryPrimitives.ReadUInt16BigEndian(bytes.AsSpan(at + 2));
            var tiff = at + 10;
            if (bytes[at + 1] == 0xE1 && length >= 16 && tiff + 8 <= bytes.Length
                && bytes.AsSpan(at + 4, 6).SequenceEqual("Exif\0\0"u8))
            {
                var little = bytes[tiff] == (byte)'I';
                var ifd = tiff + (int)Read32(bytes, tiff + 4, little);
                if (ifd + 2 > bytes.Length) return false;
                var count = Read16(bytes, ifd, little);
                for (var entry = ifd + 2; entry + 12 <= bytes.Length && entry < ifd + 2 + count * 12; entry += 12)
                {
                    if (Read16(bytes, entry, little) != OrientationTag) continue;
                    if (little) BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan(entry + 8), exif);
                    else BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(entry + 8), exif);
                    return true;
                }
                return false;
            }
            at += 2 + length;
        }
        return false;
    }

    private static ushort Read16(byte[] bytes, int at, bool little) => little
        ? BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(at))
        : BinaryPrimitives.ReadUInt16BigEndian(bytes.AsSpan(at));

    private static uint Read32(byte[] bytes, int at, bool little) => little
        ? BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(at))
        : BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(at));
}
