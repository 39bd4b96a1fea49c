/*
 * Sequential layouts mirroring the SDK's structs, filled field by field in declaration order, so
 * fields must not be reordered or resized. Text fields arrive as fixed 256-byte arrays rather than
 * strings, so readers must find the terminating zero and decode the bytes themselves.
 */
using System.Runtime.InteropServices;

namespace SysaVan.CameraWorker.Drivers.Canon.Native;

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
internal struct NativeDeviceInfo
{
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = EdsNative.MaxName)]
    public byte[] PortName;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = EdsNative.MaxName)]
    public byte[] Description;

    public uint SubType;
    public uint Reserved;
}

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
internal struct NativeVolumeInfo
{
    public uint StorageType;
    public uint Access;
    public ulong MaxCapacity;
    public ulong FreeSpace;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = EdsNative.MaxName)]
    public byte[] Label;
}

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
internal struct NativeDirectoryItemInfo
{
    public ulong Size;
    public int IsFolder;
    public uint GroupId;
    public uint Option;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = EdsNative.MaxName)]
    public byte[] FileName;

    public uint Format;
    public uint DateTime;
}

[StructLayout(LayoutKind.Sequential)]
internal struct NativePropertyDesc
{
    public int Form;
    public int Access;
    /// <summary>
    /// Only the first Count of the 128 Values entries carry data.
    /// </summary>
    public int Count;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = EdsNative.MaxDescValues)]
    public int[] Values;
}

[StructLayout(LayoutKind.Sequential)]
internal struct NativeCapacity
{
    public int FreeClusters;
    public int BytesPerSector;
    /// <summary>
    /// Carries the bool reset from IEdsdk.SetCapacity as an int, nonzero for true.
    /// </summary>
    public int Reset;
}
