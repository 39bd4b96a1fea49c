using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using SysaVan.Booth.Models;
using SysaVan.Booth.Services.Capture;
using SysaVan.Booth.Services.Compositing;
using SysaVan.Booth.Services.Diagnostics;
using SysaVan.CameraWorker.LiveView;

namespace SysaVan.Booth.UnitTests;

/// <summary>The hardware check: its runner, and its camera steps on the real worker's fake camera.</summary>
public sealed class HardwareCheckTests
{
    private static readonly string Worker = Path.Combine(AppContext.BaseDirectory, "SysaVan.CameraWorker");
    private static readonly HardwareCheckOutcome Pass = HardwareCheckOutcome.Pass, Fail = HardwareCheckOutcome.Fail, Skipped = HardwareCheckOutcome.Skipped;

    [Test, CancelAfter(60_000)]
    public async Task With_the_practice_camera_the_check_fails_and_writes_its_report(CancellationToken ct)
    {
        using var data = new TestData();
        data.OpenDatabase();
        var folder = Path.Combine(data.Root, "report");
        var options = HardwareCheckOptions.Parse(["--hardware-check", "--report", folder, "--no-print"], data.Paths.DataDirectory, DateTimeOffset.Now);
        var config = new ConfigurationBuilder().AddInMemoryCollection(
            new Dictionary<string, string?> { [CameraWorkerOptions.FakeCameraFolderKey] = data.Root }).Build();

        var report = await HardwareCheckRunner.RunAsync(options, config, data.Paths, NullLoggerFactory.Instance, ct);

        // No printer is set up; screens are Windows' (user32): here the shot fails as a step.
        Assert.That(report.Steps.Take(9).Select(step => (step.Name, step.Outcome)), Is.EqualTo(new[]
        {
            ("Camera found", Fail), ("Live view", Skipped), ("Three photos", Skipped), ("Video", Skipped), ("Boomerang", Skipped),
            ("Printer status", Fail), ("One print", Skipped), ("Guest screen", Fail), (LocalAddressCheck.Step, report.Steps[8].Outcome),
        }));
        Assert.That((report.Steps.Count, report.ExitCode), Is.EqualTo((9, 1)));
        Assert.That(File.ReadAllText(Path.Combine(folder, HardwareCheckReport.MarkdownFile)), Does.StartWith("# Hardware check: FAIL"));
        using var json = JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, HardwareCheckReport.JsonFile)));
        Assert.That(json.RootElement.GetProperty("steps").GetArrayLength(), Is.EqualTo(9));
    }

    [Test, CancelAfter(60_000)]
    public async Task The_camera_steps_drive_the_worker_and_leave_nothing_staged(CancellationToken ct)
    {
        using var data = new TestData();
        var (supervisor, signal, camera) = await StartAsync(data, ct);
        await using var _ = supervisor;
        var folder = Path.Combine(data.Root, "report");

        var found = await camera.FindAsync(ct);
        var liveView = await camera.LiveViewAsync(ct);
        var photos = await camera.PhotosAsync(folder, ct);
        var video = await camera.VideoAsync(folder, ct);
        var boomerang = await camera.BoomerangAsync(folder, ct);
        await camera.StopAsync();

        Assert.That((found.Outcome, found.Detail), Is.EqualTo((Pass, "Fake camera, serial FAKE0001, firmware 1.0.0, battery 100%")));
        // Live view is named shared memory, which only Windows has: the worker can't start it.
        Assert.That((liveView.Outcome, liveView.Detail), Is.EqualTo((Fail, "The camera didn't start its live view within 10 s")));
        Assert.That(photos.Outcome, Is.EqualTo(Pass));
        Assert.That(Directory.GetFiles(folder).Select(Path.GetFileName).Order(), Is.EqualTo(new[] { "photo-1.jpg", "photo-2.jpg", "photo-3.jpg" }));
        // The worker films; the booth's bundled ffmpeg isn't beside the test host, so no MP4 is made.
        Assert.That(video.Detail, Does.StartWith("The camera filmed 3000 ms, but the clip couldn't be made: ffprobe is missing"));
        Assert.That(boomerang.Detail, Does.StartWith("The camera filmed 2000 ms, but the clip couldn't be made: ffprobe is missing"));
        Assert.That(Directory.EnumerateFileSystemEntries(CaptureStaging.FolderFor(data.Paths)), Is.Empty);
        Assert.That(signal.Status, Is.EqualTo(CameraStatus.Idle));
    }

    [Test, CancelAfter(60_000)]
    public async Task A_refused_shot_or_movie_fails_its_step_with_the_cameras_code(CancellationToken ct)
    {
        using var data = new TestData();
        var (supervisor, _, camera) = await StartAsync(data, ct);
        await using var _s = supervisor;
        var fake = Path.Combine(data.Root, "fake");
        await camera.FindAsync(ct);

        // The fake camera looks at its folder every 250 ms.
        File.WriteAllText(Path.Combine(fake, "busy"), "");
        await Task.Delay(500, ct);
        var photos = await camera.PhotosAsync(Path.Combine(data.Root, "report"), ct);
        File.Delete(Path.Combine(fake, "busy"));
        File.WriteAllText(Path.Combine(fake, "dial-photo"), "");
        await Task.Delay(500, ct);
        var video = await camera.VideoAsync(Path.Combine(data.Root, "report"), ct);
        await camera.StopAsync();

        Assert.That((photos.Outcome, photos.Detail), Is.EqualTo((Fail, "Photo 1 failed (busy)")));
        Assert.That((video.Outcome, video.Detail), Is.EqualTo((Fail, "The camera couldn't get ready to film (notMovieMode)")));
    }

    [Test]
    public void Options_and_the_verdict()
    {
        var now = new DateTimeOffset(2026, 5, 1, 14, 3, 9, TimeSpan.Zero);
        Assert.That(HardwareCheckOptions.Parse(["--hardware-check", "--printer", "DNP"], "/data", now),
            Is.EqualTo(new HardwareCheckOptions(Path.Combine("/data", "hardware-check", "20260501-140309"), "DNP", false)));

        // Skipped steps don't count against the verdict; a pipe can't split the table.
        var report = new HardwareCheckReport("1", now);
        report.Add(HardwareCheckStep.Passed("A", "x | y"));
        report.Add(HardwareCheckStep.Skipped("B", "--no-print"));
        Assert.That((report.Passed, report.ExitCode), Is.EqualTo((true, 0)));
        Assert.That(report.ToMarkdown(), Does.Contain("| A | PASS | x / y |"));
    }

    private static async Task<(CameraSupervisor, CameraControlSignal, CameraCheck)> StartAsync(TestData data, CancellationToken ct)
    {
        var fake = Directory.CreateDirectory(Path.Combine(data.Root, "fake")).FullName;
        var signal = new CameraControlSignal();
        var supervisor = new CameraSupervisor(signal,
            new CameraWorkerLauncher(new CameraWorkerOptions(Worker, fake, CaptureStaging.FolderFor(data.Paths)), TimeProvider.System, NullLogger<CameraWorkerLauncher>.Instance),
            TimeProvider.System, NullLogger<CameraSupervisor>.Instance);
        await supervisor.StartAsync(ct);
        var camera = new CameraCheck(signal, name => new Frames(LiveViewReader.Open(name)), TimeProvider.System,
            new VideoClipComposer(NullLogger<VideoClipComposer>.Instance), CameraSettings.Defaults,
            new CaptureStaging(data.Paths, NullLogger<CaptureStaging>.Instance), NullLogger<CameraCheck>.Instance);
        return (supervisor, signal, camera);
    }

    private sealed class Frames(LiveViewReader reader) : ILiveViewFrames
    {
        public long FrameNumber => reader.FrameNumber;

        public void Dispose() => reader.Dispose();
    }
}
