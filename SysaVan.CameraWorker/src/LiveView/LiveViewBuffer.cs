using System;

namespace SysaVan.CameraWorker.LiveView;

/// <summary>
///     The layout of a shared-memory mailbox of JPEG frames: a fixed header followed by the JPEG.
/// </summary>
public static class LiveViewBuffer
{
    /// <summary>
    ///     The layout's own version.
    /// </summary>
    public const int LayoutVersion = 1;
    /// <summary>
    /// The header takes the first 32 bytes and the JPEG starts right after it, so a buffer's usable
    /// capacity is its size minus 32.
    /// </summary>
    public const int HeaderBytes = 32;

    /// <summary>
    /// Eight mebibytes by default, that is 8,388,608 bytes including the header.
    /// </summary>
    public const int DefaultCapacityBytes = 8 * 1024 * 1024;

    /// <summary>
    /// The sequence is an eight-byte value at offset 0; length, width, height and layout version
    /// follow at four-byte steps from offset 8.
    /// </summary>
    internal const int SequenceOffset = 0;
    internal const int LengthOffset = 8;
    internal const int WidthOffset = 12;
    internal const int HeightOffset = 16;
    internal const int LayoutOffset = 20;

    /// <summary>A fresh, unique name for a buffer.</summary>
    public static string NewName() => "SysaVan.LiveView." + Guid.NewGuid().ToString("N");
}

/// <summary>
///     One frame as a reader received it.
/// </summary>
public sealed record LiveViewFrame(long Number, int Width, int Height, byte[] Jpeg)
{
    /// <summary>No frame exists yet.</summary>
    public static readonly LiveViewFrame None = new(0, 0, 0, Array.Empty<byte>());
}
