namespace SysaVan.Booth.Services.Capture;

/// <summary>
/// The AI style sample pictures of a capture event (AiStyleSamples, not in the repository yet).
/// Only its name is used so far, as an optional dependency of RealSyncService; its members come
/// with its implementation.
/// </summary>
public interface IAiStyleSamples
{
}
