/*
 * Drives the guest-facing capture flow on a fake clock. Loaded builds a FlowRunner from the
 * built-in Classic Strip design, rewired so that review leads to an inserted share step and then
 * to thank you. The tests check the start screen's tap hold, and the view model's status line,
 * shot count, retake offer and print offer at each step. They also check GuestContact's keypad,
 * phone and email rules.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Time.Testing;
using SysaVan.Booth.Services.Capture;
using SysaVan.Booth.Services.Capture.Flow;
using SysaVan.Booth.Services.Capture.Kiosk;
using SysaVan.Booth.Services.Capture.Session;
using SysaVan.Booth.Services.Capture.Studio;
using SysaVan.Booth.ViewModels.Capture;

namespace SysaVan.Booth.UnitTests;

public sealed class GuestTests
{
    /// <summary>
    /// One offer shared by all tests, passed to the runner whenever a session starts.
    /// </summary>
    private static readonly CaptureChoiceOffer Offer = new(false, [], "landscape");

    /// <summary>The Classic Strip's flow with a share step between review and thank you.</summary>
    private static (FlowRunner Runner, FakeTimeProvider Time) Loaded()
    {
        // A fixed start instant makes countdowns and time-outs depend only on how far the fake
        // clock is advanced.
        var time = new FakeTimeProvider(new DateTimeOffset(2024, 1, 2, 12, 0, 0, TimeSpan.Zero));
        var runner = new FlowRunner(time, NullLogger<FlowRunner>.Instance);
        var (preset, _) = StudioDesignResolver.ReadAsVersion2(ClassicStrip.Load(ClassicStrip.DefaultDirectory));
        // The review step's default exit is redirected to the new share step.
        var steps = preset.Flow.Steps.Select(step => step.Kind == "review"
            ? step with { Next = new Dictionary<string, string> { ["default"] = "share" } } : step).ToList();
        // The share step goes just before thank_you, and its default exit leads to it, so the
        // chain runs review, share, thank_you.
        steps.Insert(steps.FindIndex(step => step.Kind == "thank_you"),
            new StudioFlowStep("share", "share", new StudioShareSettings(), new Dictionary<string, string> { ["default"] = "thank_you" }));
        runner.Load(new StudioDesignChoice(preset with { Flow = preset.Flow with { Steps = steps } }, StudioDesignSource.BuiltIn, null!, null!));
        return (runner, time);
    }

    [Test]
    public void A_guest_tap_on_the_start_screen_starts_a_session_once_the_screen_has_settled()
    {
        var (runner, time) = Loaded();
        using var _ = runner;
        // The dispatch delegate runs each action inline, so a tap changes the runner before the
        // next assertion.
        using var screen = new GuestScreenViewModel(runner, null, () => Offer, action => { action(); return Task.CompletedTask; }, time, NullLogger.Instance);
        Assert.That(screen.ScreenShown?.Kind, Is.EqualTo("start"));

        // A tap in the moment after a screen changes is taken as the last screen's, and dropped.
        screen.TapAnywhere();
        Assert.That(runner.Session, Is.Null);

        // Once the hold has passed on the fake clock, the next tap is accepted.
        time.Advance(InputGate.Hold);
        screen.TapAnywhere();
        Assert.That((runner.Step?.Kind, screen.ScreenShown?.Kind), Is.EqualTo(("get_ready", "get_ready")));
    }

    [Test]
    public void The_shoot_shows_the_engine_and_the_share_steps_qr_and_printer()
    {
        var (runner, time) = Loaded();
        using var _ = runner;
        runner.Start(Offer);
        // Ten seconds of fake time carry the session past get_ready to take_photos.
        time.Advance(TimeSpan.FromSeconds(10));
        Assert.That(runner.Step?.Kind, Is.EqualTo("take_photos"));
        var copy = CaptureGuestCopy.English;
        // Focusing is set during the countdown, so the status line shows the focusing text.
        var countdown = new CaptureEngineState(CaptureActivity.Countdown, 1, time.GetUtcNow().AddSeconds(3), new Dictionary<int, string>()) { Focusing = true };
        var shooting = GuestScreenViewModel.Shooting(runner, countdown, GuestQrState.Waiting, GuestPrintState.Unknown, 1);
        // Shots is 3, the Classic Strip's photo count; the share state shows waiting because the
        // QR is still waiting.
        Assert.That((shooting.StatusLine(copy), shooting.Share, shooting.Shots), Is.EqualTo((copy.Focusing, GuestSharing.Waiting, 3)));

        // On review a single retake is offered while retakes are left.
        runner.Next("take_photos", "default");
        Assert.That(GuestScreenViewModel.Shooting(runner, CaptureEngineState.Idle, GuestQrState.Waiting, GuestPrintState.Unknown, 1).CanRetakeOne, Is.True);

        // On share: the upload line until the link is known; the print offered only with a print made and a ready printer.
        runner.Next("review", "default");
        var made = CaptureEngineState.Idle with { Outputs = [new CaptureOutput("print", null, "print.jpg", "kept/print.jpg")], Kept = true };
        var ready = new GuestPrintState(PrinterReady: true, GuestPrints: 0, PrintsLeft: 5);
        var share = GuestScreenViewModel.Shooting(runner, made, GuestQrState.Waiting, ready, 9);
        // The link is still waiting, so the upload line shows; the print is offered because a
        // print output exists and the printer is ready with prints left. EndsAt equals the
        // runner's time-out.
        Assert.That((share.StatusLine(copy), share.Share.PrintOffered, share.Share.Copies, share.Share.EndsAt), Is.EqualTo((copy.Uploading, true, 2, runner.TimesOutAt)));
        // With no prints left, the run-out line replaces the status and the offer is withdrawn,
        // even though the link is known.
        var runOut = GuestScreenViewModel.Shooting(runner, made, new GuestQrState("https://x/y", false), ready with { PrintsLeft = 0 }, 1);
        Assert.That((runOut.StatusLine(copy), runOut.Share.PrintOffered), Is.EqualTo((copy.PrintsRunOut, false)));
        // With no print output at all, a ready printer still offers nothing.
        Assert.That(GuestScreenViewModel.Shooting(runner, CaptureEngineState.Idle, GuestQrState.Nothing, ready, 1).Share.PrintOffered, Is.False);
    }

    [Test]
    public void Contact_rules()
    {
        // What the share sheet shows and sends of a number typed on its keypad.
        var typed = "20x25550100".Aggregate("", GuestContact.TypeDigit);
        Assert.That((GuestContact.FormatPhone(typed), GuestContact.Phone(typed), GuestContact.MaskPhone(typed)),
            Is.EqualTo(("(202) 555-0100", "+12025550100", "(***) ***-**00")));
        // Fifteen digits is the limit, so another digit is ignored.
        Assert.That(GuestContact.TypeDigit("123456789012345", '6'), Is.EqualTo("123456789012345"));
        // The keypad accepts digits only, so a plus is ignored.
        Assert.That(GuestContact.TypeDigit("1", '+'), Is.EqualTo("1"));
        // Ten digits that are no number ask the guest to check; fewer are still being typed.
        Assert.That((GuestContact.IsWholeButInvalid("1234567890"), GuestContact.IsWholeButInvalid("202555"), GuestContact.IsWholeButInvalid("2025550100")),
            Is.EqualTo((true, false, false)));
        // Only a single @ with a non-empty local part, a dotted domain that does not start with a
        // dot, and no spaces is kept; each other address becomes null.
        Assert.That(new[] { "guest@example.com", "guest@example", "gu est@example.com", "@example.com", "a@b@example.com", "guest@.com" }.Select(GuestContact.Email),
            Is.EqualTo(new[] { "guest@example.com", null, null, null, null, null }));
        // Masking keeps the first character and the whole domain.
        Assert.That(GuestContact.MaskEmail("guest@example.com"), Is.EqualTo("g***@example.com"));
    }
}
