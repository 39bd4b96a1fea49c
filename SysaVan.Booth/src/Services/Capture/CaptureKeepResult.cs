using System.Collections.Generic;

namespace SysaVan.Booth.Services.Capture;

/// <summary>
/// CaptureKeepResult: Outcome of keeping a captured photo.
/// </summary>
/// <param name="InRoot">The storage roots that hold the file.</param>
/// <param name="Kept">Whether the file was kept.</param>
public sealed record CaptureKeepResult(IReadOnlyList<string> InRoot, bool Kept);
