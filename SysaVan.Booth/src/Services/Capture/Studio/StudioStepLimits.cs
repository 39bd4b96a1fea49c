namespace SysaVan.Booth.Services.Capture.Studio;

/// <summary>The bounds a take_photos step's recording lengths are held to, in seconds.</summary>
public static class StudioStepLimits
{
    public static readonly (int Min, int Max) VideoSeconds = (3, 30);

    public static readonly (int Min, int Max) SlowmoSeconds = (2, 5);
}
