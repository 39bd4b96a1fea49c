using System.Reflection;
using System.Runtime.InteropServices;
using SysaVan.CameraWorker.Drivers.Canon.Native;

namespace SysaVan.CameraWorker.Drivers.Canon;

/// <summary>
/// The camera's native library — the one seam between the driver and the SDK's exports.
/// </summary>
internal interface IEdsdk
{
    /// <summary>Called once, before anything else touches the library.</summary>
    EdsResult InitializeSdk();

    /// <summary>Called last — and balanced, count for count, against the matching `InitializeSdk()`.</summary>
    EdsResult TerminateSdk();

    /// <summary>Out: a camera-list to !Release()d once you're done with it; none where the call failed.</summary>
    EdsResult GetCameraList(out EdsRef cameraList);

    EdsResult GetChildCount(EdsRef parent, out int count);
    EdsResult GetChildAtIndex(EdsRef parent, int index, out EdsRef child);

    /// <summary>Out: unpacked out of EDSDK's fixed byte arrays into managed strings.</summary>
    EdsResult GetDeviceInfo(EdsRef camera, out EdsDeviceInfo info);

    EdsResult GetVolumeInfo(EdsRef volume, out EdsVolumeInfo info);

    EdsResult OpenSession(EdsRef camera);
    EdsResult CloseSession(EdsRef camera);

    /// <summary>!Release() a reference the library handed you. Dropping one is a leak that accumulates per shot.</summary>
    void Release(EdsRef reference);

    /// <summary>Pumps the SDK's own queued events.</summary>
    EdsResult GetEvent();

    /// <summary>
    /// Register the handler for object events. Pass <c>null</c> to unregister. The handler must
    /// `Release` the object it is given once it's done; with no handler registered, the object is
    /// released straight away.
    /// </summary>
    EdsResult SetObjectEventHandler(EdsRef camera, EdsObjectHandler? handler);

    /// <summary>Properties changing on the camera.</summary>
    EdsResult SetPropertyEventHandler(EdsRef camera, EdsPropertyHandler? handler);

    /// <summary>Camera state changes.</summary>
    EdsResult SetCameraStateEventHandler(EdsRef camera, EdsStateHandler? handler);

    EdsResult SendCommand(EdsRef camera, EdsCommand command, int parameter);

    EdsResult SendStatusCommand(EdsRef camera, EdsStatusCommand command, int parameter);

    /// <summary>Out: the property's native type and reported size, or zero for both where the call failed.</summary>
    EdsResult GetPropertySize(EdsRef reference, EdsPropertyId property, int parameter,
        out EdsDataType type, out int size);

    /// <summary>Out: the property's bytes. Use <see cref="GetPropertySize"/> for the size to ask for.</summary>
    EdsResult GetPropertyData(EdsRef reference, EdsPropertyId property, int parameter, int size, out byte[] data);

    EdsResult SetPropertyData(EdsRef reference, EdsPropertyId property, int parameter, byte[] data);

    /// <summary>Out: what the camera will take for a property.</summary>
    EdsResult GetPropertyDesc(EdsRef reference, EdsPropertyId property, out EdsPropertyDesc desc);

    EdsResult SetCapacity(EdsRef camera, int freeClusters, int bytesPerSector, bool reset);

    /// <summary>Out: the item's size, whether it's a folder, its name and its format.</summary>
    EdsResult GetDirectoryItemInfo(EdsRef item, out EdsItemInfo info);

    /// <summary>Out: a memory-backed stream.</summary>
    EdsResult CreateMemoryStream(ulong bufferSize, out EdsRef stream);

    /// <summary>Out: a file on disk the camera streams its output straight to.</summary>
    EdsResult CreateFileStream(string path, out EdsRef stream);

    /// <summary>Requests the item's bytes into the given stream. The item's own info says how many there are.</summary>
    EdsResult Download(EdsRef item, ulong readSize, EdsRef stream);

    EdsResult DownloadComplete(EdsRef item);

