namespace SysaVan.Booth.ViewModels.Capture;

/// <summary>What Camera Check is layered over.</summary>
public enum CameraCheckHost
{
    Settings,
    Guest,
    Dashboard,
}

/// <summary>Where Camera Check's test video is in its run.</summary>
public enum CameraCheckVideoStep
{
    None,
    Preparing,
    Filming,
    Playing,
}
