namespace SysaVan.CameraWorker.Ipc;

/// <summary>Protocol constants shared by both ends of the pipe. Bump <see cref="ProtocolVersion"/> on any breaking wire change.</summary>
public static class CameraIpc
{
    /// <summary>Exchanged in <c>hello</c>/<c>helloAck</c>.</summary>
    public const int ProtocolVersion = 5;

    /// <summary>
    /// Zoom value that fits the whole sensor in the live view frame.
    /// </summary>
    public const int EvfZoomFit = 1;

    public const int MinBurstMs = 250;
    /// <summary>
    /// The bounds are inclusive, checked by IsValidBurstDuration: 250 and 3000 are both accepted.
    /// </summary>
    public const int MaxBurstMs = 3000;

    /// <summary>A clip too short to be worth a file, and longer than anyone would hold the shutter down.</summary>
    public const int MinRecordMs = 500;
    /// <summary>
    /// Inclusive upper bound: a 35,000 ms recording limit is still valid.
    /// </summary>
    public const int MaxRecordMs = 35_000;

    /// <summary>Longest accepted inbound line.</summary>
    public const int MaxLineBytes = 65_536;

    /// <summary>True when the worker speaks a protocol this build understands.</summary>
    public static bool Accepts(HelloAckEvent ack)
    {
        ArgumentNullException.ThrowIfNull(ack);

        // An exact match only: a newer or older version is rejected, not negotiated down.
        return ack.ProtocolVersion == ProtocolVersion;
    }

    public static bool IsValidBurstDuration(int durationMs) => durationMs is >= MinBurstMs and <= MaxBurstMs;

    public static bool IsValidRecordDuration(int maxMs) => maxMs is >= MinRecordMs and <= MaxRecordMs;
}
