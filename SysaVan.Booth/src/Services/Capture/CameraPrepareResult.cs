using SysaVan.CameraWorker.Ipc;

namespace SysaVan.Booth.Services.Capture;

/// <summary>What one preparation produced: the running mode and the wire's speed, or a reason.</summary>
public sealed record CameraPrepareResult
{
    /// <summary>
    /// Private, so every result comes from Ready or Failed and a success never carries a code.
    /// </summary>
    private CameraPrepareResult(bool succeeded, int width, int height, double fps, string? code, bool retryable,
        int recordLeadMs = 0)
    {
        Succeeded = succeeded;
        Width = width;
        Height = height;
        Fps = fps;
        Code = code;
        Retryable = retryable;
        RecordLeadMs = recordLeadMs;
    }

    public bool Succeeded { get; }
    public int Width { get; }
    public int Height { get; }
    public double Fps { get; }

    /// <summary>The worker's error code.</summary>
    public string? Code { get; }

    /// <summary>Worth another try.</summary>
    public bool Retryable { get; }

    /// <summary>
    /// The worker's lead: how long its recording sink drains after a stop; 0 when the
    /// worker ran no sink.
    /// </summary>
    public int RecordLeadMs { get; }

    /// <summary>The camera settled and its stream reads at this speed.</summary>
    public static CameraPrepareResult Ready(int width, int height, double fps, int recordLeadMs = 0) =>
        new(true, width, height, fps, null, false, recordLeadMs);

    /// <summary>The preparation failed with <paramref name="code"/>.</summary>
    public static CameraPrepareResult Failed(string code, bool retryable = false) =>
        new(false, 0, 0, 0, code, retryable);
}
