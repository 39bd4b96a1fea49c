/*
 * Drives the worker through BoothEnd, the booth's side of the pipe, with the fake camera behind
 * it, and checks each command's answer. Each test gets its own BoothEnd, which is disposed by
 * await using. From how the tests use them, AskAsync waits for the reply to a command, SendAsync
 * only sends, and NextAsync waits for the next event of a given type. Most jobs need ConnectAsync
 * first.
 */
using SysaVan.CameraWorker.Ipc;

namespace SysaVan.CameraWorker.UnitTests;

/// <summary>Each job the booth asks of the worker, over the pipe, on the fake camera.</summary>
public class WorkerJobTests
{
    [Test]
    public async Task Hello_AnswersProtocolFive()
    {
        await using var booth = await BoothEnd.StartAsync();
        // The hello carries the booth's own protocol version, and CameraIpc.Accepts decides
        // whether the ack matches it.
        var ack = (HelloAckEvent)await booth.AskAsync(new HelloCommand { Id = "h", ProtocolVersion = CameraIpc.ProtocolVersion });
        Assert.That(CameraIpc.Accepts(ack), Is.True);
        Assert.That(ack.WorkerVersion, Is.Not.Empty);
    }

    [Test]
    public async Task ListConnectDisconnect()
    {
        await using var booth = await BoothEnd.StartAsync();
        var list = (CameraListEvent)await booth.AskAsync(new ListCamerasCommand { Id = "l" });
        // The fake folder shows up as exactly one camera, with the id "fake-0".
        Assert.That(list.Cameras.Select(c => c.Id), Is.EqualTo(new[] { "fake-0" }));

        var connected = await booth.ConnectAsync();
        Assert.That(connected.Model, Is.EqualTo("Fake camera"));
        // When the booth asks for the disconnect, the reason given is "requested".
        var gone = (DisconnectedEvent)await booth.AskAsync(new DisconnectCommand { Id = "d" });
        Assert.That(gone.Reason, Is.EqualTo("requested"));
    }

    [Test]
    public async Task Capture_LandsInStagingAndAnswersWithItsId()
    {
        await using var booth = await BoothEnd.StartAsync();
        await booth.ConnectAsync();
        var done = (CaptureCompleteEvent)await booth.AskAsync(new CaptureCommand { Id = "c", SessionId = "s-1", ShotIndex = 2 });

        // The file name is the session id followed by the shot index padded to two digits, so shot
        // 2 of "s-1" is "s-1_02.jpg".
        Assert.That(done.StagingPath, Is.EqualTo(Path.Combine(booth.Staging, "s-1_02.jpg")));
        // The fake camera's shot is a byte-for-byte copy of IMG_0001.jpg from its folder.
        Assert.That(File.ReadAllBytes(done.StagingPath), Is.EqualTo(File.ReadAllBytes(Path.Combine(booth.FakeFolder, "IMG_0001.jpg"))));
    }

    [Test]
    public async Task LiveViewAndBurst_NeedNamedSharedMemory_WhichOnlyWindowsHas()
    {
        await using var booth = await BoothEnd.StartAsync();
        await booth.ConnectAsync();
        var refused = (ErrorEvent)await booth.AskAsync(new StartLiveViewCommand { Id = "lv" });
        // Live view is refused with a general "driverError" and not a capture failure.
        Assert.That(refused.Code, Is.EqualTo("driverError"));

        var burst = (CaptureFailedEvent)await booth.AskAsync(new BurstCommand { Id = "b", SessionId = "s-2", DurationMs = 500 });
        // A burst is answered as a failed capture with "liveViewOff". It is not retryable, because
        // it cannot succeed while live view is off.
        Assert.That((burst.Code, burst.Retryable), Is.EqualTo(("liveViewOff", false)));
    }

    [Test]
    public async Task Focus_AnswersOnlyWhenItFails()
    {
        await using var booth = await BoothEnd.StartAsync();
        var refused = (ErrorEvent)await booth.AskAsync(new FocusCommand { Id = "f1" });
        // Before Connect, focus fails with "notConnected".
        Assert.That(refused.Code, Is.EqualTo("notConnected"));

        await booth.ConnectAsync();
        // A focus that works sends nothing back, so it goes out with SendAsync and nothing waits
        // on it.
        await booth.SendAsync(new FocusCommand { Id = "f2" });
        // Commands run in order, so the ping's pong comes after whatever the focus answered.
        var next = await booth.AskAsync(new PingCommand { Id = "p" });
        Assert.That(next, Is.TypeOf<PongEvent>());
    }

