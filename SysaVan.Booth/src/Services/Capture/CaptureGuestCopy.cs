using System;
using System.Collections.Generic;
using System.Globalization;
using SysaVan.Booth.Services.Capture.Studio;

namespace SysaVan.Booth.Services.Capture;

/// <summary>
///     Every word a guest can read while a capture session runs — status lines,
///     the share form, the close and camera-trouble notices, the step and
///     camera-button names.
/// </summary>
/// <remarks>
///     Another language is a copy of <see cref="English" /> with the changed
///     lines set through <c>init</c>.
/// </remarks>
public sealed record CaptureGuestCopy
{
    // The dictionaries are built once here; every later read is a lookup, not a rebuild.

    private static readonly IReadOnlyDictionary<string, string> _stepNames =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["start"] = "Start",
            ["disclaimer"] = "Disclaimer",
            ["get_ready"] = "Get ready",
            ["take_photos"] = "Take photos",
            ["review"] = "Review",
            ["share"] = "Share",
            ["thank_you"] = "Thank you"
        };

    /// <summary>
    /// Keys are compared with ordinal case rules and must match the action strings that ButtonLabel
    /// gets, or the raw key will show.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> _buttonLabels =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["start"] = "Tap to start",
            ["show_camera"] = "See Yourself",
            ["agree"] = "I agree",
            ["disagree"] = "No thanks",
            ["keep"] = "Keep",
            ["retake"] = "Retake",
            ["retake_all"] = "Retake all",
            ["share_text"] = "Text",
            ["share_email"] = "Email",
            ["print"] = "Print",
            ["done"] = "Done",
            ["stop_recording"] = "Done"
        };

    /// <summary>
    /// Look keys are ordinal and case-sensitive. A key with no entry here has no fallback through
    /// this class.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> _lookNames =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["color"] = "Color",
            ["bw"] = "Black & white",
            ["sepia"] = "Sepia",
            ["vivid"] = "Vivid",
            ["glam"] = "Color Glam",
            ["bw_glam"] = "B&W Glam"
        };

    /// <summary>
    /// The mode keys are strings, separate from the CameraModes flags that NotAvailable uses.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> _modeNames =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["photos"] = "Photos",
            ["gif"] = "GIF",
            ["boomerang"] = "Boomerang",
            ["video"] = "Video",
            ["slowmo"] = "Slow motion"
        };

    /// <summary>The English wording; every property keeps its default.</summary>
    public static readonly CaptureGuestCopy English = new();

    /// <summary>The camera is dropping out and the booth is reconnecting it.</summary>
    public string ReconnectingCamera
    {
        // An init-only setter lets a language copy replace this line with a with-expression or an
        // initializer, while English keeps the default.
        get;
        init;
    } = "Reconnecting camera…";

    /// <summary>Waiting for the camera to perform autofocus.</summary>
    public string Focusing { get; init; } = "Focusing…";

    /// <summary>Tells the guests how to frame themselves.</summary>
    public string CameraViewHint
    {
        get;
        init;
    } = "Get everyone in the picture";

    /// <summary>The camera dropped its connection but is about to be back.</summary>
    public string CameraWaking
    {
        get;
        init;
    } = "One moment, the camera is waking up";

    /// <summary>No camera is connected.</summary>
    public string NoCamera
    {
        get;
        init;
    } = "The camera isn't connected";

    /// <summary>The camera connects but won't deliver pictures.</summary>
    public string CameraNotWorking
    {
        get;
        init;
    } = "The camera isn't working";

    /// <summary>The booth takes no more pictures for this event.</summary>
    public string BoothFull
    {
        get;
        init;
    } = "The booth is full";

    /// <summary>Sends the guest to the attendant.</summary>
    public string SeeAttendant
    {
        get;
        init;
    } = "Please see the attendant";

    /// <summary>The title of the closed notice.</summary>
    public string ClosedTitle
    {
        get;
        init;
    } = "We'll be right back";

    /// <summary>When the booth reopens; <c>{0}</c> is the time in <see cref="ClockFormat" />.</summary>
    public string BackAt { get; init; } = "Back at {0}";

    /// <summary>The clock format <see cref="BackAt" /> formats with — twelve hours in English.</summary>
    public string ClockFormat { get; init; } = "h:mm tt";

    /// <summary>The countdown's last word before a picture.</summary>
    public string Smile { get; init; } = "Smile!";

    /// <summary>Shown while the capture is being processed.</summary>
    public string Processing { get; init; } = "Processing…";

    /// <summary>Shown while a video is recording.</summary>
    public string Recording { get; init; } = "Recording";

    /// <summary>Shown while a video is being made after capture.</summary>
    public string MakingVideo { get; init; } = "Making your video…";

    /// <summary>Shown while the capture uploads.</summary>
    public string Uploading { get; init; } = "Uploading…";

    /// <summary>Shown while the photos print.</summary>
    public string Printing { get; init; } = "Printing…";

    /// <summary>The event has no prints left.</summary>
    public string PrintsRunOut
    {
        get;
        init;
    } = "This event's prints have run out.";

    /// <summary>Tells guests that one print holds two strips.</summary>
    public string TwoStripsPerPrint { get; init; } = "1 print = 2 strips";

    /// <summary>A boomerang could not be made.</summary>
    public string BoomerangNotMade
    {
        get;
        init;
    } = "We couldn't make your boomerang";

    /// <summary>A video could not be made.</summary>
    public string VideoNotMade { get; init; } = "We couldn't make your video";

    /// <summary>AI photos are still being made.</summary>
    public string AiPhotosWhenReady
    {
        get;
        init;
    } = "You'll get your AI photos when they're ready.";

    /// <summary>An AI video is still being made.</summary>
    public string AiVideoWhenReady
    {
        get;
        init;
    } = "You'll get your AI video when it's ready.";

    /// <summary>The line for the pending AI result, video first, or none when neither is pending.</summary>
    public string? WhenReadyLine(bool aiPhotos, bool aiVideo)
    {
        // When both flags are set, the video line wins. With neither set, the result is null, and
        // the caller must handle that.
        return aiVideo ? AiVideoWhenReady : aiPhotos ? AiPhotosWhenReady : null;
    }

    /// <summary>An AI print will come out at the booth later.</summary>
    public string AiPrintComing
    {
        get;
        init;
    } = "Your AI print will be ready at the booth in a few minutes.";

    /// <summary>The section title over the phone-number form.</summary>
    public string TextTitle { get; init; } = "Text Me";

    /// <summary>The section title over the email form.</summary>
    public string EmailTitle { get; init; } = "Email Me";

    /// <summary>The phone box's prompt-text.</summary>
    public string PhonePlaceholder { get; init; } = "(555) 555-5555";

    /// <summary>The email box's prompt-text.</summary>
    public string EmailPlaceholder { get; init; } = "guest@example.com";

    /// <summary>The send button.</summary>
    public string SendPhotos { get; init; } = "Send Photos";

    /// <summary>The entered number is not valid.</summary>
    public string CheckNumber { get; init; } = "Check the number and try again";

    /// <summary>Clears the open form.</summary>
    public string Clear { get; init; } = "Clear";

    /// <summary>Accepts the consent notice.</summary>
    public string ConsentAgree { get; init; } = "Yes, I agree";

    /// <summary>Declines the consent notice.</summary>
    public string ConsentDecline { get; init; } = "No thanks";

    /// <summary>The media was sent.</summary>
    public string Sent { get; init; } = "Sent!";

    /// <summary>The media was queued while offline.</summary>
    public string Queued { get; init; } = "Queued";

    /// <summary>Explains a queued send.</summary>
    public string QueuedLine
    {
        get;
        init;
    } = "Will send when internet is back";

    /// <summary>Offers a further text share.</summary>
    public string TextMeToo { get; init; } = "Text Me Too";

    /// <summary>Offers a further email share.</summary>
    public string EmailMeToo { get; init; } = "Email Me Too";

    /// <summary>How many people the media was sent to; <c>{0}</c> is the count.</summary>
    public string SentToPeople { get; init; } = "Sent to {0} People";

    /// <summary>How many people the media is queued for; <c>{0}</c> is the count.</summary>
    public string QueuedForPeople
    {
        get;
        init;
    } = "Queued for {0} People";

    /// <summary>The text form's consent heading.</summary>
    public string SmsConsentTitle { get; init; } = "SMS Consent";

    /// <summary>The text form's consent notice.</summary>
    public string SmsConsent { get; init; } = """
                                              By entering your phone number and tapping “Send Photos,” you agree to receive text messages (SMS) from SysaVan with links to your selected event media. You’ll receive one text message each time you tap Send Photos. Message and data rates may apply.
                                              Reply HELP for help or STOP to unsubscribe at any time.
                                              See our Privacy Policy and Terms of Service. Mobile information will not be shared with third parties for marketing purposes.
                                              """;

    /// <summary>The email form's consent heading.</summary>
    public string EmailConsentTitle { get; init; } = "Email Consent";

    /// <summary>The email form's consent notice.</summary>
    public string EmailConsent { get; init; } = """
                                                By entering your email and tapping “Send Photos,” you agree to receive an email from SysaVan with links to your selected event media. You’ll receive one email each time you tap Send Photos.
                                                See our Privacy Policy and Terms of Service.
                                                """;

    /// <summary>Boomerangs can't be taken.</summary>
    public string NoBoomerang
    {
        get;
        init;
    } = "Boomerangs aren't available right now. Please see the attendant.";

    /// <summary>Videos or slow-motion clips can't be taken.</summary>
    public string NoVideo { get; init; } = "Videos aren't available right now. Please see the attendant.";

    /// <summary>Photos or GIFs can't be taken.</summary>
    public string NoPhotos
    {
        get;
        init;
    } = "Photos aren't available right now. Please see the attendant.";

    /// <summary>AI videos can't be made.</summary>
    public string NoAiVideo
    {
        get;
        init;
    } = "AI videos aren't available right now. Please see the attendant.";

    /// <summary>The camera can't take the capture for any other reason.</summary>
    public string CameraNotReady
    {
        get;
        init;
    } = "The camera isn't ready right now. Please see the attendant.";

    /// <summary>The booth can't start a session.</summary>
    public string CantStart { get; init; } = "The booth isn't ready yet. Please see the attendant.";

    /// <summary>The preview's page line; <c>{0}</c> is the page and <c>{1}</c> the page count.</summary>
    public string PreviewPage { get; init; } = "Preview · {0} of {1}";

    /// <summary>The preview's QR line.</summary>
    public string PreviewQr { get; init; } = "SysaVan preview: your guests' codes open their photos.";

    /// <summary>Step names by step kind.</summary>
    public IReadOnlyDictionary<string, string> StepNames
    {
        // The default is the shared static dictionary, so every copy that doesn't replace it reads
        // the same instance. A language changes its names by setting a whole new dictionary here,
        // not by editing entries.
        get;
        init;
    } = _stepNames;

    /// <summary>Button labels by action.</summary>
    public IReadOnlyDictionary<string, string> ButtonLabels
    {
        get;
        init;
    } = _buttonLabels;

    /// <summary>Look names by look key.</summary>
    public IReadOnlyDictionary<string, string> LookNames
    {
        get;
        init;
    } = _lookNames;

    /// <summary>Mode names by mode key.</summary>
    public IReadOnlyDictionary<string, string> ModeNames
    {
        get;
        init;
    } = _modeNames;

    /// <summary><see cref="BackAt" /> with <paramref name="localTime" /> in <see cref="ClockFormat" />.</summary>
    public string BackAtLine(DateTimeOffset localTime)
    {
        // Both the outer format and the time use the invariant culture, so "tt" gives AM or PM
        // whatever the machine's culture is. For example, 14:05 with "h:mm tt" gives "Back at 2:05
        // PM". A translation that wants other clock wording changes ClockFormat, because the
        // culture here never changes.
        return string.Format(CultureInfo.InvariantCulture,
            BackAt,
            localTime.ToString(ClockFormat, CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// <see cref="SentToPeople"/> or <see cref="QueuedForPeople"/> for <paramref name="people"/>.
    /// </summary>
    public string PeopleLine(int people, bool online)
    {
        // The count goes in unchanged, so a count of 1 reads "Sent to 1 People"; the template has
        // no singular form. When online is false, the queued wording is used.
        return string.Format(CultureInfo.InvariantCulture, online ? SentToPeople : QueuedForPeople, people);
    }

    /// <summary><see cref="PreviewPage" /> for <paramref name="page" /> of <paramref name="pages" />.</summary>
    public string PreviewLine(int page, int pages)
    {
        // The page and page count are printed exactly as given, so the caller decides whether
        // pages start at 0 or 1. For example, 2 and 5 give "Preview · 2 of 5".
        return string.Format(CultureInfo.InvariantCulture, PreviewPage, page, pages);
    }

    /// <summary>
    ///     The step kind's name, or the kind itself when it has none.
    /// </summary>
    public string StepName(string kind)
    {
        // A kind with no entry is shown as its own raw key, so a new step kind still shows text
        // instead of throwing. An exact-case match is needed, because the dictionary uses ordinal
        // comparison.
        return StepNames.GetValueOrDefault(kind, kind);
    }

    /// <summary>
    ///     The screen title for a choose step, otherwise the name of the step's kind.
    /// </summary>
    public string StepName(StudioFlowStep step)
    {
        ArgumentNullException.ThrowIfNull(step);

        // A choose step takes its title from its own screen settings, and that title is used even
        // when a StepNames entry exists for the kind.
        if (step.Settings is StudioChooseStepSettings choose)
        {
            return choose.Screen.Title;
        }

        // Every other step falls back to the name for its kind, or to the raw kind string.
        return StepName(step.Kind);
    }

    /// <summary>The action's button label, or the action itself when it has none.</summary>
    public string ButtonLabel(string action)
    {
        // As with step names, an unknown action shows the action key itself. "done" and
        // "stop_recording" both read "Done".
        return ButtonLabels.GetValueOrDefault(action, action);
    }

    /// <summary>
    ///     The notice for the modes that can't run: a mode-specific line when only
    ///     photo, boomerang or video modes are named, otherwise <see cref="CameraNotReady" />.
    /// </summary>
    public string NotAvailable(CameraModes cantRun, bool aiVideo = false)
    {
        // None means no specific mode was named, so the only choice left is between the AI video
        // notice and the general camera notice.
        if (cantRun == CameraModes.None)
        {
            return aiVideo ? NoAiVideo : CameraNotReady;
        }

        // With modes named, an AI video request always gets the general notice; the mode-specific
        // lines are only for plain captures.
        if (aiVideo)
        {
            return CameraNotReady;
        }

        // The switch matches exact flag values, so a mix across groups, such as Boomerang | Video,
        // falls to CameraNotReady rather than naming one mode. Video and Slowmo share NoVideo, and
        // Photos and Gif share NoPhotos, alone or together.
        return cantRun switch
        {
            CameraModes.Boomerang => NoBoomerang,
            CameraModes.Video or CameraModes.Slowmo or CameraModes.Video | CameraModes.Slowmo => NoVideo,
            CameraModes.Photos or CameraModes.Gif or CameraModes.Photos | CameraModes.Gif => NoPhotos,
            _ => CameraNotReady
        };
    }
}
