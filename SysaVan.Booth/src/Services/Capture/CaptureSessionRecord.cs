namespace SysaVan.Booth.Services.Capture;

/// <summary>
/// One saved video clip: its file, purpose, frame rate and length in seconds; the length times the
/// fps gives the frame count, 2.5 s at 30 fps is 75.
/// </summary>
public sealed record CaptureClipLog(string File, string Purpose, double Fps, double Seconds);

/// <summary>Tijdcodes per foto en stappen van een capture-sessie.</summary>
public sealed record CaptureSessionRecord(
    string Folder,
    IReadOnlyList<CaptureShotTiming> Shots,
    DateTimeOffset? FinishedAt,
    IReadOnlyList<CaptureStepEntry> Steps,
    string Look,
    CaptureStartButton? StartButton = null,
    string? AiStyle = null,
    Studio.StudioChoiceSets? Choices = null)
{
    /// <summary>Print-id vanuit de startknop, anders uit de gebruikerskeuze.</summary>
    public string? PrintId => StartButton?.PrintId ?? Choices?.Print;
}
