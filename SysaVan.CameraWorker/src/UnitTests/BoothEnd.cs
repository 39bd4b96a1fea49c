using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SysaVan.CameraWorker.Ipc;

namespace SysaVan.CameraWorker.UnitTests;

/// <summary>
/// The booth's end of the pipe: serves it, starts the worker on a fake camera the way
/// Program.Main does, and reads its answers.
/// </summary>
internal sealed class BoothEnd : IAsyncDisposable
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(15);

    private readonly System.IO.Pipes.NamedPipeServerStream _pipe;
    private readonly IpcLineWriter _writer;
    private readonly IpcLineReader _reader;

    private BoothEnd(System.IO.Pipes.NamedPipeServerStream pipe, Task<int> worker, string folder)
    {
        _pipe = pipe;
        Worker = worker;
        Folder = folder;
        _writer = new IpcLineWriter(pipe);
        _reader = new IpcLineReader(pipe);
    }

    public Task<int> Worker { get; }
    public string Folder { get; }
    public string FakeFolder => Path.Combine(Folder, "fake");
    public string Staging => Path.Combine(Folder, "staging");

    /// <summary>A fake camera folder with two small JPEGs, and the worker connected to it.</summary>
    public static async Task<BoothEnd> StartAsync(params string[] controlFiles)
    {
        var folder = Directory.CreateTempSubdirectory("sysavan-worker-").FullName;
        var fake = Directory.CreateDirectory(Path.Combine(folder, "fake")).FullName;
        for (var i = 1; i <= 2; i++)
        {
            using var image = new Image<Rgb24>(64, 48, new Rgb24((byte)(i * 90), 40, 200));
            await image.SaveAsJpegAsync(Path.Combine(fake, $"IMG_{i:D4}.jpg"));
        }
        foreach (var control in controlFiles) File.WriteAllText(Path.Combine(fake, control), "");

        var name = CameraPipe.NewName();
        var pipe = CameraPipe.CreateServer(name);
        var options = WorkerOptions.Parse(["--pipe", name, "--fake", fake, "--staging", Path.Combine(folder, "staging")], out _)!;
        var log = new WorkerLog(TextWriter.Null, TimeProvider.System);
        var worker = Task.Run(() => Program.RunAsync(options, Program.CreateDriver(options, log), log, CancellationToken.None));
        await pipe.WaitForConnectionAsync().WaitAsync(Wait);
        return new BoothEnd(pipe, worker, folder);
    }

    public Task SendAsync(IpcCommand command) => _writer.WriteAsync(command);

    public async Task SendLineAsync(string line)
    {
        await _pipe.WriteAsync(System.Text.Encoding.UTF8.GetBytes(line + "\n"));
        await _pipe.FlushAsync();
    }

    /// <summary>The next event of this type, skipping unsolicited ones of others.</summary>
    public async Task<T> NextAsync<T>(Func<T, bool>? match = null) where T : IpcEvent
    {
        using var timeout = new CancellationTokenSource(Wait);
        while (true)
        {
            var line = await _reader.ReadLineAsync(timeout.Token);
            Assert.That(line.Status, Is.EqualTo(IpcLineStatus.Line), "the worker closed the pipe");
            if (IpcCodec.Decode(line.Text!).Message is T found && (match is null || match(found))) return found;
        }
    }

    /// <summary>Sends a command and waits for the answer that carries its id.</summary>
    public async Task<IpcEvent> AskAsync(IpcCommand command)
    {
        await SendAsync(command);
        return await NextAsync<IpcEvent>(e => e.Id == command.Id);
    }

    public async Task<ConnectedEvent> ConnectAsync() =>
        (ConnectedEvent)await AskAsync(new ConnectCommand { Id = "connect", CameraId = "fake-0" });

    public async ValueTask DisposeAsync()
    {
        // Closing the pipe is how the booth lets the worker go; it exits with Ok.
        _pipe.Dispose();
        Assert.That(await Worker.WaitAsync(Wait), Is.EqualTo(0));
        Directory.Delete(Folder, recursive: true);
    }
}
