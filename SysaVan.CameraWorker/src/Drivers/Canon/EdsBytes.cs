using System.Buffers.Binary;

namespace SysaVan.CameraWorker.Drivers.Canon;

/// <summary>
/// The bytes Canon's property values and file names arrive as, read and written in the camera's
/// own notation — <c>EdsFileName</c> is a 256-byte C string.
/// </summary>
internal static class EdsBytes
{
    /// <summary>The text up to the first NUL, as UTF-8.</summary>
    public static string Text(ReadOnlySpan<byte> bytes)
    {
        // Anything after the first NUL is ignored; with no NUL the whole span is decoded.
        var nul = bytes.IndexOf((byte)0);
        return System.Text.Encoding.UTF8.GetString(nul < 0 ? bytes : bytes[..nul]);
    }

    /// <summary>The one UInt32 a 4-byte property value is, little-endian; <c>false</c> when there are fewer than four bytes.</summary>
    public static bool TryUInt32(ReadOnlySpan<byte> bytes, out uint value) =>
        BinaryPrimitives.TryReadUInt32LittleEndian(bytes, out value);

    /// <summary>The little-endian bytes of <paramref name="value"/> — the property a write carries.</summary>
    public static byte[] Of(uint value)
    {
        // Always four bytes, least significant first: 0x0113FF0F becomes 0F FF 13 01.
        var bytes = new byte[sizeof(uint)];
        BinaryPrimitives.WriteUInt32LittleEndian(bytes, value);
        return bytes;
    }
}