    /// <summary>Out: an image reference wrapping a stream for the live-view bytes.</summary>
    EdsResult CreateEvfImageRef(EdsRef stream, out EdsRef image);

    /// <summary>Downloads the current live-view frame on the camera into the given image reference.</summary>
    EdsResult DownloadEvfImage(EdsRef camera, EdsRef image);

    /// <summary>
    /// Out: a copy of the stream's first <paramref name="length"/> bytes. A fresh array rather than the
    /// SDK's own pointer, because that one is valid only while the stream is.
    /// </summary>
    EdsResult GetPointer(EdsRef stream, ulong length, out byte[] bytes);

    /// <summary>Out: how many bytes the stream currently holds.</summary>
    EdsResult GetLength(EdsRef stream, out ulong length);
}

/// <summary>The real SDK, called through <see cref="EdsNative"/>.</summary>
internal sealed class EdsdkLibrary : IEdsdk
{
    private readonly WorkerLog _log;

    // Kept in fields so the delegates handed to the SDK stay alive as long as this does.
    private readonly NativeObjectCallback _onObjectEvent;
    private readonly NativePropertyCallback _onPropertyEvent;
    private readonly NativeStateCallback _onStateEvent;

    private EdsObjectHandler? _objectHandler;
    private EdsPropertyHandler? _propertyHandler;
    private EdsStateHandler? _stateHandler;

    public EdsdkLibrary(WorkerLog log)
    {
        _log = log;
        // Bound once here and kept for this object's lifetime. Every registration hands the SDK
        // these same delegates.
        _onObjectEvent = OnObjectEvent;
        _onPropertyEvent = OnPropertyEvent;
        _onStateEvent = OnStateEvent;
    }

    public EdsResult InitializeSdk() => EdsNative.InitializeSdk();

    public EdsResult TerminateSdk() => EdsNative.TerminateSdk();

    public EdsResult GetCameraList(out EdsRef cameraList)
    {
        var result = EdsNative.GetCameraList(out var list);
        // A failed call gives None, never a partly valid reference, so the result can go straight
        // to Release.
        cameraList = result == EdsResult.Ok ? new EdsRef(list) : EdsRef.None;
        return result;
    }

    public EdsResult GetChildCount(EdsRef parent, out int count)
    {
        var result = EdsNative.GetChildCount(parent.Value, out var children);
        // The SDK reports an unsigned count. Clamping it to int.MaxValue keeps a huge value from
        // wrapping negative in the cast, and a failed call reads as zero children rather than
        // whatever the native side left behind.
        count = result == EdsResult.Ok ? (int)Math.Min(children, (uint)int.MaxValue) : 0;
        return result;
    }

    public EdsResult GetChildAtIndex(EdsRef parent, int index, out EdsRef child)
    {
        var result = EdsNative.GetChildAtIndex(parent.Value, index, out var found);
        child = result == EdsResult.Ok ? new EdsRef(found) : EdsRef.None;
        return result;
    }

    public EdsResult GetDeviceInfo(EdsRef camera, out EdsDeviceInfo info)
    {
        var result = EdsNative.GetDeviceInfo(camera.Value, out var native);
        info = result == EdsResult.Ok
            ? new EdsDeviceInfo(EdsBytes.Text(native.PortName), EdsBytes.Text(native.Description))
            : EdsDeviceInfo.None;
        return result;
    }

    public EdsResult GetVolumeInfo(EdsRef volume, out EdsVolumeInfo info)
    {
        var result = EdsNative.GetVolumeInfo(volume.Value, out var native);
        info = result == EdsResult.Ok ? new EdsVolumeInfo(native.StorageType, native.FreeSpace) : EdsVolumeInfo.None;
        return result;
    }

    public EdsResult OpenSession(EdsRef camera) => EdsNative.OpenSession(camera.Value);

    public EdsResult CloseSession(EdsRef camera) => EdsNative.CloseSession(camera.Value);

    /// <summary>
    /// A None reference is skipped, so failed out-parameters, which are always None, can be
    /// released without a check.
    /// </summary>
    public void Release(EdsRef reference)
    {
        if (!reference.IsNone)
        {
            EdsNative.Release(reference.Value);
        }
    }

