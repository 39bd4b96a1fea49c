namespace SysaVan.Booth.Services.Capture.Kiosk;

/// <summary>Takes the cloud's request to put the guest screen up (GuestScreen), as the heartbeat reads it.</summary>
public interface IShowOnMyBooth
{
    void Requested(ShowGuestScreensRequest request);
}
