namespace SysaVan.Booth.Services.Capture.Session;

/// <summary>What the guest's screen shows the capture doing.</summary>
public enum CaptureActivity
{
    None,
    Countdown,
    Shot,
    QuickView,
    Processing,
    Reconnecting,
    Recording,
}
