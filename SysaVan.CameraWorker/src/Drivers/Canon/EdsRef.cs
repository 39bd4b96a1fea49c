namespace SysaVan.CameraWorker.Drivers.Canon;

/// <summary>A reference to an SDK object (a camera, a volume, a file item, a stream…). 0 is none.</summary>
internal readonly record struct EdsRef(nint Value)
{
    /// <summary>
    /// Left at its default, so Value is zero and IsNone is true.
    /// </summary>
    public static readonly EdsRef None;

    public bool IsNone => Value == 0;
}
