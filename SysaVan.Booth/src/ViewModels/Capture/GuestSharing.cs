using SysaVan.Booth.Services.Capture;
using SysaVan.Booth.Services.Capture.Kiosk;

namespace SysaVan.Booth.ViewModels.Capture;

/// <summary>
/// The guest's approved capture as it sits on the share sheet: its QR code, the
/// print offer and run, and when the sheet ends.
/// </summary>
public sealed record GuestSharing(
    GuestQrState Qr,
    bool PrintOffered,
    int Copies,
    int CopiesMax,
    bool TwoUp,
    bool Printing,
    DateTimeOffset? EndsAt)
{
    public bool AiPrintComing { get; init; }

    public bool PrintsRunOut { get; init; }

    public bool NothingToOffer { get; init; }

    /// <summary>The status line shown to the guest, or null when there is nothing to report.</summary>
    public string? StatusLine(CaptureGuestCopy copy)
    {
        ArgumentNullException.ThrowIfNull(copy);

        // The order sets precedence: an upload outranks printing, printing outranks running out,
        // and only one line shows at a time.
        if (Qr.Uploading)
            return copy.Uploading;

        if (Printing)
            return copy.Printing;

        if (PrintsRunOut)
            return copy.PrintsRunOut;

        if (AiPrintComing)
            return copy.AiPrintComing;

        // NothingToOffer and PrintOffered never produce a line here; null leaves the status area
        // empty.
        return null;
    }

    /// <summary>What is on screen before any capture has been approved.</summary>
    public static readonly GuestSharing Waiting =
        new(Qr: GuestQrState.Waiting, PrintOffered: false, Copies: 1, CopiesMax: 1, TwoUp: false, Printing: false, EndsAt: null);
}
