using SysaVan.Booth.Models;

namespace SysaVan.Booth.Services.Capture;

/// <summary>
/// One event's own printing choices — "Print per capture type — Prints / Photos /
/// AI Transforms / AI Print". Read-only here: the booth follows the synced program.
/// </summary>
public sealed record CaptureEventPrinting
{
    /// <summary>
    /// Only a synced event's program reaches the booth, and a printing choice the server could
    /// not mean is stopped at the edge: clamped where the booth holds one, null where it does not.
    /// </summary>
    public static CaptureEventPrinting From(SyncCapturePrinting printing)
    {
        // A null source is refused outright rather than mapped to defaults.
        ArgumentNullException.ThrowIfNull(printing);
        return new()
        {
            AutoPrint = printing.AutoPrint,
            Prints = printing.Prints,
            Photos = printing.Photos,
            AiTransforms = printing.AiTransforms,
            AiPrint = printing.AiPrint,
            Copies = printing.Copies,
            GuestPrints = printing.GuestPrints,
            EventLimit = printing.EventLimit,
        };
    }

    public bool AutoPrint { get; init; }

    /// <summary>
    /// Prints defaults to on for an instance built without From; From overwrites it with the synced
    /// value.
    /// </summary>
    public bool Prints { get; init; } = true;

    public bool Photos { get; init; }

    public bool AiTransforms { get; init; }

    public bool AiPrint { get; init; }

    public int Copies
    {
        get => _copies;
        // Clamped to 1-3 — a hand-edited manifest must not print nothing or a ten-page run.
        init => _copies = Math.Clamp(value, 1, 3);
    }

    /// <summary>Null = the booth keeps its own page count; clamped 0-10.</summary>
    public int? GuestPrints
    {
        get => _guestPrints;
        // Example: 25 becomes 10, -2 becomes 0; null passes through and keeps the booth's own
        // count.
        init => _guestPrints = value is { } v ? Math.Clamp(v, 0, 10) : null;
    }

    /// <summary>Null or outside 1-9999 holds no limit.</summary>
    public int? EventLimit
    {
        get => _eventLimit;
        // Unlike the other fields this is dropped, not clamped: 0 or 10000 become null, meaning no
        // limit.
        init => _eventLimit = value is >= 1 and <= 9999 ? value : null;
    }

    /// <summary>
    /// Without this, a record built with no Copies initializer would read 0 from the backing field,
    /// bypassing the clamp.
    /// </summary>
    public CaptureEventPrinting() { _copies = 1; _guestPrints = null; _eventLimit = null; }   // the defaults — not copies-by-0

    private readonly int _copies;
    private readonly int? _guestPrints;
    private readonly int? _eventLimit;
}

/// <summary>
/// An applied set of choices with the time each print key was last turned on. Kept separate
/// from the choices because applying the SAME choices again must not re-stamp them, or a
/// drain would remove prints that were already released.
/// </summary>
public sealed record CaptureEventPrintingApplied(
    CaptureEventPrinting Choices,
    DateTimeOffset? PrintsSince,
    DateTimeOffset? PhotosSince,
    DateTimeOffset? AiPrintSince)
{
    /// <summary>
    /// Stamps every key a press newly turned on with <paramref name="now"/>, keeping the
    /// still-on keys' stamp.
    /// </summary>
    public static CaptureEventPrintingApplied Stamp(CaptureEventPrintingApplied? before, CaptureEventPrinting choices, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(choices);
        // With no previous application, every key that is on now counts as newly on and gets
        // stamped with now.
        var wasOn = before?.Choices;
        return new(
            choices,
            WentOn(wasOn is { AutoPrint: true, Prints: true }, choices is { AutoPrint: true, Prints: true }) ? now : before?.PrintsSince,
            WentOn(wasOn is { AutoPrint: true, Photos: true }, choices is { AutoPrint: true, Photos: true }) ? now : before?.PhotosSince,
            WentOn(wasOn is { AutoPrint: true, AiPrint: true }, choices is { AutoPrint: true, AiPrint: true }) ? now : before?.AiPrintSince);
    }

    /// <summary>
    /// Only an off-to-on change re-stamps; a key that turns off keeps its old stamp, and it is
    /// re-stamped when it turns on again.
    /// </summary>
    private static bool WentOn(bool wasOn, bool isOn) => isOn && !wasOn;
}
