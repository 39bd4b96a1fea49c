namespace SysaVan.Booth.Services.Compositing;

/// <summary>Everything a template print needs, frozen, because the UI that fed it stays live.</summary>
public sealed record PrintRequest(
  IReadOnlyList<string> Shots,
  string LayoutPreset,
  LayoutTemplate? Template,
  CaptureLook Look,
  string? LogoPath = null,
  int GlamStrength = CaptureLooks.DefaultGlamStrength);

/// <summary>
/// What a template print hands back — the layout the booth prints. <see cref="FallbackReason"/>
/// says why another template stood in for the requested one, and <see cref="LogoProblem"/>
/// reports a logo that would not load.
/// </summary>
public sealed record PrintResult(PrintLayout Layout, string? FallbackReason, string? LogoProblem);
