namespace SysaVan.Booth.Services.Media;

/// <summary>
/// Outcome of one ffmpeg run. <paramref name="StderrTail"/> is the tail of the child's stderr,
/// kept so a failed run can be diagnosed from the log. <paramref name="Stdout"/> is the captured
/// standard output, which may be empty when the caller did not capture it.
/// <paramref name="StartFailure"/> holds the exception when the process could not be started.
/// </summary>
internal sealed record FfmpegResult(
    FfmpegEnd End,
    int ExitCode,
    string Stdout,
    string StderrTail,
    Exception? StartFailure);
