using Microsoft.Extensions.Time.Testing;
using SysaVan.Booth.Services.Capture.Kiosk;
using SysaVan.Booth.Services.Diagnostics;

namespace SysaVan.Booth.UnitTests;

public class StartupTests
{
    // A second launch: OnStartup names its single-instance mutex through SideBySideInstance, so a copy with the
    // same data folder finds the first one's mutex, and a side-by-side copy (SYSAVAN_DATA_DIR) gets its own.
    [Test]
    public void ASecondLaunchFindsTheFirstAndASideBySideCopyStartsAlongside()
    {
        const string name = "Local\\SysaVan.Booth.SingleInstance.Test";
        var folder = SideBySideInstance.DataDirectoryOverride(" " + Path.GetTempPath() + "sysavan-a ");
        using var first = new Mutex(true, SideBySideInstance.ObjectName(name, folder), out var firstOwned);
        using var second = new Mutex(true, SideBySideInstance.ObjectName(name, folder!.ToUpperInvariant()), out var secondOwned);
        using var other = new Mutex(true, SideBySideInstance.ObjectName(name, folder + "-b"), out var otherOwned);

        Assert.That((firstOwned, secondOwned, otherOwned), Is.EqualTo((true, false, true)));
        Assert.That(SideBySideInstance.DataDirectoryOverride("  "), Is.Null);
        Assert.That(SideBySideInstance.ObjectName(name, null), Is.EqualTo(name));
    }

    // The start's flags are read whatever their case; a relaunch is only the task's own flag.
    [Test]
    public void TheStartFlagsAreFoundInAnyCase()
    {
        Assert.That(HardwareCheckOptions.IsRequested(["--HARDWARE-CHECK"]), Is.True);
        Assert.That(HardwareCheckOptions.IsRequested(["--start-minimized"]), Is.False);
        Assert.That(RelaunchCheck.IsRelaunched([RelaunchCheck.RelaunchedArgument]), Is.True);
        Assert.That(RelaunchCheck.IsRelaunched([RelaunchCheck.TaskArgument]), Is.False);
    }

    [Test]
    public void AStartupFailureOtherThanBusyPortsGetsTheGenericMessage() =>
        Assert.That(StartupFailureMessage.For(new InvalidOperationException("host", new IOException())), Is.EqualTo(StartupFailureMessage.Generic));

    // A screen's exception: none swallowed before the start is done, nor an out-of-memory; then up to five
    // in ten seconds, with one toast a minute.
    [Test]
    public void TheScreenGuardSwallowsUpToAStormAndToastsOnceAMinute()
    {
        var time = new FakeTimeProvider();
        var guard = new UiExceptionGuard(time);
        var error = new InvalidOperationException();
        Assert.That(guard.ShouldHandle(error, out _), Is.False);

        guard.MarkStartupComplete();
        Assert.That(guard.ShouldHandle(new OutOfMemoryException(), out _), Is.False);
        var answers = Enumerable.Range(0, 6).Select(_ => (guard.ShouldHandle(error, out var toast), toast)).ToList();
        Assert.That(answers, Is.EqualTo(new[] { (true, true), (true, false), (true, false), (true, false), (true, false), (false, false) }));

        time.Advance(TimeSpan.FromSeconds(10));
        Assert.That((guard.ShouldHandle(error, out var early), early), Is.EqualTo((true, false)));
        time.Advance(TimeSpan.FromSeconds(50));
        Assert.That((guard.ShouldHandle(error, out var later), later), Is.EqualTo((true, true)));
    }
}
