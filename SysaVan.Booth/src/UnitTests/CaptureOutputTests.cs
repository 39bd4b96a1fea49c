using Microsoft.Extensions.Logging.Abstractions;
using SysaVan.Booth.Services.Capture;
using SysaVan.Booth.Services.Capture.Session;

namespace SysaVan.Booth.UnitTests;

public sealed class CaptureOutputTests
{
    private static readonly DateTimeOffset Started = new(2024, 1, 2, 3, 4, 5, TimeSpan.Zero);

    [Test]
    public async Task A_kept_take_lands_in_the_watch_folder_with_its_rows_and_log()
    {
        using var data = new TestData();
        var db = data.OpenDatabase();
        var sessions = new CaptureSessionRepository(db);
        var outputs = new CaptureOutputRepository(db);
        using var writer = new CaptureOutputWriter(outputs, TimeProvider.System, NullLogger<CaptureOutputWriter>.Instance, sessions);
        var watch = Directory.CreateDirectory(Path.Combine(data.Root, "Watch")).FullName;
        var session = new CaptureOutputSession("event1", "abc123xyz", watch, Started);
        sessions.Begin(session.SessionId, "event1", "photos", session.OriginalsFolder, Started, aiStyle: "anime");

        var staged = Path.Combine(data.Root, "shot.jpg");
        File.WriteAllBytes(staged, [0xFF, 0xD8, 0xFF, 0xD9]);
        var original = await writer.KeepOriginalAsync(session, 1, staged);
        var take = await writer.StartTakeAsync(session);
        Assert.ThrowsAsync<InvalidOperationException>(() => writer.StartTakeAsync(session));
        await writer.WriteAsync(session, take, "print", null, ".jpg", (stream, ct) => stream.WriteAsync(new byte[] { 1 }, ct).AsTask());
        await writer.AddOriginalAsync(session, take, original);
        var kept = await writer.KeepAsync(session, take);

        var print = Path.Combine(watch, CaptureOutputWriter.FileName(session, "print", null, ".jpg", TimeZoneInfo.Local));
        Assert.That(kept.Kept && kept.InRoot.Contains(print) && File.Exists(print), Is.True);
        Assert.That(outputs.FindOutput(print), Is.EqualTo(new CaptureOutputEntry("print", "abc123xyz", "event1", "anime")));
        Assert.That(File.Exists(Path.Combine(session.OriginalsFolder, CaptureOutputWriter.SessionLogName)), Is.True);
        sessions.Finish(session.SessionId, "finished", 1, Started.AddMinutes(1));
        Assert.That(sessions.CountFinished("event1", Started, Started.AddDays(1)), Is.EqualTo(1));
    }

    [Test]
    public async Task A_rejected_take_makes_way_for_the_next_number()
    {
        using var data = new TestData();
        var db = data.OpenDatabase();
        using var writer = new CaptureOutputWriter(new CaptureOutputRepository(db), TimeProvider.System, NullLogger<CaptureOutputWriter>.Instance);
        var session = new CaptureOutputSession("event1", "s1", Directory.CreateDirectory(Path.Combine(data.Root, "Watch")).FullName, Started);
        var first = await writer.StartTakeAsync(session);
        await writer.WriteAsync(session, first, "gif", null, ".gif", (stream, ct) => stream.WriteAsync(new byte[] { 1 }, ct).AsTask());
        await writer.RejectAsync(session, first);
        Assert.That(Directory.Exists(session.TakeFolder(first)), Is.False);
        Assert.That(await writer.StartTakeAsync(session), Is.EqualTo(2));
    }

    [Test]
    public void Output_names()
    {
        var session = new CaptureOutputSession("event1", "abc123xyz", "/watch", Started);
        Assert.That(CaptureOutputWriter.FileName(session, "single", 7, ".jpg", TimeZoneInfo.Utc),
            Is.EqualTo("PS_20240102-030405_abc123_single-07.jpg"));
        Assert.Throws<ArgumentException>(() => CaptureOutputWriter.FileName(session, "selfie", null, ".jpg", TimeZoneInfo.Utc));
        Assert.Throws<ArgumentOutOfRangeException>(() => CaptureOutputWriter.FileName(session, "single", 100, ".jpg", TimeZoneInfo.Utc));
        Assert.Throws<ArgumentException>(() => CaptureOutputWriter.FileName(session, "print", null, ".txt", TimeZoneInfo.Utc));
        Assert.Throws<ArgumentException>(() => CaptureOutputWriter.FileName(session with { SessionId = "../x" }, "print", null, ".jpg", TimeZoneInfo.Utc));
    }
}
