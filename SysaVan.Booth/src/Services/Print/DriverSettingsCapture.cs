namespace SysaVan.Booth.Services.Print;

/// <summary>The result of one DEVMODE capture or import attempt.</summary>
public sealed record DriverSettingsCapture(
    DriverSettingsCaptureOutcome Outcome,
    byte[]? DevMode,
    string Detail);
