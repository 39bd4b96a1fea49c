using System;

namespace SysaVan.Booth.Services.Capture;
/// <summary>
/// Outcome of one <see cref="ICameraControl.CaptureAsync"/>: the staged JPEG and the
/// shutter's wall-clock instant, or why the take was refused. A refusal is plain data
/// rather than an exception: <see cref="Code"/> mirrors the worker's error code and
/// <see cref="Retryable"/> tells whether another attempt may succeed.
/// </summary>
public sealed record CameraCaptureResult
{
    private readonly string? _stagingPath;

    private readonly DateTimeOffset? _shutterAt;

    private readonly string? _code;

    private readonly bool _retryable;

    /// <summary>
    /// Success hinges on the staging path alone; ShutterAt is set on exactly the same results, so a
    /// caller past this check may unwrap it.
    /// </summary>
    public bool Succeeded => StagingPath is not null;

    public string? StagingPath => _stagingPath;

    public DateTimeOffset? ShutterAt => _shutterAt;

    public string? Code => _code;

    public bool Retryable => _retryable;

    private CameraCaptureResult(string? stagingPath, DateTimeOffset? shutterAt, string? code, bool retryable)
    {
        _stagingPath = stagingPath;
        _shutterAt = shutterAt;
        _code = code;
        _retryable = retryable;
    }

    /// <summary>
    /// ShutterAt is the shutter's instant as the caller passes it, not when this result was built.
    /// </summary>
    public static CameraCaptureResult Captured(string stagingPath, DateTimeOffset shutterAt) => new CameraCaptureResult(stagingPath, shutterAt, null, retryable: false);

    /// <summary>
    /// On refusal both the path and the instant stay null, and only Code and Retryable are
    /// meaningful.
    /// </summary>
    public static CameraCaptureResult Failed(string code, bool retryable = false) => new CameraCaptureResult(null, null, code, retryable);
}
