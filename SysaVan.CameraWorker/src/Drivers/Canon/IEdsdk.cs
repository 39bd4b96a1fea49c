/*
 * Abstracts the Canon SDK calls the camera worker needs, using EdsRef handles and managed types in
 * place of the raw IntPtr and uint signatures in EdsNative. Several members reshape the native
 * call: counts and sizes are int rather than uint, SetCapacity takes three scalars instead of a
 * NativeCapacity struct, CreateFileStream takes only a path, and GetPointer returns bytes rather
 * than a pointer. InitializeSdk must succeed before any other call, and a camera needs OpenSession
 * before commands or property access.
 */
using SysaVan.CameraWorker.Drivers.Canon.Native;

namespace SysaVan.CameraWorker.Drivers.Canon;

internal interface IEdsdk
{
    EdsResult InitializeSdk();
    EdsResult TerminateSdk();

    EdsResult GetCameraList(out EdsRef cameraList);

    EdsResult GetChildCount(EdsRef parent, out int count);
    EdsResult GetChildAtIndex(EdsRef parent, int index, out EdsRef child);
    EdsResult GetDeviceInfo(EdsRef camera, out EdsDeviceInfo info);
    EdsResult GetVolumeInfo(EdsRef volume, out EdsVolumeInfo info);

    EdsResult OpenSession(EdsRef camera);
    EdsResult CloseSession(EdsRef camera);
    void Release(EdsRef reference);

    EdsResult GetEvent();
    EdsResult SetObjectEventHandler(EdsRef camera, EdsObjectHandler handler);
    EdsResult SetPropertyEventHandler(EdsRef camera, EdsPropertyHandler handler);
    EdsResult SetCameraStateEventHandler(EdsRef camera, EdsStateHandler handler);

    EdsResult SendCommand(EdsRef camera, EdsCommand command, int parameter);

    EdsResult SendStatusCommand(EdsRef camera, EdsStatusCommand command, int parameter);

    /// <summary>
    /// Call this first to learn the property's type and byte size, then pass that size to
    /// GetPropertyData so the buffer matches.
    /// </summary>
    EdsResult GetPropertySize(EdsRef reference, EdsPropertyId property, int parameter,
                              out EdsDataType type, out int size);
    EdsResult GetPropertyData(EdsRef reference, EdsPropertyId property, int parameter,
                              int size, out byte[] data);
    EdsResult SetPropertyData(EdsRef reference, EdsPropertyId property, int parameter, byte[] data);
    EdsResult GetPropertyDesc(EdsRef reference, EdsPropertyId property, out EdsPropertyDesc desc);

    EdsResult SetCapacity(EdsRef camera, int freeClusters, int bytesPerSector, bool reset);

    EdsResult GetDirectoryItemInfo(EdsRef item, out EdsItemInfo info);
    EdsResult CreateMemoryStream(ulong bufferSize, out EdsRef stream);
    EdsResult CreateFileStream(string path, out EdsRef stream);
    EdsResult Download(EdsRef item, ulong readSize, EdsRef stream);
    EdsResult DownloadComplete(EdsRef item);

    EdsResult CreateEvfImageRef(EdsRef stream, out EdsRef image);
    EdsResult DownloadEvfImage(EdsRef camera, EdsRef image);
    /// <summary>
    /// Takes the length that GetLength reports for the same stream.
    /// </summary>
    EdsResult GetPointer(EdsRef stream, ulong length, out byte[] bytes);
    EdsResult GetLength(EdsRef stream, out ulong length);
}
