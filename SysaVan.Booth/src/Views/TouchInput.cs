/*
 * Reads WPF's tablet device list into TouchTablet records and stores them in Found, together with
 * any exception raised while reading. Found stays null until FindTouchScreens is called.
 */
using System.Windows.Input;

namespace SysaVan.Booth.Views;

// Detect once at start up and store the result.
public static class TouchInput
{

    public static TouchScreensFound? Found { get; private set; }

    public static void FindTouchScreens()
    {
        Found = Find(ReadWpfTablets);
    }

    /// <summary>
    /// The reader is passed in as a delegate, so any exception it throws turns into an empty list
    /// plus that exception instead of propagating.
    /// </summary>
    internal static TouchScreensFound Find(Func<IReadOnlyList<TouchTablet>> read)
    {
        try
        {
            return new TouchScreensFound(read(), null);
        }
        catch (Exception ex)
        {
            return new TouchScreensFound([], ex);
        }
    }

    private static List<TouchTablet> ReadWpfTablets()
    {
        var devices = Tablet.TabletDevices;
        var screens = new List<TouchTablet>(devices.Count);
        foreach (TabletDevice device in devices)
        {
            // Points records the tablet's stylus device count.
            screens.Add(new TouchTablet(device.Name, device.Type, device.StylusDevices.Count));
        }
        return screens;
    }
}

public sealed record TouchTablet(string Name, TabletDeviceType Type, int Points);
