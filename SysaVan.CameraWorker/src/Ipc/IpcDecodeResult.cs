/*
 * Each factory fills the fields its status needs and leaves the others null.
 */
namespace SysaVan.CameraWorker.Ipc;

/// <param name="Error">Set only when <see cref="Status"/> is <see cref="IpcDecodeStatus.Malformed"/>.</param>
public sealed record IpcDecodeResult(IpcDecodeStatus Status, IpcMessage? Message, string? TypeName, string? Error)
{
    /// <summary>
    /// TypeName is taken from the decoded message's Type.
    /// </summary>
    public static IpcDecodeResult Decoded(IpcMessage message) => new(IpcDecodeStatus.Decoded, message, message.Type, null);

    /// <summary>
    /// Keeps the unrecognised name so the caller can report it.
    /// </summary>
    public static IpcDecodeResult Unknown(string typeName) => new(IpcDecodeStatus.UnknownType, null, typeName, null);

    public static IpcDecodeResult Malformed(string error) => new(IpcDecodeStatus.Malformed, null, null, error);
}
