/*
 * Decides, from an event's branding and one capture, which ways a guest may take a capture away
 * and what they are shown. From builds the value once from the branding, and returns Off when
 * there is no branding. ForSession then narrows a copy for one session's AI style and take mode.
 * Shown and Sends filter a capture's outputs using the guest-visible record and the AI kind
 * carried on the value. Every step returns a new record, so one instance can be handed to several
 * screens without any of them changing what another sees.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SysaVan.Booth.Models;
using SysaVan.Booth.Services.Capture.Session;

namespace SysaVan.Booth.Services.Capture.Kiosk;

/// <summary>What the guest gets to do after this kind of capture.
///
/// <para>One capture, three ways out — text, email, and a print. All three
/// are switched by the event's branding; the capture adds what the guest may
/// be shown and whether it makes anything to print at all.</para>
///
/// <para>An immutable value rather than loose bools, so the same decision
/// reaches every screen that needs it in one piece.</para>
/// </summary>
public sealed record GuestShareSwitches(bool Text, bool Email, bool Print)
{
    /// <summary>No way out at all — every flag down.
    ///
    /// <para>One constant, instead of leaning on the default value and reading
    /// that as a decision.</para>
    /// </summary>
    public static readonly GuestShareSwitches Off = new(false, false, false);

    /// <summary>Whether the guest sees a QR code for the capture.</summary>
    public bool Qr { get; init; }

    /// <summary>The consent line shown to the guest, trimmed. Null when the
    /// branding has none — a line with nothing to read is not kept as blank
    /// space.</summary>
    public string? Consent { get; init; }

    /// <summary>Whether an AI version follows this capture.</summary>
    public bool AiFollows { get; init; }

    /// <summary>Which kind of AI output follows. Null when there is none.</summary>
    public string? AiKind { get; init; }

    /// <summary>Whether the branding transforms automatically and the capture
    /// has an AI source that produces a transformed kind.</summary>
    public bool AiOn { get; init; }

    /// <summary>What this kind of capture may show a guest.</summary>
    public SyncCaptureGuestVisible GuestVisible { get; init; } = new();

    /// <summary>Whether this capture makes nothing to take away — a recording, which the
    /// merge turns into a movie instead.</summary>
    public bool MakesNothingToPrint { get; init; }

    /// <summary>The outputs the guest may be shown for this capture.</summary>
    public IReadOnlyList<CaptureOutput> Shown(IReadOnlyList<CaptureOutput> outputs)
    {
        // Shown returns a new list built from the input, so later changes to the list passed in do
        // not reach the result; an empty input gives an empty list.
        ArgumentNullException.ThrowIfNull(outputs);
        return [.. outputs.Where(output => CaptureKindRules.Surfaces(GuestVisible, output.Role))];
    }

    /// <summary>Which outputs get handed off for sending. Unlike <see cref="Shown"/>,
    /// this also includes the output whose role is the capture's AI kind.</summary>
    public IReadOnlyList<CaptureOutput> Sends(IReadOnlyList<CaptureOutput> outputs)
    {
        ArgumentNullException.ThrowIfNull(outputs);
        // An output is sent if it surfaces to the guest or its role equals AiKind exactly, case
        // included. With AiKind null only the surfacing test applies, so Sends then returns the
        // same outputs as Shown.
        return [.. outputs.Where(output =>
            CaptureKindRules.Surfaces(GuestVisible, output.Role) || (AiKind is not null && string.Equals(output.Role, AiKind, StringComparison.Ordinal)))];
    }

    /// <summary>The switches as they apply to one session: with the AI style off
    /// no AI output follows, and a take mode that makes nothing to print is
    /// marked as such.</summary>
    public GuestShareSwitches ForSession(string? aiStyle, string? mode = null)
    {
        // Only the exact lowercase "off" drops the AI follow-up; "Off" or null leave it as it is,
        // and AiOn is not touched here.
        var switches = string.Equals(aiStyle, "off", StringComparison.Ordinal)
            ? this with { AiFollows = false, AiKind = null }
            : this;
        // The take mode can only set MakesNothingToPrint, never clear it: a capture already marked
        // keeps the mark whatever mode is passed.
        return mode is not null && CaptureTakeMode.MakesNothingToPrintIn(mode)
            ? switches with { MakesNothingToPrint = true }
            : switches;
    }

    /// <summary>The switches for one capture under the event's branding. Off without
    /// branding, so a screen that has no decision keeps nothing on either button.
    /// Without a capture, the guest-visible record is the default one.</summary>
    public static GuestShareSwitches From(SyncBranding? branding, SyncCapture? capture = null)
    {
        if (branding is null)
        {
            return Off;
        }

        // transformed stays null without a capture or when the branding does not call the AI for
        // it, and then AiFollows is false too. AiOn below is judged separately, from
        // AutoTransformEnabled and the source alone.
        var transformed = capture is not null && CaptureKindRules.UsesAiCall(branding, capture)
            ? CaptureKindRules.TransformedKind(capture.AiSource) : null;
        return new GuestShareSwitches(branding.TextEnabled, branding.EmailEnabled, branding.PrintEnabled)
        {
            Qr = branding.QrCodeEnabled,
            Consent = string.IsNullOrWhiteSpace(branding.ConsentText) ? null : branding.ConsentText.Trim(),
            AiFollows = transformed is not null,
            AiKind = transformed,
            AiOn = capture is not null && branding.AutoTransformEnabled && CaptureKindRules.TransformedKind(capture.AiSource) is not null,
            GuestVisible = capture?.GuestVisible ?? new(),
            MakesNothingToPrint = CaptureTakeMode.MakesNothingToPrint(capture),
        };
    }
}
