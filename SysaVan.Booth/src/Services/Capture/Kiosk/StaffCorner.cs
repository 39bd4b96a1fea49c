using System;
using System.Collections.Generic;

namespace SysaVan.Booth.Services.Capture.Kiosk;

/// <summary>
/// One staff corner: three quick taps recall Settings.
/// </summary>
public sealed class StaffCorner
{
    /// <summary>Taps that open Settings, all inside <see cref="Window"/>.</summary>
    public const int Taps = 3;

    /// <summary>Edge length of the staff corner.</summary>
    public const double Size = 120;

    /// <summary>Longest gap between the first and the last of the taps.</summary>
    public static readonly TimeSpan Window = TimeSpan.FromSeconds(1.5);

    private readonly TimeProvider _time;
    private readonly Queue<DateTimeOffset> _taps = new();

    public StaffCorner(TimeProvider time)
    {
        _time = time;
    }

    /// <summary>Records one tap, discards the ones that fell out of the
    /// window, and returns true once <see cref="Taps"/> remain — the tap that
    /// completes the recall. An accepted recall starts over.</summary>
    public bool Tap()
    {
        var now = _time.GetUtcNow();
        // Taps older than the window, measured from this tap, are dropped first, so three taps
        // count only if the first and last are within 1.5 seconds of each other.
        while (_taps.Count > 0 && now - _taps.Peek() > Window)
        {
            _taps.Dequeue();
        }
        _taps.Enqueue(now);
        if (_taps.Count < Taps)
        {
            return false;
        }
        // Clearing after a recall means a fourth quick tap starts a new count and does not trigger
        // a second recall.
        _taps.Clear();
        return true;
    }
}