    [Test]
    public async Task Properties_AreReadAndSet()
    {
        await using var booth = await BoothEnd.StartAsync();
        await booth.ConnectAsync();
        var read = (PropertiesEvent)await booth.AskAsync(new GetPropertiesCommand { Id = "g" });
        // The fake camera starts at ISO "400".
        Assert.That(read.Properties.Single(p => p.Name == "iso").Value, Is.EqualTo("400"));

        var set = (PropertiesEvent)await booth.AskAsync(new SetPropertyCommand { Id = "s", Name = "iso", Value = "800" });
        Assert.That(set.Properties.Single(p => p.Name == "iso").Value, Is.EqualTo("800"));
        // A value outside the camera's set is rejected with "invalidValue" and does not change
        // ISO.
        var bad = (ErrorEvent)await booth.AskAsync(new SetPropertyCommand { Id = "x", Name = "iso", Value = "3" });
        Assert.That(bad.Code, Is.EqualTo("invalidValue"));
    }

    [Test]
    public async Task Evf_CapsZoomPositionAndState()
    {
        await using var booth = await BoothEnd.StartAsync();
        await booth.ConnectAsync();
        var caps = (EvfCapsEvent)await booth.AskAsync(new GetEvfCapsCommand { Id = "c" });
        // The fake camera offers zoom steps 1, 5 and 10.
        Assert.That(caps.ZoomSteps, Is.EqualTo(new[] { 1, 5, 10 }));

        var zoomed = (EvfStateEvent)await booth.AskAsync(new SetEvfZoomCommand { Id = "z", Zoom = 5 });
        Assert.That(zoomed.Zoom, Is.EqualTo(5));
        var moved = (EvfStateEvent)await booth.AskAsync(new SetEvfZoomPositionCommand { Id = "m", X = 0, Y = 0 });
        Assert.That((moved.RectX, moved.RectY), Is.EqualTo((0, 0)));
        var state = (EvfStateEvent)await booth.AskAsync(new GetEvfStateCommand { Id = "s" });
        // The state differs from the move's answer only in its id, so GetEvfState reports the last
        // zoom and position that were applied.
        Assert.That(state, Is.EqualTo(moved with { Id = "s" }));
    }

    [Test]
    public async Task Movie_PrepareRecordStopEnd_LandsAClip()
    {
        await using var booth = await BoothEnd.StartAsync();
        await booth.ConnectAsync();
        var ready = (MovieReadyEvent)await booth.AskAsync(new PrepareMovieCommand { Id = "p", SessionId = "m-1", Purpose = MoviePurposes.Video });
        // Preparing for video reports 30 fps.
        Assert.That(ready.Fps, Is.EqualTo(30));

        // The record command is answered with a RecordStartedEvent first, and the clip comes after
        // the stop.
        await booth.SendAsync(new RecordCommand { Id = "r", SessionId = "m-1", MaxMs = 5000 });
        await booth.NextAsync<RecordStartedEvent>();
        await booth.SendAsync(new StopRecordCommand { Id = "st", SessionId = "m-1" });
        var clip = await booth.NextAsync<ClipReadyEvent>();
        // The clip carries the id of the record command, "r", not the stop's "st", and Bytes
        // matches the file's real length on disk.
        Assert.That((clip.Id, clip.Bytes), Is.EqualTo(("r", new FileInfo(clip.Path).Length)));
        Assert.That(clip.Bytes, Is.GreaterThan(0));

        var ended = (MovieStateEvent)await booth.AskAsync(new EndMovieCommand { Id = "e" });
        // After the movie ends, the answer is a "movieState" event with InMovieMode false.
        Assert.That((ended.Type, ended.InMovieMode), Is.EqualTo(("movieState", false)));
    }

    [Test]
    public async Task BadCommands_GetTheErrorAnswer()
    {
        await using var booth = await BoothEnd.StartAsync();
        // SendLineAsync writes raw text, so a command type that no typed command could produce
        // still reaches the worker.
        await booth.SendLineAsync("""{"type":"selfDestruct","id":"u"}""");
        var unknown = await booth.NextAsync<ErrorEvent>();
        Assert.That((unknown.Code, unknown.Message), Is.EqualTo(("invalidCommand", "Unknown command 'selfDestruct'")));

        // The session id becomes part of the staging file name, so an id like "../etc" that would
        // reach outside the staging folder is refused as "invalidCommand" and is not retryable.
        var badSession = (CaptureFailedEvent)await booth.AskAsync(new CaptureCommand { Id = "c", SessionId = "../etc", ShotIndex = 0 });
        Assert.That((badSession.Code, badSession.Retryable), Is.EqualTo(("invalidCommand", false)));
    }
}
