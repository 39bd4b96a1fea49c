namespace SysaVan.Booth.Services.Capture;
/// <summary>
/// The recording's outcome: the clip the worker wrote, plus its size in bytes and its
/// recorded length for the manifest entry. Failure rides <see cref="Code"/> like every
/// camera result, with <see cref="Retryable"/> telling whether another attempt may succeed.
/// </summary>
public sealed record CameraClipResult
{
    private readonly string? _stagingPath;

    private readonly long _bytes;

    private readonly int _recordedMs;

    private readonly string? _code;

    private readonly bool _retryable;

    /// <summary>
    /// Like the other camera results, success is keyed on the path; Bytes and RecordedMs are zero
    /// on failure.
    /// </summary>
    public bool Succeeded => StagingPath is not null;

    public string? StagingPath => _stagingPath;

    public long Bytes => _bytes;

    public int RecordedMs => _recordedMs;

    public string? Code => _code;

    public bool Retryable => _retryable;

    private CameraClipResult(string? stagingPath, long bytes, int recordedMs, string? code, bool retryable)
    {
        _stagingPath = stagingPath;
        _bytes = bytes;
        _recordedMs = recordedMs;
        _code = code;
        _retryable = retryable;
    }

    /// <summary>
    /// RecordedMs is the length actually recorded, which may differ from the maxMs asked of
    /// RecordAsync.
    /// </summary>
    public static CameraClipResult Recorded(string stagingPath, long bytes, int recordedMs) => new CameraClipResult(stagingPath, bytes, recordedMs, null, retryable: false);

    public static CameraClipResult Failed(string code, bool retryable = false) => new CameraClipResult(null, 0L, 0, code, retryable);
}
