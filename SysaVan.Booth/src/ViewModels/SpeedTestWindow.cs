namespace SysaVan.Booth.ViewModels;

/// <summary>The upload speed test panel: closed, or open while testing, with a result, or with a failure.</summary>
public enum SpeedTestWindow
{
    Closed,
    Testing,
    Result,
    Failed,
}
