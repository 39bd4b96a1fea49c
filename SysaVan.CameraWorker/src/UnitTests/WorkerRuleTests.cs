/*
 * Tests how the worker handles a busy camera, an overlong pipe line, and the exit codes that come
 * from bad start arguments and from an unavailable pipe.
 */
using SysaVan.CameraWorker.Drivers;
using SysaVan.CameraWorker.Ipc;

namespace SysaVan.CameraWorker.UnitTests;

/// <summary>The rules and error paths the pipe jobs rest on.</summary>
public class WorkerRuleTests
{
    [Test]
    public async Task BusyCamera_IsRetriedWithWarnings_ThenTheShotFailsRetryable()
    {
        // The "busy" start sets the fake camera to answer as busy.
        await using var booth = await BoothEnd.StartAsync("busy");
        await booth.ConnectAsync();
        await booth.SendAsync(new CaptureCommand { Id = "c", SessionId = "s", ShotIndex = 0 });

        var warning = await booth.NextAsync<WarningEvent>();
        // A warning the worker sends on its own has a null Id.
        Assert.That((warning.Id, warning.Code), Is.EqualTo(((string?)null, "busy")));
        // The filter skips any other events, such as repeated warnings, until the capture's own
        // answer arrives.
        var failed = await booth.NextAsync<CaptureFailedEvent>(e => e.Id == "c");
        Assert.That((failed.Code, failed.Retryable), Is.EqualTo(("busy", true)));
    }

    [Test]
    public async Task OverlongLine_IsDroppedWithAnError_AndTheNextLineIsRead()
    {
        await using var booth = await BoothEnd.StartAsync();
        // The line is 10 bytes over MaxLineBytes.
        await booth.SendLineAsync(new string('x', CameraIpc.MaxLineBytes + 10));
        var error = await booth.NextAsync<ErrorEvent>();
        Assert.That(error.Code, Is.EqualTo("invalidCommand"));
        // After the dropped line, the worker reads the next line as normal.
        Assert.That(await booth.AskAsync(new PingCommand { Id = "p" }), Is.TypeOf<PongEvent>());
    }

    [Test]
    public async Task Start_ExitsWithItsCodes()
    {
        // A "--fake" with no value fails in Parse with "--fake needs a value".
        Assert.That(await Program.Main(["--fake"]), Is.EqualTo(WorkerExitCode.BadArguments));
        // Giving "--staging" without "--pipe" or "--probe" fails the required-mode check.
        Assert.That(await Program.Main(["--staging", "/tmp"]), Is.EqualTo(WorkerExitCode.BadArguments));

        var options = WorkerOptions.Parse(["--pipe", CameraPipe.NewName()], out _)!;
        var log = new WorkerLog(TextWriter.Null, TimeProvider.System);
        // The token is already cancelled, so the pipe never connects and RunAsync returns
        // PipeUnavailable.
        Assert.That(await Program.RunAsync(options, new UnavailableCameraDriver(), log, new CancellationToken(canceled: true)),
            Is.EqualTo(WorkerExitCode.PipeUnavailable));
    }
}
