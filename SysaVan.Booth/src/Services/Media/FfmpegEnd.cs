namespace SysaVan.Booth.Services.Media;

/// <summary>How an ffmpeg/ffprobe run ended.</summary>
public enum FfmpegEnd
{
    NotStarted,
    Exited,
    TimedOut,
}
