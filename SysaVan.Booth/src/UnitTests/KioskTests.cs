using System.Text.Json;
using SysaVan.Booth.Models;
using SysaVan.Booth.Services.Capture.Kiosk;
using SysaVan.Booth.Services.Storage;
using SysaVan.Booth.Services.Sync;

namespace SysaVan.Booth.UnitTests;

public sealed class KioskTests
{
    [Test]
    public void The_relaunch_task_restarts_only_a_capture_event_left_running_by_a_crash()
    {
        using var data = new TestData();
        var dir = data.Paths.DataDirectory;
        var single = "sysavan-test-" + Guid.NewGuid().ToString("N");
        RelaunchDecision Decide() => RelaunchCheck.Decide(dir, single, single + "-setup");

        Assert.That(Decide(), Is.EqualTo(RelaunchDecision.NoActiveSession));
        new EventSessionRepository(data.OpenDatabase()).Start("e1", Path.Combine(dir, "watch"), "run1", DateTimeOffset.UtcNow);
        Assert.That(Decide(), Is.EqualTo(RelaunchDecision.ShareEvent));

        var manifest = Path.Combine(dir, "sync", "events", "e1", "manifest.json");
        Directory.CreateDirectory(Path.GetDirectoryName(manifest)!);
        File.WriteAllText(manifest, JsonSerializer.Serialize(new SyncManifest { SchemaVersion = 10, EventId = "e1", Capture = new SyncCapture() }, SyncJsonOptions.Default));
        Assert.That(Decide(), Is.EqualTo(RelaunchDecision.Relaunch));

        var started = 0;
        Assert.That(RelaunchCheck.RunForTask([RelaunchCheck.TaskArgument], single, dir, single + "-setup", () => started++), Is.True);
        Assert.That(started, Is.EqualTo(1));

        using (new Mutex(true, single))
            Assert.That(Decide(), Is.EqualTo(RelaunchDecision.AlreadyRunning));
        using (new Mutex(true, single + "-setup"))
            Assert.That(Decide(), Is.EqualTo(RelaunchDecision.SetupRunning));

        RelaunchCheck.MarkCleanExit(dir);
        Assert.That(Decide(), Is.EqualTo(RelaunchDecision.CleanExit));
        Assert.That(RelaunchCheck.ClearCleanExit(dir), Is.True);
        Assert.That(Decide(), Is.EqualTo(RelaunchDecision.Relaunch));
    }
}
