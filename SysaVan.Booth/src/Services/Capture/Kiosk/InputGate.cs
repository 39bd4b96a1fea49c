/*
 * Decides whether a shutter press counts by stamping an opening time when the screen changes and
 * recording, per press, whether the button went down after that time. ScreenChanged must be called
 * on every screen change, Down on each press and Up on each release. Up answers and then forgets,
 * so each press is reported once.
 */
using System;
using SysaVan.Booth.Services.Capture.Session;

namespace SysaVan.Booth.Services.Capture.Kiosk;

/// <summary>Whether a press of the kiosk's own shutter button should count.
///
/// <para>A press counts only if it began AND finished once a screen has been
/// on for <see cref="Hold"/>. A held button fires on the way UP, so asking
/// only about the DOWN would let a press that started before the screen
/// changed count once the finger was lifted.</para>
/// </summary>
public sealed class InputGate
{
    /// <summary>How long after a screen goes on a press does not count.</summary>
    public static readonly TimeSpan Hold = CaptureSessionEngine.InputGate;

    private readonly TimeProvider _time;
    private bool _pressCounts;
    /// <summary>
    /// MinValue keeps the gate open from construction until the first screen change.
    /// </summary>
    private DateTimeOffset _opensAt = DateTimeOffset.MinValue;

    public InputGate(TimeProvider time) => _time = time;

    /// <summary>Whether a press made now would count.</summary>
    public bool IsOpen => _time.GetUtcNow() >= _opensAt;

    /// <summary>The screen the operator is looking at changed.
    ///
    /// <para>Resetting the RECORD of this press rather than only raising the bar
    /// for the next one: a press pressed while the screen was closed and
    /// released after it opened would otherwise count.</para>
    /// </summary>
    public void ScreenChanged()
    {
        _opensAt = _time.GetUtcNow() + Hold;
        _pressCounts = false;
    }

    /// <summary>The shutter button went down: whether this press began the
    /// right way is decided here, because what is asked at the release is
    /// whether it also FINISHED the right way.</summary>
    public void Down() => _pressCounts = IsOpen;

    /// <summary>The shutter button came up: whether the press counts — it began
    /// once open AND has just finished.</summary>
    public bool Up()
    {
        var counts = _pressCounts;
        // Cleared so a second Up with no Down in between never counts.
        _pressCounts = false;
        return counts;
    }
}
