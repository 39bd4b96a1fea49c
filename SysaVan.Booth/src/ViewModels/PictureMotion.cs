namespace SysaVan.Booth.ViewModels;

/// <summary>What a picture tile shows: a still, a looping GIF or a video (with a play mark).</summary>
public enum PictureMotion
{
    Still,
    Gif,
    Video,
}
