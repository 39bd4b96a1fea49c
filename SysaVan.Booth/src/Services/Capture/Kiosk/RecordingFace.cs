/*
 * Turns an instant, an end time, the recording length and an optional time from which Done turns
 * true into the seconds, bar fraction and button state the recording screen draws, plus its m:ss
 * label.
 */
using System;
using System.Linq;

namespace SysaVan.Booth.Services.Capture.Kiosk;

/// <summary>What the recording screen shows for one instant, worked out apart from
/// the clock and the window.
///
/// <para>Three things have to agree — the seconds left, the bar under them, and
/// which button is drawn — so they are all worked out from one instant.</para>
/// </summary>
public readonly partial record struct RecordingFace(int? Seconds, double Left, bool Done)
{
    /// <summary>Nothing on screen — the recording has stopped, or no window is open.</summary>
    public static readonly RecordingFace None = new(null, 0, false);

    /// <summary>What to show at <paramref name="now"/>. <see cref="None"/> when the
    /// window is not open, which is how the screen knows to clear.</summary>
    public static RecordingFace At(DateTimeOffset now, DateTimeOffset until,
        TimeSpan length, DateTimeOffset? doneFrom)
    {
        var left = until - now;
        if (left <= TimeSpan.Zero)
        {
            return None;
        }
        // Seconds round up, so 65.2 s left shows 66 and TimeLeft gives "1:06". With a length of 90
        // s the bar is about 0.72, a remaining time longer than the length clamps to 1, and a zero
        // length gives 0.
        return new RecordingFace(
            (int)Math.Ceiling(left.TotalSeconds),
            length > TimeSpan.Zero ? Math.Clamp(left / length, 0, 1) : 0,
            doneFrom is { } from && now >= from);
    }

    /// <summary>The label, written here rather than by the screen so the binding is
    /// the whole of what the window does with it.</summary>
    public string TimeLeft => Seconds is { } seconds
        ? string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{seconds / 60}:{seconds % 60:00}") : string.Empty;
}
