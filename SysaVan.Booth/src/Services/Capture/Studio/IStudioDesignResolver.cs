namespace SysaVan.Booth.Services.Capture.Studio;

/// <summary>The design an event runs (<see cref="StudioDesignResolver"/>).</summary>
public interface IStudioDesignResolver
{
    Task<StudioDesignChoice> ResolveAsync(string eventId, CancellationToken ct = default);

    Task<StudioDesignChoice> ResolveOwnAsync(string eventId, CancellationToken ct = default);
}
