namespace SysaVan.Booth.Services.Capture;

/// <summary>Welke start-knop, mode, print-id en look gekozen was.</summary>
public sealed record CaptureStartButton(string ButtonId, string Mode, string? PrintId, string Look);
