namespace SysaVan.CameraWorker;

/// <summary>
/// Why the worker process exited, so the API can tell why a run ended.
/// </summary>
internal static class WorkerExitCode
{
    /// <summary>Done what was asked.</summary>
    public const int Ok = 0;

    /// <summary>
    /// The arguments the worker was started with could not be used.
    /// </summary>
    public const int BadArguments = 2;

    /// <summary>The pipe the API listens on did not come up.</summary>
    public const int PipeUnavailable = 3;

    /// <summary>
    /// The process is not a 64-bit one, which the camera SDK needs.
    /// </summary>
    public const int Not64Bit = 4;

    /// <summary>
    /// A diagnose probe reached the end of its listing but could not write its report.
    /// </summary>
    public const int ProbeReportUnwritten = 5;
}
