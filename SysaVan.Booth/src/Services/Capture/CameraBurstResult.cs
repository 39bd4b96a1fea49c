using System.Collections.Generic;

namespace SysaVan.Booth.Services.Capture;
/// <summary>
/// A finished video take from the camera worker: the frames it recorded, the fps to
/// play them at and their size. A failed burst carries no frames, only the worker's
/// <see cref="Code"/> and whether a retry may succeed (<see cref="Retryable"/>).
/// </summary>
public sealed record CameraBurstResult
{
    private readonly IReadOnlyList<string> _frames;

    private readonly double _fps;

    private readonly int _width;

    private readonly int _height;

    private readonly string? _code;

    private readonly bool _retryable;

    /// <summary>
    /// Success is read off the frame list alone, so a recorded burst with an empty list still
    /// counts as succeeded; only Failed leaves it null.
    /// </summary>
    public bool Succeeded => Frames is not null;

    public IReadOnlyList<string> Frames => _frames;

    public double Fps => _fps;

    public int Width => _width;

    public int Height => _height;

    public string? Code => _code;

    public bool Retryable => _retryable;

    private CameraBurstResult(IReadOnlyList<string>? frames, double fps, int width, int height, string? code, bool retryable)
    {
        // Failed passes null here although the field is declared non-nullable, and Frames hands
        // that null back to callers; check Succeeded before reading it.
        _frames = frames;
        _fps = fps;
        _width = width;
        _height = height;
        _code = code;
        _retryable = retryable;
    }

    /// <summary>
    /// A recorded burst never carries a code and is never retryable, so Code is null exactly when
    /// Succeeded is true.
    /// </summary>
    public static CameraBurstResult Recorded(IReadOnlyList<string> frames, double fps, int width, int height) => new CameraBurstResult(frames: frames, fps: fps, width: width, height: height, code: null, retryable: false);

    /// <summary>
    /// Fps, width and height are zero on failure and carry no meaning there.
    /// </summary>
    public static CameraBurstResult Failed(string code, bool retryable = false) => new CameraBurstResult(null, 0.0, 0, 0, code: code, retryable: retryable);
}
