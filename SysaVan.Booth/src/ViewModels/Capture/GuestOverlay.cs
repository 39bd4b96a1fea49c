/*
 * Chooses the message laid over the guest screen from booth health, and returns null when none is
 * needed. Start checks look at the disk, then the card, then the camera state, in that order.
 * Session checks apply only to four step kinds, and only while the camera is down.
 */
using SysaVan.Booth.Services.Capture;

namespace SysaVan.Booth.ViewModels.Capture;

public sealed record GuestOverlay(string Title, string? Line, GuestColors Colors)
{
    public GuestSheetLook Look => GuestSheetLook.From(Colors);
    public bool HasLine => Line is not null;

    public static GuestOverlay? ForStart(BoothHealth? health, SysaVan.Booth.Services.Capture.CaptureGuestCopy copy, GuestColors colors)
    {
        ArgumentNullException.ThrowIfNull(copy);

        if (health is null)
            return null;

        // The disk and card checks run before the camera switch, so a full disk wins even while
        // the camera is starting.
        if (health.Disk == DiskLevel.Full)
            return new GuestOverlay(copy.BoothFull, copy.SeeAttendant, colors);

        if (health.NoCard)
            return new GuestOverlay(copy.CameraNotWorking, copy.SeeAttendant, colors);

        // Any other camera state shows no overlay.
        return health.Camera switch
        {
            CameraState.Starting or CameraState.Reconnecting => new GuestOverlay(copy.CameraWaking, null, colors),
            CameraState.NoCamera => new GuestOverlay(copy.NoCamera, copy.SeeAttendant, colors),
            CameraState.CrashLoop or CameraState.VersionMismatch => new GuestOverlay(copy.CameraNotWorking, copy.SeeAttendant, colors),
            _ => null,
        };
    }

    public static GuestOverlay? ForSession(BoothHealth? health, string kind, SysaVan.Booth.Services.Capture.CaptureGuestCopy copy, GuestColors colors)
    {
        ArgumentNullException.ThrowIfNull(copy);

        if (health is not { CameraDown: true } || kind is not ("disclaimer" or "choose" or "ai_choice" or "get_ready"))
            return null;

        // Down states other than a crash loop or version mismatch show a reconnect title with no
        // attendant line.
        if (health.Camera is not (CameraState.CrashLoop or CameraState.VersionMismatch))
            return new GuestOverlay(copy.ReconnectingCamera, null, colors);

        return new GuestOverlay(copy.CameraNotWorking, copy.SeeAttendant, colors);
    }
}
