using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SysaVan.Booth.Models;
using SysaVan.Booth.Services;
using SysaVan.Booth.Services.Capture;
using SysaVan.Booth.Services.Capture.Studio;
using System.Windows.Media;

namespace SysaVan.Booth.ViewModels.Capture;

/// <summary>
/// The guest screen's ask about AI: the bundle's words for what was asked — photo, video, or both —
/// in the design's colours and fonts. "Make AI image" answers the step with <c>true</c>, "Cancel"
/// with <c>false</c>; the step is answered at most once, and only while the gate allows it.
/// <para>
/// The bundle's details are a second page with its own QR. "Get more info" opens it; closing it goes
/// back to the front, while the pick stays open until make or cancel.
/// </para>
/// </summary>
public sealed partial class GuestAiChoiceScreen : ObservableObject
{
    /// <summary>
    /// The pack URI points into this assembly's font resources, with Segoe UI after it as the
    /// system fallback in the same chain.
    /// </summary>
    private const string BoothFont = "pack://application:,,,/SysaVan.Booth;component/Resources/Fonts/#Inter, Segoe UI";

    // One renderer for the process
    private static readonly IQrCodeRenderer _qr = new QrCoderQrCodeRenderer();

    private readonly Func<bool> _gate;
    private readonly Action<GuestAiChoiceScreen, bool> _answer;
    private readonly Action<GuestAiChoiceScreen, bool> _details;
    /// <summary>
    /// Set once and never cleared, so a second tap on either button, even from another command, is
    /// dropped.
    /// </summary>
    private bool _answered;

    public GuestAiChoiceScreen(string stepId, AiConsentAnswer ask, SyncAiConsent words, GuestColors colors, SyncStudioFonts? fonts, Func<bool> gate, Action<GuestAiChoiceScreen, bool> answer, Action<GuestAiChoiceScreen, bool> details)
    {
        ArgumentNullException.ThrowIfNull(ask);
        ArgumentNullException.ThrowIfNull(words);
        ArgumentNullException.ThrowIfNull(colors);
        StepId = stepId;
        Ask = ask;
        Words = words;
        _gate = gate;
        _answer = answer;
        _details = details;
        // Both mediums use the "both" words when the bundle has them and fall back to the photo
        // words; video alone uses the video words, and anything else, even neither medium, the
        // photo words.
        Screen = ask is { Photo: true, Video: true } ? words.Both ?? words.Photo : ask.Video ? words.Video : words.Photo;
        Look = GuestSheetLook.From(colors);
        // Frozen so the brush can be shared across threads and WPF skips change tracking on it.
        var back = new SolidColorBrush(colors.Background);
        back.Freeze();
        Background = back;
        TitleFont = FontOf(fonts?.Display);
        BodyFont = FontOf(fonts?.Body);
        // Rendered once per screen at module size 10; no URL means no QR and HasDetailsQr is
        // false.
        DetailsQr = words.DetailsUrl is { } detailsUrl ? _qr.Render(detailsUrl, moduleScale: 10) : null;
    }

    /// <summary>
    /// The step this screen stands in for.
    /// </summary>
    public string StepId { get; }

    /// <summary>
    /// Which of the capture's mediums are asked about.
    /// </summary>
    public AiConsentAnswer Ask { get; }

    /// <summary>
    /// The bundle's words, for the buttons and the details page.
    /// </summary>
    public SyncAiConsent Words { get; }

    /// <summary>
    /// The words for what was asked — both mediums, video, or the photo ask otherwise.
    /// </summary>
    public SyncAiConsentWords Screen { get; }

    /// <summary>
    /// The screen's heading.
    /// </summary>
    public string Title => Screen.Title;

    /// <summary>
    /// The screen's body.
    /// </summary>
    public string Body => Screen.Body;

    /// <summary>
    /// The make button — "Make AI image".
    /// </summary>
    public string Confirm => Screen.Confirm;

    /// <summary>
    /// The screen's note.
    /// </summary>
    public string Note => Screen.Note;

    /// <summary>
    /// The cancel button — the step's result <c>false</c>.
    /// </summary>
    public string CancelLabel => Words.Cancel;

    /// <summary>
    /// The front's small button to the details page.
    /// </summary>
    public string DetailsButton => Words.DetailsButton;

    /// <summary>
    /// The page's heading, as the bundle gave it.
    /// </summary>
    public string DetailsTitle => Words.Details.Title;

    /// <summary>
    /// The page's body.
    /// </summary>
    public string DetailsBody => Words.Details.Body;

    /// <summary>
    /// The page's button back to the front.
    /// </summary>
    public string DetailsClose => Words.Details.Close;

    /// <summary>
    /// The page's QR, drawn; null when the bundle sent no URL.
    /// </summary>
    public ImageSource? DetailsQr { get; }

    /// <summary>
    /// Whether there is a QR to show on the page.
    /// </summary>
    public bool HasDetailsQr => DetailsQr is not null;

    /// <summary>
    /// Whether the screen is showing the details page.
    /// </summary>
    [ObservableProperty]
    public partial bool ShowsDetails { get; set; }

    /// <summary>
    /// The design's colours as the session applies them.
    /// </summary>
    public GuestSheetLook Look { get; }

    /// <summary>
    /// The theme's background colour.
    /// </summary>
    public Brush Background { get; }

    /// <summary>
    /// The design's display face with the booth's chain.
    /// </summary>
    public FontFamily TitleFont { get; }

    /// <summary>
    /// The design's body face with the booth's chain.
    /// </summary>
    public FontFamily BodyFont { get; }

    [RelayCommand]
    private void Make() => Answer(true);

    [RelayCommand]
    private void Cancel() => Answer(false);

    [RelayCommand]
    private void OpenDetails()
    {
        // Only while the gate allows it, the front is showing and the step is unanswered
        if (!_gate() || ShowsDetails || _answered)
        {
            return;
        }

        // The flag is set before the callback, so _details sees the page already open and a repeat
        // tap is ignored.
        ShowsDetails = true;
        _details(this, true);
    }

    [RelayCommand]
    private void CloseDetails()
    {
        // Closing needs no check on _answered: the page cannot be open after an answer, since
        // opening refuses then.
        if (!_gate() || !ShowsDetails)
        {
            return;
        }

        ShowsDetails = false;
        _details(this, false);
    }

    /// <summary>
    /// Answers the step at most once, and only while the gate allows it and the front is showing.
    /// </summary>
    private void Answer(bool make)
    {
        // Refused while the details page shows, so a tap through to the hidden front buttons
        // cannot answer the step.
        if (!_gate() || ShowsDetails || _answered)
        {
            return;
        }

        // Marked before the callback so a re-entrant call from inside _answer is already refused.
        _answered = true;
        _answer(this, make);
    }

    // A studio font leads the booth's own chain, so the rest of the text still has a face to fall
    // back on; any other name gets the booth's chain alone.
    private static FontFamily FontOf(string? name) => new(name is not null && StudioFonts.IsStudioFont(name, null)
        ? $"{name}, {BoothFont}"
        : BoothFont);
}