    public EdsResult GetEvent() => EdsNative.GetEvent();

    public EdsResult SetObjectEventHandler(EdsRef camera, EdsObjectHandler? handler)
    {
        // The managed handler is stored before the native registration, so an event that fires
        // during the call already finds it. On unregister, null is stored and the native side gets
        // null too.
        _objectHandler = handler;
        return EdsNative.SetObjectEventHandler(camera.Value, EdsObjectEvent.All,
            handler is null ? null : _onObjectEvent, 0);
    }

    public EdsResult SetPropertyEventHandler(EdsRef camera, EdsPropertyHandler? handler)
    {
        _propertyHandler = handler;
        return EdsNative.SetPropertyEventHandler(camera.Value, EdsPropertyEvent.All,
            handler is null ? null : _onPropertyEvent, 0);
    }

    public EdsResult SetCameraStateEventHandler(EdsRef camera, EdsStateHandler? handler)
    {
        _stateHandler = handler;
        return EdsNative.SetCameraStateEventHandler(camera.Value, EdsStateEvent.All,
            handler is null ? null : _onStateEvent, 0);
    }

    public EdsResult SendCommand(EdsRef camera, EdsCommand command, int parameter) =>
        EdsNative.SendCommand(camera.Value, command, parameter);

    public EdsResult SendStatusCommand(EdsRef camera, EdsStatusCommand command, int parameter) =>
        EdsNative.SendStatusCommand(camera.Value, command, parameter);

    public EdsResult GetPropertySize(EdsRef reference, EdsPropertyId property, int parameter,
        out EdsDataType type, out int size)
    {
        var result = EdsNative.GetPropertySize(reference.Value, property, parameter, out var nativeType, out var nativeSize);
        // On failure the type is the enum's default and the size is 0, matching the interface's
        // "zero for both".
        type = result == EdsResult.Ok ? nativeType : default;
        // Same clamp as the child count, so a size above int.MaxValue can't turn negative.
        // GetPropertyData rejects a negative size.
        size = result == EdsResult.Ok ? (int)Math.Min(nativeSize, (uint)int.MaxValue) : 0;
        return result;
    }

    public EdsResult GetPropertyData(EdsRef reference, EdsPropertyId property, int parameter, int size, out byte[] data)
    {
        // A negative size is rejected before allocating. Zero is allowed and passes an empty
        // buffer to the SDK.
        ArgumentOutOfRangeException.ThrowIfNegative(size);
        var buffer = new byte[size];
        var result = EdsNative.GetPropertyData(reference.Value, property, parameter, (uint)size, buffer);
        // On failure the caller gets an empty array, not the buffer the SDK may have partly
        // filled.
        data = result == EdsResult.Ok ? buffer : Array.Empty<byte>();
        return result;
    }

    public EdsResult SetPropertyData(EdsRef reference, EdsPropertyId property, int parameter, byte[] data)
    {
        ArgumentNullException.ThrowIfNull(data);
        // The data length is passed as the size, so the caller's array must already be exactly the
        // property's native size.
        return EdsNative.SetPropertyData(reference.Value, property, parameter, (uint)data.Length, data);
    }

    public EdsResult GetPropertyDesc(EdsRef reference, EdsPropertyId property, out EdsPropertyDesc desc)
    {
        var result = EdsNative.GetPropertyDesc(reference.Value, property, out var native);
        if (result != EdsResult.Ok)
        {
            desc = EdsPropertyDesc.None;
            return result;
        }

        var values = native.Values ?? Array.Empty<int>();
        // Trust no more entries than the returned array holds, and none below zero. A Count larger
        // than Values, or a null Values, then yields a shorter or empty list rather than a range
        // exception.
        var count = Math.Clamp(native.Count, 0, values.Length);
        desc = new EdsPropertyDesc(native.Form, native.Access, values[..count]);
        return result;
    }

