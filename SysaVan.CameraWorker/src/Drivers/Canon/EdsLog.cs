using System;
using System.Collections.Generic;
using SysaVan.CameraWorker.Ipc;

namespace SysaVan.CameraWorker.Drivers.Canon;

/// <summary>Device information as the camera reports it: the port the body is plugged into, and its name.</summary>
internal sealed record EdsDeviceInfo(string PortName, string Description)
{
    /// <summary>
    /// Stands for no device. Its port and name are empty, so code that checks for it has to compare
    /// against this instance or its empty fields.
    /// </summary>
    public static readonly EdsDeviceInfo None = new(string.Empty, string.Empty);
}

/// <summary>A volume (card) on the camera: its storage type, and the room left on it.</summary>
internal sealed record EdsVolumeInfo(uint StorageType, ulong FreeBytes = 0)
{
    /// <summary>
    /// No volume: storage type zero and no free bytes, so any room check against it finds none.
    /// </summary>
    public static readonly EdsVolumeInfo None = new(0, 0);
}

/// <summary>The attributes of a directory entry on the camera.</summary>
internal sealed record EdsItemInfo(ulong Size, bool IsFolder, string FileName, uint Format)
{
    public static readonly EdsItemInfo None = new(0, false, string.Empty, 0);
}

/// <summary>
/// The settable values of a camera property, in the order the camera offers them, so the UI can present them as a picker without
/// knowing the property's type. <paramref name="Values" /> is the raw value for each choice: an EDS code for a code-valued
/// property, a number for a numeric one.
/// </summary>
internal sealed record EdsPropertyDesc(int Form, int Access, IReadOnlyList<int> Values)
{
    /// <summary>
    /// No description: empty values, so a picker built from it offers no choices.
    /// </summary>
    public static readonly EdsPropertyDesc None = new(0, 0, Array.Empty<int>());
}
