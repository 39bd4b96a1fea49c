namespace SysaVan.Booth.Services.Capture.AiPrint;

/// <summary>What one pass does with a waiting AI-print row.</summary>
public enum CaptureAiPrintStep
{
    Wait,
    Make,
    Skip,
}
