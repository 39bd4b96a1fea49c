/*
 * Holds one event flow's capture printing choices while they are edited and hands them back as a
 * CaptureEventPrinting record. For reads a synced manifest's capture to decide which boxes show,
 * whether the print is a strip, and whether the flow prints at all. The constructor copies the
 * given choices and drops ticks for hidden boxes. Every generated property change then runs
 * Edited, which re-ticks Prints when Auto print is on and nothing else is ticked, and raises
 * Changed. Guest prints and the event limit are tracked apart from the boxes, so Choices returns
 * them as chosen or typed.
 */
namespace SysaVan.Booth.ViewModels;

using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using SysaVan.Booth.Models;
using SysaVan.Booth.Services.Capture;
using SysaVan.Booth.Services.Capture.Studio;

// Event flow Capture printing: Auto print, What to print, copies.
public sealed partial class CaptureEventPrintingViewModel : ObservableObject
{
    public CaptureEventPrintingViewModel(
        CaptureEventPrinting choices,
        bool showsSingles,
        bool showsAi,
        bool printIsStrip,
        bool makesNothingToPrint,
        int flowGuestPrints)
    {
        ArgumentNullException.ThrowIfNull(choices);

        _given = choices;
        ShowsSingles = showsSingles;
        ShowsAi = showsAi;
        ShowsStripLine = printIsStrip;
        MakesNothingToPrint = makesNothingToPrint;

        _autoPrint = choices.AutoPrint;
        _prints = choices.Prints;
        // Ticks for boxes this flow doesn't show are dropped, so a hidden box never counts in
        // Ticked or goes back out through Choices.
        _photos = choices.Photos && showsSingles;
        _aiTransforms = choices.AiTransforms && showsAi;
        _aiPrint = choices.AiPrint && showsAi;
        _copies = choices.Copies;

        // Auto print with nothing ticked would print nothing, so Prints is ticked.
        if (_autoPrint && !_prints && !_photos && !_aiTransforms && !_aiPrint)
        {
            // Fields are set directly here, so no change handler runs and Changed is not raised
            // while the panel is built.
            _prints = true;
        }

        // Without a guest prints choice of its own, the line shows the flow's number.
        _guestPrintsChosen = choices.GuestPrints;
        // The generated setter runs OnGuestPrintsChanged only for a different value. So with no
        // choice of its own and a flow number of 4, the picker shows 4, and Choices returns null
        // until a different number is picked.
        _guestPrints = choices.GuestPrints ?? flowGuestPrints;

        _eventLimit = choices.EventLimit;
        // Invariant text gives "1500", which TryReadEventLimit reads back to the same count.
        // Setting the field directly skips OnEventLimitTextChanged, so IsEventLimitValid starts
        // true.
        _eventLimitText = choices.EventLimit?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
    }

    public static IReadOnlyList<int> CopiesChoices { get; } = [ 1, 2, 3 ];

    /// <summary>
    /// Eleven entries: 0 labelled Off, then 1 to 10 labelled with their own number.
    /// </summary>
    public static IReadOnlyList<GuestPrintsChoice> GuestPrintsChoices { get; } = new List<GuestPrintsChoice>
    {
        new(0, "Off"),
    }.Concat(Enumerable.Range(1, 10).Select(static prints => new GuestPrintsChoice(prints, prints.ToString(CultureInfo.InvariantCulture)))).ToList();

    public bool IsEditable { get; init; } = true;

    /// <summary>
    /// True only while Edited ticks Prints itself, so that the nested change handler returns
    /// without raising Changed again.
    /// </summary>
    private bool _settling;

    /// <summary>
    /// Choices builds from this record with `with`, so fields this panel doesn't edit pass through
    /// as given.
    /// </summary>
    private readonly CaptureEventPrinting _given;

    /// <summary>
    /// Null until the guest prints picker changes. Choices returns this value, not the shown
    /// number.
    /// </summary>
    private int? _guestPrintsChosen;
    /// <summary>
    /// The last valid typed limit. Invalid text leaves it as it was.
    /// </summary>
    private int? _eventLimit;

    [ObservableProperty]
    private bool _autoPrint;

