namespace SysaVan.Booth.Services.Capture;

/// <summary>Which way the camera is mounted.</summary>
public enum CameraOrientation
{
    Landscape,
    Portrait,
}
