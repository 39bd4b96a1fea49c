using System;

namespace SysaVan.Booth.Services.Capture;

/// <summary>
/// Whether a capture of one kind goes to the printer automatically, and in
/// how many copies.
/// </summary>
public static class CaptureAutoPrint
{
    /// <summary>
    /// Whether the switch for the capture's kind is on: <c>prints</c> for a
    /// print, <c>photos</c> for a single, <c>originals</c> when no kind is
    /// given. Any other kind never prints.
    /// </summary>
    public static bool Wants(string? captureKind, bool originals, bool prints, bool photos) =>
        captureKind switch
        {
            null => originals,
            "print" => prints,
            "single" => photos,
            _ => false
        };

    /// <summary>
    /// For a print or a single, whether the capture was kept
    /// (<paramref name="keptAt"/>) at or after its kind's switch last went on
    /// (<paramref name="printsSince"/> / <paramref name="photosSince"/>);
    /// true when that time is unknown. Always true for every other kind.
    /// </summary>
    public static bool KeptAfterSwitchOn(
        string captureKind, DateTimeOffset keptAt,
        DateTimeOffset? printsSince, DateTimeOffset? photosSince) =>
        captureKind switch
        {
            "print" => printsSince is not { } on || keptAt >= on,
            "single" => photosSince is not { } on || keptAt >= on,
            _ => true
        };

    /// <summary>
    /// The per-session copy count, clamped to one to three, for a print or a
    /// single. Every other kind is printed in one.
    /// </summary>
    public static int Copies(string captureKind, int copiesPerSession) =>
        captureKind is "print" or "single"
            ? Math.Clamp(copiesPerSession, 1, 3)
            : 1;
}