    /// <summary>
    /// Every tick notifies all four CanUntick properties, because each of them depends on Ticked.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanUntickPrints), nameof(CanUntickSingles), nameof(CanUntickAiPhotos), nameof(CanUntickAiPrint))]
    private bool _prints;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanUntickPrints), nameof(CanUntickSingles), nameof(CanUntickAiPhotos), nameof(CanUntickAiPrint))]
    private bool _photos;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanUntickPrints), nameof(CanUntickSingles), nameof(CanUntickAiPhotos), nameof(CanUntickAiPrint))]
    private bool _aiTransforms;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanUntickPrints), nameof(CanUntickSingles), nameof(CanUntickAiPhotos), nameof(CanUntickAiPrint))]
    private bool _aiPrint;

    [ObservableProperty]
    private int _copies;

    // The most prints one guest may make: 0 is off.
    [ObservableProperty]
    private int _guestPrints;

    // Typed, not picked: TryReadEventLimit reads the text, and an empty field is no limit (null).
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowsEventLimitStripsLine), nameof(EventLimitStripsLine))]
    private bool _isEventLimitValid = true;

    [ObservableProperty]
    private string _eventLimitText;

    public string EventLimitStripsLine
    {
        get
        {
            if (!ShowsEventLimitStripsLine)
            {
                return string.Empty;
            }

            // ShowsEventLimitStripsLine has already checked that _eventLimit is not null.
            return StripsLine(_eventLimit!.Value);
        }
    }

    // The strips line under the limit shows only for a strip design and a typed, valid limit.
    public bool ShowsEventLimitStripsLine => ShowsStripLine && IsEventLimitValid && _eventLimit is not null;

    public bool ShowsSingles { get; }

    public bool ShowsAi { get; }

    public bool ShowsStripLine { get; }

    public bool MakesNothingToPrint { get; }

    public bool ShowsControls => !MakesNothingToPrint;

    // Raised after every edit, not while the panel settles its own choices.
    public event EventHandler? Changed;

    /// <summary>
    /// A box can be unticked if it is off or another box is ticked too. With only Prints ticked,
    /// Ticked is 1, so CanUntickPrints is false while CanUntickSingles is true.
    /// </summary>
    public bool CanUntickPrints => !Prints || Ticked > 1;

    public bool CanUntickSingles => !Photos || Ticked > 1;

    public bool CanUntickAiPhotos => !AiTransforms || Ticked > 1;

    public bool CanUntickAiPrint => !AiPrint || Ticked > 1;

    private int Ticked
    {
        get
        {
            return (Prints ? 1 : 0) + (Photos ? 1 : 0) + (AiTransforms ? 1 : 0) + (AiPrint ? 1 : 0);
        }
    }

    // The choices as the flow carries them.
    public CaptureEventPrinting Choices
    {
        get
        {
            // When the flow makes nothing to print, the print ticks and copies come back exactly
            // as given, whatever the panel holds.
            var choices = MakesNothingToPrint
                ? _given
                : _given with
                {
                    AutoPrint = AutoPrint,
                    Prints = Prints,
                    Photos = Photos,
                    AiTransforms = AiTransforms,
                    AiPrint = AiPrint,
                    Copies = Copies,
                };

            // Guest prints and the event limit always come from this panel, even for a flow with
            // nothing to print.
            return choices with { GuestPrints = _guestPrintsChosen, EventLimit = _eventLimit };
        }
    }

    private void Edited()
    {
        if (_settling)
        {
            return;
        }

        // This covers both Auto print turned on with nothing ticked and the last box unticked
        // while Auto print is on.
        if (AutoPrint && Ticked == 0)
        {
            _settling = true;
            try
            {
                // Setting Prints runs OnPrintsChanged and Edited again, which returns at once
                // because _settling is set. The finally clears the flag even if a handler throws,
                // and Changed below is raised once for the whole edit.
                Prints = true;
            }
            finally
            {
                _settling = false;
            }
        }

        Changed?.Invoke(this, EventArgs.Empty);
    }

    partial void OnAutoPrintChanged(bool value) => Edited();

    partial void OnPrintsChanged(bool value) => Edited();

    partial void OnPhotosChanged(bool value) => Edited();

    partial void OnAiTransformsChanged(bool value) => Edited();

    partial void OnAiPrintChanged(bool value) => Edited();

    partial void OnCopiesChanged(int value) => Edited();

    partial void OnGuestPrintsChanged(int value)
    {
        // The picked value becomes the panel's own choice, even when it matches the flow's number.
        _guestPrintsChosen = value;
        Edited();
    }

    partial void OnEventLimitTextChanged(string value)
    {
        if (!TryReadEventLimit(value, out var limit))
        {
            // Invalid text raises no Changed, so Choices keeps carrying the last valid limit.
            IsEventLimitValid = false;
            return;
        }

        // " 1,500 " after "1500" reads the same limit, so Changed is not raised. The lines are
        // still refreshed because validity may have flipped.
        var changed = limit != _eventLimit;
        _eventLimit = limit;
        IsEventLimitValid = true;
        // _eventLimit is a plain field, and IsEventLimitValid notifies only when its value flips,
        // so both lines are refreshed here.
        OnPropertyChanged(nameof(ShowsEventLimitStripsLine));
        OnPropertyChanged(nameof(EventLimitStripsLine));

        if (changed)
        {
            Edited();
        }
    }

    public const string AutoPrintLabel = "Auto print";

    public const string WhatToPrintLabel = "What to print";

    public const string PrintsLabel = "Prints";

    public const string SinglesLabel = "Singles";

    public const string AiPhotosLabel = "AI photos";

    public const string AiPrintLabel = "AI print";

    public const string CopiesLabel = "Auto print copies";

    /// <summary>
    /// StripsLine also returns this text for a limit of 1.
    /// </summary>
    public const string StripLine = "1 print = 2 strips";

    public const string HelpLine = "Prints each session kept after Auto print is on.";

    public const string NothingToPrintLine = "This flow makes nothing to print.";

    public const string GuestPrintsLabel = "Prints per guest";

    public const string GuestPrintsHelp = "The most a guest can print from the booth's share screen. Off: guests can't print.";

    public const string EventLimitLabel = "Event limit";

    public const string EventLimitHint = "No limit";

    public const string EventLimitHelp = "Printing stops at this many prints. Each booth counts its own.";

    public const string EventLimitProblem = "Enter 1 to 9,999, or leave it empty for no limit.";

    // The event limit, typed: empty is no limit, anything else a whole count from 1 to 9,999.
    public static bool TryReadEventLimit(string? text, out int? limit)
    {
        // Null covers both the empty case and a failed read. The return value tells them apart.
        limit = null;

        if (string.IsNullOrWhiteSpace(text))
        {
            return true;
        }

        // Leading and trailing spaces and group commas are allowed: " 1,500 " gives 1500. A sign
        // is not allowed, so "-5" fails, as do "0", "10000" and "1.5".
        if (int.TryParse(text, NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var count) && count is >= 1 and <= 9999)
        {
            limit = count;
            return true;
        }

        return false;
    }

    // Two strips to the print.
    public static string StripsLine(int limit)
    {
        // A limit of 1500 gives "1,500 prints = 3,000 strips".
        return limit == 1
            ? StripLine
            : limit.ToString("N0", CultureInfo.InvariantCulture) + " prints = " + (limit * 2).ToString("N0", CultureInfo.InvariantCulture) + " strips";
    }

    public static bool MakesSingles(SyncCapture capture)
    {
        ArgumentNullException.ThrowIfNull(capture);

        // Any other value means the flow shows no Singles box.
        return capture.MakeSingles is "plain" or "overlay";
    }

    // Studio's print artboard decides; a capture with no Studio prints a strip.
    public static bool PrintIsStrip(SyncCapture capture)
    {
        ArgumentNullException.ThrowIfNull(capture);

        // Reads the "artboard" value from the Studio print definition and lets StudioArtboards
        // decide.
        return capture.Studio is null || StudioArtboards.IsStrip(StudioJson.AsString(StudioJson.Get(capture.Studio.Print.Definition, "artboard")));
    }

    // Reads a synced manifest's Capture.
    public static CaptureEventPrintingViewModel For(SyncManifest manifest, CaptureEventPrinting choices, bool isEditable = true)
    {
        ArgumentNullException.ThrowIfNull(manifest);

        // A manifest without a capture can't be shown on this panel, so For throws.
        var capture = manifest.Capture
            ?? throw new ArgumentException("A Share event has no capture printing.", nameof(manifest));

        return new CaptureEventPrintingViewModel(
            choices,
            MakesSingles(capture),
            CaptureKindRules.UsesAiCall(manifest.Branding, capture),
            PrintIsStrip(capture),
            CaptureTakeMode.MakesNothingToPrint(capture),
            CaptureGuestPrints.FlowMax(capture))
        {
            IsEditable = isEditable,
        };
    }
}

/// <summary>
/// ToString returns Label, so a list showing these items shows "Off" or the number.
/// </summary>
public sealed record GuestPrintsChoice(int Value, string Label)
{
    public override string ToString() => Label;
}
