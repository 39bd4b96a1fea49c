/*
 * Declares the P/Invoke entry points into the Canon SDK library and the three callback delegate
 * types it calls back through. Each import binds one exported name exactly, with ExactSpelling so
 * the marshaler does not try A- or W-suffixed variants, and limits the library search to the
 * System32 directory. Handles travel as IntPtr, results as EdsResult, and the EdsStructs types
 * carry device, volume, item, descriptor and capacity data. The usual SDK order is InitializeSdk,
 * GetCameraList, GetChildAtIndex, OpenSession, then commands, property calls and downloads, with
 * TerminateSdk last.
 */
using System;
using System.Runtime.InteropServices;

namespace SysaVan.CameraWorker.Drivers.Canon.Native;

internal static class EdsNative
{
    public const string Library = "EDSDK.dll";
    public const string ImageLibrary = "EdsImage.dll";

    /// <summary>
    /// Length of each fixed text field in the native structs, used as SizeConst so the marshaler
    /// copies exactly that many bytes.
    /// </summary>
    public const int MaxName = 256;

    // EdsPropertyDesc::EdsInt32 Values[kEdsMaxDescCount].
    public const int MaxDescValues = 128;

    [DllImport(EdsNative.Library, EntryPoint = "EdsInitializeSDK", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    public static extern EdsResult InitializeSdk();

    [DllImport(EdsNative.Library, EntryPoint = "EdsTerminateSDK", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    public static extern EdsResult TerminateSdk();

    [DllImport(EdsNative.Library, EntryPoint = "EdsGetCameraList", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    public static extern EdsResult GetCameraList(out IntPtr cameraList);

    [DllImport(EdsNative.Library, EntryPoint = "EdsGetChildCount", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    public static extern EdsResult GetChildCount(IntPtr parent, out uint count);

    [DllImport(EdsNative.Library, EntryPoint = "EdsGetChildAtIndex", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    public static extern EdsResult GetChildAtIndex(IntPtr parent, int index, out IntPtr child);

    [DllImport(EdsNative.Library, EntryPoint = "EdsGetDeviceInfo", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    public static extern EdsResult GetDeviceInfo(IntPtr camera, out NativeDeviceInfo info);

    [DllImport(EdsNative.Library, EntryPoint = "EdsGetVolumeInfo", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    public static extern EdsResult GetVolumeInfo(IntPtr volume, out NativeVolumeInfo info);

    [DllImport(EdsNative.Library, EntryPoint = "EdsOpenSession", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    public static extern EdsResult OpenSession(IntPtr camera);

    [DllImport(EdsNative.Library, EntryPoint = "EdsCloseSession", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    public static extern EdsResult CloseSession(IntPtr camera);

    [DllImport(EdsNative.Library, EntryPoint = "EdsRelease", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    public static extern uint Release(IntPtr reference);

    [DllImport(EdsNative.Library, EntryPoint = "EdsGetEvent", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    public static extern EdsResult GetEvent();

    [DllImport(EdsNative.Library, EntryPoint = "EdsSetObjectEventHandler", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    public static extern EdsResult SetObjectEventHandler(
        IntPtr camera, EdsObjectEvent which, NativeObjectCallback callback, IntPtr context);

    [DllImport(EdsNative.Library, EntryPoint = "EdsSetPropertyEventHandler", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    public static extern EdsResult SetPropertyEventHandler(
        IntPtr camera, EdsPropertyEvent which, NativePropertyCallback callback, IntPtr context);

    [DllImport(EdsNative.Library, EntryPoint = "EdsSetCameraStateEventHandler", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    public static extern EdsResult SetCameraStateEventHandler(
        IntPtr camera, EdsStateEvent which, NativeStateCallback callback, IntPtr context);

    [DllImport(EdsNative.Library, EntryPoint = "EdsSendCommand", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    public static extern EdsResult SendCommand(IntPtr camera, EdsCommand command, int parameter);

    [DllImport(EdsNative.Library, EntryPoint = "EdsSendStatusCommand", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    public static extern EdsResult SendStatusCommand(IntPtr camera, EdsStatusCommand command, int parameter);

    [DllImport(EdsNative.Library, EntryPoint = "EdsGetPropertySize", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    public static extern EdsResult GetPropertySize(
        IntPtr reference, EdsPropertyId property, int parameter,
        out EdsDataType type, out uint size);

    [DllImport(EdsNative.Library, EntryPoint = "EdsGetPropertyData", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    public static extern EdsResult GetPropertyData(
        IntPtr reference, EdsPropertyId property, int parameter, uint size,
        [Out] byte[] data);

    [DllImport(EdsNative.Library, EntryPoint = "EdsSetPropertyData", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    public static extern EdsResult SetPropertyData(
        IntPtr reference, EdsPropertyId property, int parameter, uint size, byte[] data);

    [DllImport(EdsNative.Library, EntryPoint = "EdsGetPropertyDesc", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    public static extern EdsResult GetPropertyDesc(
        IntPtr reference, EdsPropertyId property, out NativePropertyDesc desc);

    [DllImport(EdsNative.Library, EntryPoint = "EdsSetCapacity", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    public static extern EdsResult SetCapacity(IntPtr camera, NativeCapacity capacity);

    [DllImport(EdsNative.Library, EntryPoint = "EdsGetDirectoryItemInfo", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    public static extern EdsResult GetDirectoryItemInfo(IntPtr item, out NativeDirectoryItemInfo info);

    [DllImport(EdsNative.Library, EntryPoint = "EdsCreateMemoryStream", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    public static extern EdsResult CreateMemoryStream(ulong bufferSize, out IntPtr stream);

    [DllImport(EdsNative.Library, EntryPoint = "EdsCreateFileStreamEx", ExactSpelling = true, CharSet = CharSet.Unicode)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    public static extern EdsResult CreateFileStream(
        string fileName, uint createDisposition, uint desiredAccess, out IntPtr stream);

    [DllImport(EdsNative.Library, EntryPoint = "EdsDownload", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    public static extern EdsResult Download(IntPtr item, ulong readSize, IntPtr stream);

    [DllImport(EdsNative.Library, EntryPoint = "EdsDownloadComplete", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    public static extern EdsResult DownloadComplete(IntPtr item);

    [DllImport(EdsNative.Library, EntryPoint = "EdsCreateEvfImageRef", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    public static extern EdsResult CreateEvfImageRef(IntPtr stream, out IntPtr image);

    [DllImport(EdsNative.Library, EntryPoint = "EdsDownloadEvfImage", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    public static extern EdsResult DownloadEvfImage(IntPtr camera, IntPtr image);

    [DllImport(EdsNative.Library, EntryPoint = "EdsGetPointer", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    public static extern EdsResult GetPointer(IntPtr stream, out IntPtr pointer);

    [DllImport(EdsNative.Library, EntryPoint = "EdsGetLength", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    public static extern EdsResult GetLength(IntPtr stream, out ulong length);
}

/// <summary>
/// Winapi selects the platform's default calling convention, which all three callback delegates
/// use.
/// </summary>
[UnmanagedFunctionPointer(CallingConvention.Winapi)]
internal delegate EdsResult NativeObjectCallback(EdsObjectEvent what, IntPtr item, IntPtr context);

[UnmanagedFunctionPointer(CallingConvention.Winapi)]
internal delegate EdsResult NativeStateCallback(EdsStateEvent what, uint data, IntPtr context);

[UnmanagedFunctionPointer(CallingConvention.Winapi)]
internal delegate EdsResult NativePropertyCallback(
    EdsPropertyEvent what, EdsPropertyId property, uint parameter, IntPtr context);
