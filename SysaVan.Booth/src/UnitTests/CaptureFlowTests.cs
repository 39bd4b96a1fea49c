using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Time.Testing;
using SysaVan.Booth.Services.Capture;
using SysaVan.Booth.Services.Capture.Flow;
using SysaVan.Booth.Services.Capture.Studio;

namespace SysaVan.Booth.UnitTests;

public sealed class CaptureFlowTests
{
    [Test]
    public void A_session_runs_start_to_thank_you_with_a_retake_and_timeouts()
    {
        var time = new FakeTimeProvider(new DateTimeOffset(2024, 1, 2, 12, 0, 0, TimeSpan.Zero));
        using var runner = new FlowRunner(time, NullLogger<FlowRunner>.Instance);
        var (preset, _) = StudioDesignResolver.ReadAsVersion2(ClassicStrip.Load(ClassicStrip.DefaultDirectory));
        Assert.That(runner.Load(new StudioDesignChoice(preset, StudioDesignSource.BuiltIn, null!, null!)), Is.True);

        Assert.That(runner.Start(new CaptureChoiceOffer(false, [], "landscape")), Is.True);
        Assert.That((runner.Step?.Id, runner.Session?.Photos), Is.EqualTo(("get_ready", 3)));
        // Get ready times out into Take photos; Take photos waits for the engine.
        time.Advance(TimeSpan.FromSeconds(((StudioGetReadySettings)runner.Step!.Settings).Seconds));
        Assert.That(runner.Step?.Id, Is.EqualTo("take_photos"));
        Assert.That(runner.Next("review", "default"), Is.False);
        Assert.That(runner.Next("take_photos", "default"), Is.True);

        // A retake of one photo goes back to Take photos for that shot only, and counts down the retakes.
        var retakes = runner.Session!.RetakesLeft;
        Assert.That(runner.Retake("review", 2), Is.True);
        Assert.That((runner.Step?.Id, runner.Session?.ShotsToTake.Single(), runner.Session?.RetakesLeft), Is.EqualTo(("take_photos", 2, retakes - 1)));
        runner.Next("take_photos", "default");

        // Review times out as a keep; Thank you times out back to Start and ends the session.
        time.Advance(runner.EffectiveTimeout!.Value);
        Assert.That((runner.Step?.Id, runner.Session?.Steps.Last(step => step.Kind == "review").Exit), Is.EqualTo(("thank_you", CaptureStepExit.Timeout)));
        time.Advance(runner.EffectiveTimeout!.Value);
        Assert.That((runner.Step?.Id, runner.Session), Is.EqualTo(("start", (FlowSession?)null)));
    }
}
