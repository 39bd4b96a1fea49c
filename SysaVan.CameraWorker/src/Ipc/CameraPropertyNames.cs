namespace SysaVan.CameraWorker.Ipc;

// The fixed set of capture parameters, named rather than left as bare strings.
public static class CameraPropertyNames
{
    public const string AeMode = "aeMode";
    public const string Aperture = "aperture";
    public const string ShutterSpeed = "shutterSpeed";
    public const string Iso = "iso";
    public const string WhiteBalance = "whiteBalance";
    public const string ColorTemperature = "colorTemperature";
    public const string ExposureCompensation = "exposureCompensation";
    public const string ImageQuality = "imageQuality";
}