    public EdsResult SetCapacity(EdsRef camera, int freeClusters, int bytesPerSector, bool reset) =>
        EdsNative.SetCapacity(camera.Value, new NativeCapacity
        {
            FreeClusters = freeClusters,
            BytesPerSector = bytesPerSector,
            Reset = reset ? 1 : 0,
        });

    public EdsResult GetDirectoryItemInfo(EdsRef item, out EdsItemInfo info)
    {
        var result = EdsNative.GetDirectoryItemInfo(item.Value, out var native);
        info = result == EdsResult.Ok
            ? new EdsItemInfo(native.Size, native.IsFolder != 0, EdsBytes.Text(native.FileName), native.Format)
            : EdsItemInfo.None;
        return result;
    }

    public EdsResult CreateMemoryStream(ulong bufferSize, out EdsRef stream)
    {
        var result = EdsNative.CreateMemoryStream(bufferSize, out var created);
        stream = result == EdsResult.Ok ? new EdsRef(created) : EdsRef.None;
        return result;
    }

    public EdsResult CreateFileStream(string path, out EdsRef stream)
    {
        // The two constants are passed straight to the SDK as the file's create and access modes.
        // Every stream made here uses the same pair.
        var result = EdsNative.CreateFileStream(path, 1u, 1u, out var created);
        stream = result == EdsResult.Ok ? new EdsRef(created) : EdsRef.None;
        return result;
    }

    public EdsResult Download(EdsRef item, ulong readSize, EdsRef stream) =>
        EdsNative.Download(item.Value, readSize, stream.Value);

    public EdsResult DownloadComplete(EdsRef item) => EdsNative.DownloadComplete(item.Value);

    public EdsResult CreateEvfImageRef(EdsRef stream, out EdsRef image)
    {
        var result = EdsNative.CreateEvfImageRef(stream.Value, out var created);
        image = result == EdsResult.Ok ? new EdsRef(created) : EdsRef.None;
        return result;
    }

    public EdsResult DownloadEvfImage(EdsRef camera, EdsRef image) =>
        EdsNative.DownloadEvfImage(camera.Value, image.Value);

    public EdsResult GetPointer(EdsRef stream, ulong length, out byte[] bytes)
    {
        // This bound is what makes the (int) cast below lossless. Array.MaxLength fits in an int,
        // so any length that passes here fits too.
        ArgumentOutOfRangeException.ThrowIfGreaterThan(length, (ulong)Array.MaxLength);
        bytes = Array.Empty<byte>();

        var result = EdsNative.GetPointer(stream.Value, out var pointer);
        // A failed call, a null pointer and a zero length all give an empty array. Only the failed
        // call carries a non-Ok result, so callers must not read Ok as "bytes were copied".
        if (result != EdsResult.Ok || pointer == 0 || length == 0)
        {
            return result;
        }

        bytes = new byte[(int)length];
        // Copies out now, while the stream still owns the memory. The caller must not ask for more
        // than GetLength reports, since Marshal.Copy reads exactly bytes.Length from the pointer.
        Marshal.Copy(pointer, bytes, 0, bytes.Length);
        return result;
    }

    public EdsResult GetLength(EdsRef stream, out ulong length)
    {
        var result = EdsNative.GetLength(stream.Value, out length);
        if (result != EdsResult.Ok)
        {
            // The native call may leave any value in length on failure, so it is reset to 0 for
            // callers that ignore the result.
            length = 0;
        }

        return result;
    }

    private EdsResult OnObjectEvent(EdsObjectEvent what, nint item, nint context)
    {
        var handler = _objectHandler;
        if (handler is null)
        {
            // Nobody to take ownership of it, so it's released here.
            Release(new EdsRef(item));
            return EdsResult.Ok;
        }

        try
        {
            // From here the handler owns the item and must release it. If the handler throws, the
            // item is not released here.
            handler(what, new EdsRef(item));
        }
        catch (Exception e)
        {
            _log.Error($"The camera's object event 0x{(uint)what:X} handler threw", e);
        }

        // Ok is returned even after a handler throws. Exceptions are caught and logged so they
        // never unwind into the SDK's native caller.
        return EdsResult.Ok;
    }

