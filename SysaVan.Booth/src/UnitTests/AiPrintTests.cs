using SysaVan.Booth.Models;
using SysaVan.Booth.Services.Capture.AiPrint;

namespace SysaVan.Booth.UnitTests;

public sealed class AiPrintTests
{
    private static readonly DateTimeOffset Kept = new(2024, 5, 1, 12, 0, 0, TimeSpan.Zero);
    private static readonly SyncBranding Ai = new() { AutoTransformEnabled = true };
    private static readonly SyncCapture Capture = new();

    private static CaptureAiPrintVerdict Decide(CaptureAiPrintSource source, DateTimeOffset? switchedOn = null,
        string kind = "original", SyncBranding? branding = null, string? failed = null) =>
        CaptureAiPrintRules.Decide(new CaptureAiPrintRow("s1", "e1", Kept, kind, ["a.jpg"], "waiting", null, null, null),
            branding ?? Ai, Capture, switchedOn, [source], new HashSet<string> { "has-ai" }, new HashSet<string>(failed is null ? [] : [failed]));

    [Test]
    public void The_AI_print_waits_for_every_AI_version_and_skips_what_will_never_come()
    {
        Assert.That(Decide(new("k", "has-ai", false)).Step, Is.EqualTo(CaptureAiPrintStep.Make));
        Assert.That(Decide(new("k", "no-ai", false)).Step, Is.EqualTo(CaptureAiPrintStep.Wait));
        Assert.That(Decide(CaptureAiPrintSource.NoUpload).Step, Is.EqualTo(CaptureAiPrintStep.Wait));
        Assert.That(Decide(new("k", "no-ai", true), failed: "no-ai").Reason, Is.EqualTo("gone"));
        Assert.That(Decide(new("k", "no-ai", false), failed: "no-ai").Reason, Is.EqualTo("failed"));
        Assert.That(Decide(new("k", "has-ai", false), switchedOn: Kept.AddSeconds(1)).Reason, Is.EqualTo("before_switch_on"));
        Assert.That(Decide(new("k", "has-ai", false), kind: "single").Reason, Is.EqualTo("not_coming"));
        Assert.That(Decide(new("k", "has-ai", false), branding: new SyncBranding()).Reason, Is.EqualTo("not_coming"));
    }
}
