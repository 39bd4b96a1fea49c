using System.Globalization;
using System.Windows.Input;
using Serilog;

namespace SysaVan.Booth.Views;

/// <summary>
/// The startup summary of the touch screens and pen tablets that were found, written as one log line
/// (<c>Touch: …</c>, with <see langword="{TouchScreens:l}"/> as the placeholder).
/// <list type="bullet">
///   <item>Touch screens: <c>1 touch screen (name, N points)</c>, or the count with each screen listed.</item>
///   <item>Pen tablets are added after the screens: <c>1 pen tablet (name)</c>, or the count with each name listed.</item>
///   <item>No screen: <c>no touch screen found</c>.</item>
///   <item>A failed look for screens (<see cref="Failure"/>) gives a fixed line, logged as a warning with the exception.</item>
/// </list>
/// </summary>
public sealed record TouchScreensFound(IReadOnlyList<TouchTablet> Tablets, Exception? Failure) {
    /// <summary>The one startup line, without the <c>Touch:</c> prefix.</summary>
    public string Line {
        get {
            // A failure wins over any tablets in the list, so the line never mixes a partial list
            // with the failure notice.
            if (Failure is not null) {
                return "couldn't look for a touch screen at start, so a finger may work only as a mouse (no scrolling)";
            }

            var screens = Tablets.Where(tablet => tablet.Type == TabletDeviceType.Touch).ToList();
            // Anything that is not Touch counts as a pen tablet, so every tablet lands in exactly
            // one of the two lists.
            var pens = Tablets.Where(tablet => tablet.Type != TabletDeviceType.Touch).ToList();

            var screensPart = screens.Count switch {
                0 => "no touch screen found",
                1 => "1 touch screen (" + Screen(screens[0]) + ")",
                _ => string.Create(CultureInfo.InvariantCulture,
                    $"{screens.Count} touch screens ({string.Join("; ", screens.Select(Screen))})")
            };

            return pens.Count switch {
                0 => screensPart,
                1 => screensPart + "; 1 pen tablet (" + pens[0].Name + ")",
                _ => string.Create(CultureInfo.InvariantCulture,
                    $"{screensPart}; {pens.Count} pen tablets ({string.Join("; ", pens.Select(pen => pen.Name))})")
            };
        }
    }

    public void WriteTo(ILogger log) {
        ArgumentNullException.ThrowIfNull(log, nameof(log));
        if (Failure is not null) {
            // The :l format writes the string without quotes. A failure goes out as a warning with
            // the exception attached.
            log.Warning(Failure, "Touch: {TouchScreens:l}", Line);
            return;
        }
        log.Information("Touch: {TouchScreens:l}", Line);
    }

    /// <summary>One touch screen's clause for the one startup line; name first because that is what tells which screen.</summary>
    private static string Screen(TouchTablet screen)
        => string.Create(CultureInfo.InvariantCulture, $"{screen.Name}, {screen.Points} {(screen.Points == 1 ? "point" : "points")}");
}
