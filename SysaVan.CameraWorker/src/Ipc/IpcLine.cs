namespace SysaVan.CameraWorker.Ipc;

/// <summary>
/// What <see cref="IpcLineReader.ReadLineAsync"/> saw: a complete line - or a <c>TooLong</c> marker for a
/// line that ran past the limit, which has had its bytes released rather than buffered in full first.
/// </summary>
public sealed record IpcLine(IpcLineStatus Status, string? Text)
{
    /// <summary>
    /// Shared instances, so callers can compare with reference equality or by Status.
    /// </summary>
    public static readonly IpcLine TooLong = new(IpcLineStatus.TooLong, null);

    public static readonly IpcLine EndOfStream = new(IpcLineStatus.EndOfStream, null);

    /// <summary>
    /// Text is non-null only for Line status.
    /// </summary>
    public static IpcLine Of(string text) => new(IpcLineStatus.Line, text);
}
