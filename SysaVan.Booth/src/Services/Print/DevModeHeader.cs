using System.Buffers.Binary;

namespace SysaVan.Booth.Services.Print;

/// <summary>Header fields common to documented DEVMODE versions.</summary>
public readonly record struct DevModeHeader(
    ushort SpecVersion,
    ushort DriverVersion,
    ushort Size,
    ushort DriverExtra)
{
    public const int MinimumLength = 72;

    /// <summary>
    /// Offsets follow the 32-character device name, so these four ushorts start at byte 64 and end
    /// at 72.
    /// </summary>
    private const int SpecVersionOffset = 64;
    private const int DriverVersionOffset = 66;
    private const int SizeOffset = 68;
    private const int DriverExtraOffset = 70;

    /// <summary>Complete serialized length declared by the header.</summary>
    public int TotalLength => Size + DriverExtra;

    /// <summary>Attempts to read the common DEVMODE header fields.</summary>
    /// <returns><see langword="true"/> when <paramref name="devMode"/> includes the general header.</returns>
    public static bool TryParse(ReadOnlySpan<byte> devMode, out DevModeHeader header)
    {
        // Reset first so a short span leaves all fields zero.
        header = default;
        if (devMode.Length < MinimumLength)
            return false;

        // TotalLength is a ushort sum widened to int, so Size 220 plus DriverExtra 1000 gives 1220
        // without wrapping.
        header = new(
            BinaryPrimitives.ReadUInt16LittleEndian(devMode.Slice(SpecVersionOffset, sizeof(ushort))),
            BinaryPrimitives.ReadUInt16LittleEndian(devMode.Slice(DriverVersionOffset, sizeof(ushort))),
            BinaryPrimitives.ReadUInt16LittleEndian(devMode.Slice(SizeOffset, sizeof(ushort))),
            BinaryPrimitives.ReadUInt16LittleEndian(devMode.Slice(DriverExtraOffset, sizeof(ushort))));
        // A blob whose declared Size is below 72 still fills header but returns false, so callers
        // must check the result before trusting it.
        return header.Size >= MinimumLength;
    }

    /// <summary>Returns whether both values are layout-identical as far as the header can prove.</summary>
    public bool SameShapeAs(DevModeHeader other) =>
        Size == other.Size
        && DriverExtra == other.DriverExtra
        && DriverVersion == other.DriverVersion;
}
