namespace SysaVan.Booth.Models;

/// <summary>Event kind for a paired device.</summary>
public enum EventType
{
    Share,
    Capture
}

/// <summary>
/// Broad cause of a failed network call.
/// </summary>
public enum NetworkErrorKind
{
    NoInternet,
    Timeout,
    Transport
}

/// <summary>Why a cached auth session is discarded.</summary>
public enum UnpairReason
{
    UserInitiated,
    ServerRevoked
}

/// <summary>State of a gallery item's AI video.</summary>
public enum AiVideoState
{
    /// <summary>No video for the item yet; also what an item absent from an answer counts as.</summary>
    None,

    /// <summary>
    /// Video is still being generated.
    /// </summary>
    Making,

    Ready,

    Failed
}
