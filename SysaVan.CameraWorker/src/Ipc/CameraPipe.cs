using System.IO.Pipes;

namespace SysaVan.CameraWorker.Ipc;

/// <summary>
/// The two ends of the host's control channel. <see cref="PipeOptions.CurrentUserOnly"/> keeps another
/// user on the machine from opening it.
/// </summary>
public static class CameraPipe
{
    // CurrentUserOnly is the access control; Asynchronous enables overlapped I/O for the async stream methods.
    private const PipeOptions Options = PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous;

    /// <summary>A name no other process would guess. The host generates it, the worker receives it as an argument.</summary>
    public static string NewName() => "SysaVan.Camera." + Guid.NewGuid().ToString("N");

    /// <summary>
    /// One server instance only, so a second process cannot open its own server under the same
    /// name.
    /// </summary>
    public static NamedPipeServerStream CreateServer(string pipeName)
        => new(pipeName, PipeDirection.InOut, maxNumberOfServerInstances: 1, PipeTransmissionMode.Byte, Options);

    /// <summary>Local server, so "." rather than a machine name.</summary>
    public static NamedPipeClientStream CreateClient(string pipeName)
        => new(serverName: ".", pipeName, PipeDirection.InOut, Options);
}
