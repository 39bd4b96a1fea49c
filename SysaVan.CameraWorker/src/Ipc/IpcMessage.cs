using System.Text.Json.Serialization;

namespace SysaVan.CameraWorker.Ipc;

/// <summary>
/// Every wire message is an object whose first property is <c>type</c> - that is how you find the
/// declared record type when deserialising, and how the host dispatches without parsing payload twice.
/// </summary>
public abstract record IpcMessage
{
    protected IpcMessage(string type)
    {
        Type = type;
    }

    /// <summary>
    /// Order -2 and -1 put type and then id ahead of every subclass property, which default to
    /// order 0.
    /// </summary>
    [JsonPropertyOrder(-2)]
    public string Type { get; }

    /// <summary>Host-chosen token, echoed back on command acks; null for unsolicited events.</summary>
    [JsonPropertyOrder(-1)]
    public string? Id { get; init; }
}
