namespace SysaVan.Booth.Services.Capture.Kiosk;

/// <summary>
/// The figures of the session-timeout wind-down on the capture stage: a corner clock
/// sweeping down to zero over the last <see cref="Window"/> (once the session's clock
/// is running). A pure function of the instant; the view reads the figures as givens
/// and only arranges them.
/// </summary>
/// <param name="Seconds">Whole seconds left for the ring's centre (always ≥ 1 — a
/// moment past the timeout the ring has ended and this is <see cref="None"/>), or
/// <c>null</c> while the ring is not showing.</param>
/// <param name="Left">The share of <see cref="Window"/> still remaining, 0 → 1.
/// 0 on the None face.</param>
/// <remarks>Construct from a clock instant via <see cref="At"/>.</remarks>
public readonly record struct TimeoutRingFace(int? Seconds, double Left)
{
    /// <summary>
    /// How long before the deadline the ring appears — and the span the
    /// <see cref="Left"/> fraction covers: ten seconds.
    /// </summary>
    public static readonly TimeSpan Window = TimeSpan.FromSeconds(10);

    /// <summary>
    /// The ring at this instant: none when the clock is not running
    /// (<paramref name="endsAt"/> is <c>null</c>), nor once it has elapsed (past the
    /// deadline it reads "has timed out", not a minus figure) or while more than the
    /// window remains; otherwise Seconds ceil-rounded up (9.2 s left rides as 10) with
    /// Left the remaining fraction 0→1.
    /// </summary>
    public static TimeoutRingFace At(DateTimeOffset now, DateTimeOffset? endsAt)
    {
        // The pattern also binds the non-null deadline, so the arithmetic below needs no nullable
        // value.
        if (endsAt is not DateTimeOffset due)
        {
            return None; // the clock never started — nothing to wind down
        }

        // Under a second left still ceil-rounds to 1, so 0.3 s shows 1 with Left 0.03, and 9.2 s
        // shows 10 with Left 0.92.
        var remaining = due - now;
        // Both ends are excluded: at exactly the deadline the ring has already ended, so Seconds
        // never reads 0, while exactly ten seconds left still shows, as 10 with Left 1.
        return remaining <= TimeSpan.Zero || remaining > Window
            ? None
            : new TimeoutRingFace(
                (int)Math.Ceiling(remaining.TotalSeconds),
                remaining / Window);
    }

    /// <summary>The nothing-to-show face.</summary>
    public static readonly TimeoutRingFace None = new(default, 0);
}
