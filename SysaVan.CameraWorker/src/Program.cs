using System.Threading.Channels;
using SysaVan.CameraWorker.Drivers;
using SysaVan.CameraWorker.Drivers.Canon;
using SysaVan.CameraWorker.Drivers.Fake;
using SysaVan.CameraWorker.Ipc;
using SysaVan.CameraWorker.Probe;
using SysaVan.CameraWorker.Sdk;

namespace SysaVan.CameraWorker;

/// <summary>
/// The worker's start: connects to the pipe the booth serves, then answers its commands until the
/// booth closes the pipe. <c>--probe</c> runs the camera probe instead.
/// </summary>
internal static class Program
{
    /// <summary>The booth waits ten seconds for the worker; the worker waits as long for the pipe.</summary>
    private static readonly TimeSpan _connectTimeout = TimeSpan.FromSeconds(10);

    public static async Task<int> Main(string[] args)
    {
        var log = new WorkerLog(Console.Error, TimeProvider.System);
        var options = WorkerOptions.Parse(args, out var error);
        if (options is null)
        {
            log.Error(error!);
            Console.Error.WriteLine(WorkerOptions.Usage);
            return WorkerExitCode.BadArguments;
        }

        // The camera SDK is a 64-bit library; the fake camera needs none.
        if (options.FakeFolder is null && !Environment.Is64BitProcess)
        {
            log.Error("The camera SDK needs a 64-bit process");
            return WorkerExitCode.Not64Bit;
        }

        using var stop = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };

        if (options.ProbeFolder is not null)
            return await CameraProbe.RunAsync(options, AppContext.BaseDirectory, Console.Error, stop.Token).ConfigureAwait(false);

        return await RunAsync(options, CreateDriver(options, log), log, stop.Token).ConfigureAwait(false);
    }

    /// <summary>The fake camera for <c>--fake</c>; else the Canon camera where its SDK loads, else none.</summary>
    internal static ICameraDriver CreateDriver(WorkerOptions options, WorkerLog log)
    {
        var time = TimeProvider.System;
        if (options.FakeFolder is { } fake)
        {
            log.Info($"Fake camera on '{fake}', shots to '{options.StagingFolder}'");
            return new FakeCameraDriver(new FakeFrameSource(fake, log), options.StagingFolder, time, log, controlFolder: fake);
        }

        var sdk = EdsdkLoader.TryLoad(AppContext.BaseDirectory);
        if (sdk.IsInstalled)
        {
            log.Info($"Canon camera SDK from '{sdk.Detail}', shots to '{options.StagingFolder}'");
            return new CanonCameraDriver(new EdsdkLibrary(log), options.StagingFolder, time, log);
        }

        log.Warn($"No camera support ({sdk.Detail}); connect answers driverMissing");
        return new UnavailableCameraDriver();
    }

    /// <summary>Serves the booth's pipe with this driver; disposes the driver when the booth goes.</summary>
    internal static async Task<int> RunAsync(WorkerOptions options, ICameraDriver driver, WorkerLog log, CancellationToken ct)
    {
        using var sdk = new SdkThread(driver, TimeProvider.System, log);
        await using var pipe = CameraPipe.CreateClient(options.PipeName!);
        try
        {
            await pipe.ConnectAsync(_connectTimeout, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is TimeoutException or IOException or OperationCanceledException or UnauthorizedAccessException)
        {
            log.Error($"Couldn't connect to the booth's pipe '{options.PipeName}'", ex);
            return WorkerExitCode.PipeUnavailable;
        }

        // Answers come from the SDK thread and the read loop alike; one writer sends them in order.
        var outbox = Channel.CreateUnbounded<IpcEvent>(new UnboundedChannelOptions { SingleReader = true });
        var writer = new IpcLineWriter(pipe);
        var sending = Task.Run(async () =>
        {
            await foreach (var message in outbox.Reader.ReadAllAsync(CancellationToken.None).ConfigureAwait(false))
            {
                try
                {
                    await writer.WriteAsync(message, CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is IOException or ObjectDisposedException or InvalidOperationException)
                {
                    log.Warn($"Couldn't send '{message.Type}' to the booth: {ex.Message}");
                }
            }
        }, CancellationToken.None);

        var dispatcher = new CommandDispatcher(sdk, driver, message => outbox.Writer.TryWrite(message), log);
        sdk.Start();
        log.Info($"Camera worker {WorkerVersion.Current} connected to the booth");

        var reader = new IpcLineReader(pipe);
        try
        {
            while (true)
            {
                var line = await reader.ReadLineAsync(ct).ConfigureAwait(false);
                if (line.Status == IpcLineStatus.EndOfStream) break;
                if (line.Status == IpcLineStatus.TooLong)
                {
                    outbox.Writer.TryWrite(new ErrorEvent { Code = "invalidCommand", Message = $"A line over {CameraIpc.MaxLineBytes} bytes was dropped" });
                    continue;
                }

                var decoded = IpcCodec.Decode(line.Text!);
                if (decoded.Message is IpcCommand command)
                {
                    dispatcher.Dispatch(command);
                    continue;
                }

                // An unknown type, an event sent the wrong way or a line that doesn't parse has no
                // command to answer by id, so the error goes out on its own.
                log.Warn($"Dropped a line from the booth ({decoded.Status} {decoded.TypeName} {decoded.Error})");
                outbox.Writer.TryWrite(new ErrorEvent
                {
                    Code = "invalidCommand",
                    Message = decoded.Status == IpcDecodeStatus.UnknownType
                        ? $"Unknown command '{decoded.TypeName}'"
                        : $"Not a command: {decoded.Error ?? decoded.TypeName}"
                });
            }
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException)
        {
            log.Warn($"The booth's pipe closed: {ex.Message}");
        }

        log.Info("The booth closed the pipe; the camera worker stops");
        // Stopping the SDK thread answers what is still queued, then releases the driver.
        sdk.Dispose();
        outbox.Writer.TryComplete();
        await sending.ConfigureAwait(false);
        return WorkerExitCode.Ok;
    }
}
