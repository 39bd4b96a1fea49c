using System;
using System.Buffers.Binary;
using SysaVan.CameraWorker.Ipc;

namespace SysaVan.CameraWorker.Drivers.Canon.Native;

/// <summary>A point on the camera's evf display, such as the camera's evf zoom position.</summary>
/// <remarks>Four bytes a coordinate, little endian, X then Y.</remarks>
internal readonly record struct EdsPoint(int X, int Y)
{
    /// <summary>The bytes a point takes.</summary>
    public const int Bytes = sizeof(int) * 2;

    /// <summary>Reads a point from <paramref name="bytes" />, or fails when there are not enough.</summary>
    public static bool TryRead(ReadOnlySpan<byte> bytes, out EdsPoint point)
    {
        point = default;
        // The point stays default when the read fails, so a caller that ignores the result gets
        // (0, 0), not stale data.
        if (bytes.Length < Bytes) return false;
        // X comes from bytes 0 to 3 and Y from bytes 4 to 7. Any bytes after the eighth are
        // ignored.
        point = new EdsPoint(BinaryPrimitives.ReadInt32LittleEndian(bytes), BinaryPrimitives.ReadInt32LittleEndian(bytes[sizeof(int)..]));
        return true;
    }

    /// <summary>The bytes of this point, in little-endian order.</summary>
    public byte[] ToBytes()
    {
        byte[] bytes = new byte[Bytes];
        BinaryPrimitives.WriteInt32LittleEndian(bytes, X);
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(sizeof(int)), Y);
        return bytes;
    }
}

/// <summary>A width by height, in whatever unit a property of that kind is recorded in.</summary>
internal readonly record struct EdsSize(int Width, int Height)
{
    /// <summary>The bytes a size takes.</summary>
    public const int Bytes = EdsPoint.Bytes;

    /// <summary>Reads a size from <paramref name="bytes" />, or fails when there are not enough.</summary>
    public static bool TryRead(ReadOnlySpan<byte> bytes, out EdsSize size)
    {
        size = default;
        // A size has the same layout as a point, width in X's place and height in Y's, so the
        // point reader serves for both.
        if (!EdsPoint.TryRead(bytes, out EdsPoint read)) return false;
        size = new EdsSize(read.X, read.Y);
        return true;
    }

    /// <summary>The bytes of this size, in little-endian order.</summary>
    public byte[] ToBytes() => new EdsPoint(Width, Height).ToBytes();
}

/// <summary>A rectangle in a property's value, such as the evf zoom box: its top left in the first eight bytes, its size after.</summary>
internal readonly record struct EdsRect(EdsPoint Point, EdsSize Size)
{
    /// <summary>The bytes the rectangle takes.</summary>
    public const int Bytes = EdsPoint.Bytes + EdsSize.Bytes;

    /// <summary>Reads a rectangle from <paramref name="bytes" />, or fails when there are not enough.</summary>
    public static bool TryRead(ReadOnlySpan<byte> bytes, out EdsRect rect)
    {
        rect = default;
        // The one length check covers all sixteen bytes, so the two reads below cannot fail and
        // their results are discarded.
        if (bytes.Length < Bytes) return false;
        _ = EdsPoint.TryRead(bytes, out EdsPoint point);
        // The size starts at byte 8. For example, bytes 8 to 11 hold the width and bytes 12 to 15
        // the height.
        _ = EdsSize.TryRead(bytes[EdsPoint.Bytes..], out EdsSize size);
        rect = new EdsRect(point, size);
        return true;
    }

    /// <summary>The bytes of this rectangle, point then size.</summary>
    public byte[] ToBytes()
    {
        byte[] point = Point.ToBytes();
        byte[] size = Size.ToBytes();
        int offset = 0;
        byte[] bytes = new byte[point.Length + size.Length];
        // The layout mirrors TryRead: point in bytes 0 to 7, size in bytes 8 to 15, so a rectangle
        // that is written and read back comes out the same.
        new ReadOnlySpan<byte>(point).CopyTo(bytes.AsSpan(offset, point.Length));
        offset += point.Length;
        new ReadOnlySpan<byte>(size).CopyTo(bytes.AsSpan(offset, size.Length));
        offset += size.Length;
        return bytes;
    }
}
