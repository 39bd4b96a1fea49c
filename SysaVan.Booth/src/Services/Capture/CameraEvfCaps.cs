using System.Collections.Generic;

namespace SysaVan.Booth.Services.Capture;
/// <summary>
/// What live view exposes for one body, as reported by the camera worker:
/// <see cref="ZoomSteps"/> is the zoom ladder the body offers, <see cref="AfMode"/> the
/// AF mode (null = no control) and <see cref="ManualFocus"/> whether manual focus is
/// available.
/// </summary>
public sealed record CameraEvfCaps(IReadOnlyList<int> ZoomSteps, int? AfMode, bool ManualFocus = false);
