using SysaVan.CameraWorker.Ipc;

namespace SysaVan.Booth.Services.Capture;

/// <summary>
/// The live-view zoom window, in the camera's own coordinate space.
/// </summary>
public sealed record CameraEvfState(int Zoom, int RectX, int RectY, int RectWidth, int RectHeight,
    int CoordinateWidth, int CoordinateHeight)
{
    /// <summary>
    /// Copies the worker's event field for field, so the record holds no reference to the wire
    /// type.
    /// </summary>
    internal static CameraEvfState From(EvfStateEvent state) =>
        new(state.Zoom, state.RectX, state.RectY, state.RectWidth, state.RectHeight,
            state.CoordinateWidth, state.CoordinateHeight);
}
