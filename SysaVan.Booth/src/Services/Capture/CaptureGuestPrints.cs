using SysaVan.Booth.Models;

namespace SysaVan.Booth.Services.Capture;

/// <summary>The prints one guest may make as the event's synced flow sets it (0 is off).</summary>
public static class CaptureGuestPrints
{
    public static int FlowMax(SyncCapture capture) => capture.Printing.GuestPrints ?? 0;
}
