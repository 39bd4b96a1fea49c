namespace SysaVan.Booth.Services.Capture;

/// <summary>The take modes a camera can run, as flags.</summary>
[Flags]
public enum CameraModes
{
    None = 0,
    Photos = 1,
    Gif = 2,
    Boomerang = 4,
    Video = 8,
    Slowmo = 16,
    All = Photos | Gif | Boomerang | Video | Slowmo,
}
