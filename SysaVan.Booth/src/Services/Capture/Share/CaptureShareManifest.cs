using SysaVan.Booth.Models;

namespace SysaVan.Booth.Services.Capture.Share;

/// <summary>
/// The branding and capture settings a booth shares for its captures.
/// </summary>
public sealed record CaptureShareManifest(SyncBranding Branding, SyncCapture Capture);
