using System.Drawing;
using System.Drawing.Imaging;
using Microsoft.Extensions.Logging;
using SysaVan.Booth.Services.Capture;

namespace SysaVan.Booth.Services.Diagnostics;

/// <summary>
/// A shot of the guest screen into the report folder: it shows the screen is there and what it
/// draws. The guest screen is the one that isn't the operator's; a booth with one screen shows the
/// guest view on it.
/// </summary>
internal static class GuestScreenShot
{
    public const string Step = "Guest screen";
    public const string FileName = "guest-screen.png";

    public static Task<HardwareCheckStep> TakeAsync(IGuestMonitors monitors, string folder, ILogger log) =>
        Task.Run(() =>
        {
            try
            {
                var screens = monitors.List();
                var guest = screens.FirstOrDefault(screen => !screen.IsPrimary) ?? screens.FirstOrDefault();
                if (guest is null)
                {
                    return HardwareCheckStep.Failed(Step, "Windows lists no screen");
                }

                Directory.CreateDirectory(folder);
                using (var shot = new Bitmap(guest.Width, guest.Height))
                {
                    using (var graphics = Graphics.FromImage(shot))
                    {
                        graphics.CopyFromScreen(guest.Left, guest.Top, 0, 0, shot.Size);
                    }

                    shot.Save(Path.Combine(folder, FileName), ImageFormat.Png);
                }

                return HardwareCheckStep.Passed(Step,
                    $"{FileName}: {guest.DeviceName}, {guest.Width}x{guest.Height} at {guest.Display.ScalePercent}%{(screens.Count == 1 ? ", the only screen" : "")}");
            }
            catch (Exception e)
            {
                // Screens and their pixels come from user32 and GDI: a machine without them, or a
                // desktop that can't be read (locked, no session), fails the step, not the check. The
                // message goes on one line, so it stays in its table cell.
                log.LogWarning(e, "Hardware check: the guest screen couldn't be shot");
                return HardwareCheckStep.Failed(Step, "The guest screen couldn't be shot: " + e.Message.ReplaceLineEndings(" "));
            }
        });
}
