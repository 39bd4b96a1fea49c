namespace SysaVan.Booth.Services.Capture.Studio;

/// <summary>Where the design an event runs came from.</summary>
public enum StudioDesignSource
{
    /// <summary>The event's own studio block.</summary>
    Block,

    /// <summary>The copy of the event's design that last passed.</summary>
    LastPassing,

    /// <summary>Classic Strip, shipped with the booth.</summary>
    BuiltIn,
}
