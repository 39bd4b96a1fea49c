namespace SysaVan.CameraWorker.Ipc;

// Wire vocabulary. Property names are the protocol, so they stay camelCase and must not change
// without bumping CameraIpc.ProtocolVersion.

/// <summary>Host to worker.</summary>
public abstract record IpcCommand : IpcMessage
{
    /// <summary>
    /// The type string passed here must equal the record's key in IpcCodec's map, or encoding and
    /// decoding will disagree.
    /// </summary>
    protected IpcCommand(string type) : base(type)
    {
    }
}

/// <summary>Worker to host.</summary>
public abstract record IpcEvent : IpcMessage
{
    protected IpcEvent(string type) : base(type)
    {
    }
}
