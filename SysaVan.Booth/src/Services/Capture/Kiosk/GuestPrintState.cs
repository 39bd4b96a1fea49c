namespace SysaVan.Booth.Services.Capture.Kiosk;

/// <summary>The printing snapshot a session hands the guest-facing page (§8.3, §8.6.1) — the same
/// slice the operator Settings pages reload from <see cref="IBoothBackendClient.GetPrinterAsync"/>: whether
/// this station's default printer is ready, and the custom print count (§10.2) with the operator's
/// remaining printouts — so both behave alike without either caching it, and the service composes no
/// backend copy into its wire state. <paramref name="PrintsLeft"/> is <see langword="null"/> while the
/// service hasn't reloaded the printer since its last start — the print is the operator-side step
/// (§10.2), and it throttles the page's refresh, rather than churning each session.</summary>
public sealed record GuestPrintState(bool PrinterReady, int? GuestPrints, int? PrintsLeft,
    /// <summary>AI restyles are on — the spot grows a "Make it AI" button (§8.6.3). Applied to the
    /// book screen only: a session summary the AI made falls back to the classic print, never composing.</summary>
    bool AiPrint = false)
{
    /// <summary>Nothing known yet — what a service configured without the backend answers (§4.3).</summary>
    public static readonly GuestPrintState Unknown = new(PrinterReady: false, GuestPrints: null, PrintsLeft: null);
}