    private EdsResult OnPropertyEvent(EdsPropertyEvent what, EdsPropertyId property, uint parameter, nint context)
    {
        try
        {
            // Property and state events carry no SDK reference, so nothing needs releasing when no
            // handler is set.
            _propertyHandler?.Invoke(what, property, parameter);
        }
        catch (Exception e)
        {
            _log.Error($"The camera's property event 0x{(uint)what:X} handler threw", e);
        }

        return EdsResult.Ok;
    }

    private EdsResult OnStateEvent(EdsStateEvent what, uint data, nint context)
    {
        try
        {
            _stateHandler?.Invoke(what, data);
        }
        catch (Exception e)
        {
            _log.Error($"The camera's state event 0x{(uint)what:X} handler threw", e);
        }

        return EdsResult.Ok;
    }
}

/// <summary>
/// Finds the SDK's DLLs and points the P/Invocations at them. `EDSDK.dll` is loaded by absolute path
/// from the given folder, and `NativeLibrary.SetDllImportResolver` hands that handle to every import
/// of it.
/// </summary>
internal static class EdsdkLoader
{
    /// <summary>Loads the SDK from this folder before the driver module first calls into it.</summary>
    public static EdsdkLoadResult TryLoad(string folder)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(folder))
            {
                return EdsdkLoadResult.NotInstalled("no folder to look in");
            }

            var path = Path.Combine(folder, "EDSDK.dll");
            if (!File.Exists(path))
            {
                return EdsdkLoadResult.NotInstalled("EDSDK.dll isn't in " + folder);
            }

            // EdsImage.dll is only checked for, never loaded here. A folder without it is treated
            // as not installed even when EDSDK.dll loads.
            if (!File.Exists(Path.Combine(folder, "EdsImage.dll")))
            {
                return EdsdkLoadResult.NotInstalled("EdsImage.dll isn't in " + folder);
            }

            // Parallel first calls would otherwise both load the library and both try to install
            // the resolver.
            lock (_gate)
            {
                // The library is loaded and the resolver installed only once per process. Later
                // calls, even with a different folder, report success with the new path while the
                // first handle stays in use.
                if (_library == 0)
                {
                    if (!NativeLibrary.TryLoad(path, out var loaded))
                    {
                        return EdsdkLoadResult.NotInstalled("Windows couldn't load " + path);
                    }

                    _library = loaded;
                    // SetDllImportResolver can be set only once per assembly; a second call
                    // throws. The _library check under the lock guarantees it runs once.
                    NativeLibrary.SetDllImportResolver(
                        typeof(EdsNative).Assembly, Resolve);
                }
            }

            return EdsdkLoadResult.Loaded(path);
        }
        catch (Exception e)
        {
            // Any exception, such as an unreadable path or a resolver already set elsewhere,
            // becomes a not-installed result instead of escaping to the caller.
            return EdsdkLoadResult.NotInstalled("loading the camera SDK from " + folder + " failed: " + e.Message);
        }
    }

    private static nint _library;

    private static readonly object _gate = new();

    private static nint Resolve(string name, Assembly assembly, DllImportSearchPath? searchPath)
    {
        if (!string.Equals(name, "EDSDK.dll", StringComparison.OrdinalIgnoreCase))
        {
            // Zero tells the runtime to fall back to its normal probing for every library other
            // than EDSDK.dll.
            return 0; // not ours; let the runtime do what it normally does
        }

        // Only reached after TryLoad has stored a handle, because the resolver is installed after
        // _library is set.
        return _library;
    }
}

/// <summary>Whether the SDK loaded, with the path it loaded from or why it didn't.</summary>
internal sealed record EdsdkLoadResult(bool IsInstalled, string Detail)
{
    public static EdsdkLoadResult Loaded(string path) => new(IsInstalled: true, path);

    public static EdsdkLoadResult NotInstalled(string why) => new(IsInstalled: false, why);
}
