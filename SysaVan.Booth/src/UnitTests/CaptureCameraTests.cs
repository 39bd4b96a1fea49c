using Microsoft.Extensions.Logging.Abstractions;
using SysaVan.Booth.Models;
using SysaVan.Booth.Services.Capture;
using SysaVan.Booth.Services.Capture.Flow;

namespace SysaVan.Booth.UnitTests;

/// <summary>The booth's camera classes with the real worker on its fake camera.</summary>
public sealed class CaptureCameraTests
{
    private static readonly string Worker = Path.Combine(AppContext.BaseDirectory, "SysaVan.CameraWorker");

    [Test, CancelAfter(60_000)]
    public async Task Worker_reaches_ready_shoots_and_is_relaunched_with_the_profile_put_back(CancellationToken ct)
    {
        using var data = new TestData();
        var staging = Path.Combine(data.Root, "staging");
        var fake = Directory.CreateDirectory(Path.Combine(data.Root, "fake")).FullName;
        var launcher = new Launches(new CameraWorkerLauncher(new CameraWorkerOptions(Worker, fake, staging),
            TimeProvider.System, NullLogger<CameraWorkerLauncher>.Instance));
        var signal = new CameraControlSignal();
        await using var supervisor = new CameraSupervisor(signal, launcher, TimeProvider.System, NullLogger<CameraSupervisor>.Instance);
        await supervisor.StartAsync(ct);
        var settings = new Services.JsonFileSettingsStore(data.Paths, NullLogger<Services.JsonFileSettingsStore>.Instance);
        await settings.SaveAsync(new BoothSettings
        {
            Camera = new CameraSettings { Profiles = new Dictionary<string, CameraProfile> { ["Fake camera"] = new() { Values = new Dictionary<string, string> { ["iso"] = "800" } } } },
        }, ct);
        using var runner = new FlowRunner(TimeProvider.System, NullLogger<FlowRunner>.Instance);
        var profiles = new CameraProfiles(signal, settings, runner, NullLogger<CameraProfiles>.Instance);
        await profiles.StartAsync(ct);

        signal.Start();
        await ReadyAsync(signal, ct);
        var shot = await ((ICameraControl)signal).CaptureAsync("session1", 1, cancellationToken: ct);
        Assert.That(shot.Succeeded && File.Exists(shot.StagingPath), Is.True, shot.Code);
        // A boomerang's burst is made of live view frames, which need named shared memory: none here.
        var burst = await signal.BurstAsync("session1", 1000, ct);
        Assert.That((burst.Frames, burst.Code, burst.Retryable), Is.EqualTo(((IReadOnlyList<string>?)null, "liveViewOff", false)));
        var set = await signal.SetPropertyAsync("aperture", "f/8.0", ct);
        Assert.That(set.Single(p => p.Name == "aperture").Value, Is.EqualTo("f/8.0"));

        // The worker dies: the supervisor launches another, and the profile goes back on it.
        launcher.Last!.Kill();
        while (launcher.Count < 2) await Task.Delay(50, ct);
        await ReadyAsync(signal, ct);
        await profiles.Settled;
        var now = await signal.GetPropertiesAsync(ct);
        Assert.That(now.Single(p => p.Name == "iso").Value, Is.EqualTo("800"));
        Assert.That(launcher.Count, Is.EqualTo(2));
        await supervisor.StopAsync(ct);
    }

    [Test, CancelAfter(30_000)]
    public async Task A_worker_that_never_connects_times_out_and_one_that_exits_says_so(CancellationToken ct)
    {
        using var data = new TestData();
        var sleeper = Path.Combine(data.Root, "sleeper.sh");
        File.WriteAllText(sleeper, "#!/bin/sh\nsleep 20\n");
        File.SetUnixFileMode(sleeper, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var silent = new CameraWorkerLauncher(new CameraWorkerOptions(sleeper, null, null), new NoWaiting(), NullLogger<CameraWorkerLauncher>.Instance);
        var late = Assert.ThrowsAsync<TimeoutException>(() => silent.LaunchAsync(ct));
        Assert.That(late!.Message, Is.EqualTo("The camera worker didn't connect within 10 s"));

        // A worker that exits before it connects says so.
        var failing = new CameraWorkerLauncher(new CameraWorkerOptions("/bin/false", null, null), TimeProvider.System, NullLogger<CameraWorkerLauncher>.Instance);
        var gone = Assert.ThrowsAsync<IOException>(() => failing.LaunchAsync(ct));
        Assert.That(gone!.Message, Does.StartWith("The camera worker exited with code 1"));
    }

    private static async Task ReadyAsync(ICameraControl camera, CancellationToken ct)
    {
        while (camera.Status.State != CameraState.Ready || camera.Status.Camera is null)
            await Task.Delay(50, ct);
    }

    /// <summary>Counts the launches and keeps the last connection, so a test can kill its worker.</summary>
    private sealed class Launches(ICameraWorkerLauncher inner) : ICameraWorkerLauncher
    {
        public int Count;
        public ICameraWorkerConnection? Last;

        public async Task<ICameraWorkerConnection> LaunchAsync(CancellationToken cancellationToken)
        {
            Last = await inner.LaunchAsync(cancellationToken);
            Interlocked.Increment(ref Count);
            return Last;
        }
    }

    /// <summary>Timers fire at once: the launcher's 10 s connect wait runs out immediately.</summary>
    private sealed class NoWaiting : TimeProvider
    {
        public override ITimer CreateTimer(TimerCallback callback, object? state, TimeSpan dueTime, TimeSpan period) =>
            System.CreateTimer(callback, state, TimeSpan.Zero, period);
    }
}
