using System.Collections.Concurrent;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using SysaVan.Booth.Services.Capture;
using SysaVan.Booth.Services.Imaging;
using SysaVan.Booth.Services.LocalMediaKey;
using SysaVan.Booth.Services.Media;
using SysaVan.Booth.Services.Storage;
using SysaVan.Booth.Services.Upload;

namespace SysaVan.Booth.Services.FileWatcher;

/// <summary>
/// Watch service. Combines a <see cref="FileSystemWatcher"/> (Created, Changed and
/// Renamed events) with a producer-consumer channel and N hash workers. The workers
/// compute a <c>LocalMediaKey</c> for every candidate path and enqueue it for upload.
///
/// <para>A background periodic scan runs every <c>periodicScanInterval</c> (30 s by
/// default). It lists the top-level files of the folder and feeds the candidates into
/// the same channel. The stability wait, key computation, enqueue and engine wake
/// therefore run the same way as for watcher events. There is no eager first scan.
/// The scan also detects a missing folder and re-arms the watcher when the folder
/// comes back.</para>
///
/// <para>Policy decisions baked into this class:</para>
/// <list type="bullet">
///   <item>The folder is watched directly. There is no time-window filter on file
///     mtime/ctime, because photographers pre-load memory cards before Start. The
///     size floor and the extension check are the only guards.</item>
///   <item>There is one channel and N parallel hash workers (default 4), not one worker
///     per watcher event. Burst captures do not serialise through a single hash
///     thread.</item>
/// </list>
/// </summary>
public sealed class WatchFolderService : IWatchFolderService, IAsyncDisposable
{
    public const int DefaultPeriodicScanSeconds = 30;
    public const int DefaultStableWindowMs = 2000;
    /// <summary>
    /// The 60,000 ms stability timeout is thirty times the 2,000 ms window, giving a slow write 30
    /// windows to settle.
    /// </summary>
    public const int DefaultStableTimeoutMs = 60_000;
    public const int DefaultStableSamplingMs = 500;
    /// <summary>
    /// 32 * 1024 = 32,768 bytes, the default minimum size passed to WatchFolderFilter.IsAccepted.
    /// </summary>
    public const long DefaultMinFileBytes = 32 * 1024;
    public const int DefaultMaxConcurrentHashes = 4;

    /// <summary>How long a file must have been held before <see cref="CantOpenFiles"/> lists it.</summary>
    public static readonly TimeSpan CantOpenShowAfter = TimeSpan.FromMinutes(2);

    private readonly IUploadQueueRepository _uploadQueue;
    private readonly ILocalMediaKeyComputer _keyComputer;
    private readonly IUploadQueuePublisher _publisher;
    private readonly IUploadEngineWaker _waker;
    private readonly IMediaFeedSignal _mediaFeed;
    private readonly IBlurhashEncoder _blurhashEncoder;
    private readonly ICaptureOutputRepository _captureOutputs;
    private readonly ILogger<WatchFolderService> _log;
    private readonly TimeProvider _time;
    private readonly TimeSpan _periodicScanInterval;
    private readonly TimeSpan _stableWindow;
    private readonly TimeSpan _stableTimeout;
    private readonly TimeSpan _stableSamplingInterval;
    private readonly long _minFileBytes;
    private readonly int _maxConcurrentHashes;

    private readonly object _stateLock = new();
    private FileSystemWatcher? _fsw;
    private CancellationTokenSource? _runCts;
    private Task? _periodicScanLoop;
    private Task? _processingLoop;
    private string? _eventId;
    private string? _folder;
    private bool _isRunning;
    private int _folderMissing;   // Interlocked: 1 = missing, 0 = healthy (a periodic tick re-checks)
    private int _rearmPending;    // Interlocked: 1 = the last watcher re-arm failed, retry on the next scan

    // Input channel: bounded 10k so that a 1000-photo card dump cannot blow up memory.
    private Channel<string>? _channel;

    // Per-key de-dup is skipped: a future image legitimately hashing to the first
    // one's LocalMediaKey must still upload. The queue de-dups on
    // (event_id, local_media_key) itself.
    private readonly ConcurrentDictionary<string, byte> _inFlightPaths =
        new(StringComparer.OrdinalIgnoreCase);

    // Files seen but not uploaded because they could not be opened. Re-checked on every
    // scan and listed by CantOpenFiles.
    private readonly ConcurrentDictionary<string, HeldFile> _cantOpen =
        new(StringComparer.OrdinalIgnoreCase);

    public WatchFolderService(
        IUploadQueueRepository uploadQueue,
        ILocalMediaKeyComputer keyComputer,
        IUploadQueuePublisher publisher,
        IUploadEngineWaker waker,
        IMediaFeedSignal mediaFeed,
        IBlurhashEncoder blurhashEncoder,
        ICaptureOutputRepository captureOutputs,
        ILogger<WatchFolderService> log,
        TimeProvider time)
        : this(uploadQueue, keyComputer, publisher, waker, mediaFeed, blurhashEncoder, captureOutputs, log, time,
            TimeSpan.FromSeconds(DefaultPeriodicScanSeconds), TimeSpan.FromMilliseconds(DefaultStableWindowMs),
            TimeSpan.FromMilliseconds(DefaultStableTimeoutMs), TimeSpan.FromMilliseconds(DefaultStableSamplingMs),
            DefaultMinFileBytes)
    {
    }

    internal WatchFolderService(
        IUploadQueueRepository uploadQueue,
        ILocalMediaKeyComputer keyComputer,
        IUploadQueuePublisher publisher,
        IUploadEngineWaker waker,
        IMediaFeedSignal mediaFeed,
        IBlurhashEncoder blurhashEncoder,
        ICaptureOutputRepository captureOutputs,
        ILogger<WatchFolderService> log,
        TimeProvider time,
        TimeSpan periodicScanInterval,
        TimeSpan stableWindow,
        TimeSpan stableTimeout,
        TimeSpan stableSamplingInterval,
        long minFileBytes,
        int maxConcurrentHashes = DefaultMaxConcurrentHashes)
    {
        // Zero workers would leave the channel with no reader, and it would then only drop paths.
        if (maxConcurrentHashes < 1) throw new ArgumentOutOfRangeException(nameof(maxConcurrentHashes), "Must be at least 1 hash worker.");

        _uploadQueue = uploadQueue;
        _keyComputer = keyComputer;
        _publisher = publisher;
        _waker = waker;
        _mediaFeed = mediaFeed;
        _blurhashEncoder = blurhashEncoder;
        _captureOutputs = captureOutputs;
        _log = log;
        _time = time;
        _periodicScanInterval = periodicScanInterval;
        _stableWindow = stableWindow;
        _stableTimeout = stableTimeout;
        _stableSamplingInterval = stableSamplingInterval;
        _minFileBytes = minFileBytes;
        _maxConcurrentHashes = maxConcurrentHashes;
    }

    public bool IsRunning { get { lock (_stateLock) return _isRunning; } }

    /// <summary>True while the watched folder is unreachable. Set by the full scan when
    /// Directory.Exists(folder) fails.</summary>
    public bool IsFolderMissing => Volatile.Read(ref _folderMissing) == 1;

    /// <summary>Files the watcher could not open, listed once they have been held for
    /// <see cref="CantOpenShowAfter"/>. Only the current session's files are listed:
    /// the list is view-only, never persisted, and cleared on Stop.</summary>
    public IReadOnlyList<CantOpenFile> CantOpenFiles
    {
        get
        {
            var now = _time.GetUtcNow();
            var files = new List<CantOpenFile>();
            files.AddRange(_cantOpen
                .Where(held => now - held.Value.Since >= CantOpenShowAfter)
                .OrderBy(held => Path.GetFileName(held.Key), StringComparer.OrdinalIgnoreCase)
                .Select(held => new CantOpenFile(held.Key, held.Value.SizeBytes)));
            return files.AsReadOnly();
        }
    }

    // ------------------------------------------------------------- FSW

    public async Task<WatchFolderStartResult> StartAsync(string eventId, string folder, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(eventId);
        ArgumentException.ThrowIfNullOrWhiteSpace(folder);
        if (!Directory.Exists(folder)) return new WatchFolderStartResult.FolderMissing(folder);

        cancellationToken.ThrowIfCancellationRequested();

        lock (_stateLock)
        {
            // The running check and the state publication below are separate lock sections. Two
            // concurrent StartAsync calls can both pass this check.
            if (_isRunning) return new WatchFolderStartResult.AlreadyRunning();
        }

        // 1. Channel FIRST, bounded so that a giant dump cannot blow up memory.
        var channel = Channel.CreateBounded<string>(new BoundedChannelOptions(10_000)
        {
            FullMode = BoundedChannelFullMode.DropOldest,
            SingleReader = false,
            SingleWriter = false,
        });

        // 2. Create and arm the FileSystemWatcher. The event lambdas pass only the channel writer to the static OnFsEvent.
        var fsw = new FileSystemWatcher(folder)
        {
            Filter = "*",
            IncludeSubdirectories = false,
            NotifyFilter = NotifyFilters.FileName
                         | NotifyFilters.LastWrite
                         | NotifyFilters.Size
                         | NotifyFilters.CreationTime,
        };
        // Renamed uses the new full path, so a file renamed into a supported extension becomes a
        // candidate.
        fsw.Created += (_, args)  => OnFsEvent(args.FullPath, channel.Writer);
        fsw.Changed += (_, args)  => OnFsEvent(args.FullPath, channel.Writer);
        fsw.Renamed += (_, args)  => OnFsEvent(args.FullPath, channel.Writer);
        fsw.Error += OnFsError;

        // 3+4. The hash-worker host and the periodic scanner share one CancellationTokenSource, so StopAsync cancels both.
        var runCts = new CancellationTokenSource();
        var processingLoop = Task.Run(
            () => ProcessChannelAsync(eventId, folder, channel, _maxConcurrentHashes, runCts.Token),
            CancellationToken.None);
        // No eager first scan: the periodic loop's first tick fires after _periodicScanInterval.
        var periodicScanLoop = Task.Run(
            () => RunPeriodicScanAsync(eventId, folder, runCts.Token),
            CancellationToken.None);

        // 5. Publish the state under the lock and enable the watcher LAST, so no event fires before the state is in place.
        Interlocked.Exchange(ref _folderMissing, 0);
        lock (_stateLock)
        {
            _fsw = fsw;
            _runCts = runCts;
            _channel = channel;
            _processingLoop = processingLoop;
            _periodicScanLoop = periodicScanLoop;
            _eventId = eventId;
            _folder = folder;
            _isRunning = true;
        }

        // Events can begin firing as soon as this is set. The handlers use only the channel writer
        // captured above, not the fields.
        fsw.EnableRaisingEvents = true;

        _log.LogInformation(
            "WatchFolderService started for event {EventId} folder {Folder} maxConcurrentHashes {Workers} periodicScan {CadenceSeconds}s",
            eventId, folder, _maxConcurrentHashes, _periodicScanInterval.TotalSeconds);
        return new WatchFolderStartResult.Ok();
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        FileSystemWatcher? fsw;
        CancellationTokenSource? runCts;
        Task? processingLoop;
        Task? periodicScanLoop;
        Channel<string>? channel;
        string? eventId;

        lock (_stateLock)
        {
            if (!_isRunning) return;
            // The flag is cleared and the fields are nulled under the lock, so a concurrent Stop
            // returns at once and the error handler sees the service as not running.
            _isRunning = false;
            fsw = _fsw;
            runCts = _runCts;
            processingLoop = _processingLoop;
            periodicScanLoop = _periodicScanLoop;
            channel = _channel;
            eventId = _eventId;
            _fsw = null;
            _runCts = null;
            _processingLoop = null;
            _periodicScanLoop = null;
            _channel = null;
            _eventId = null;
            _folder = null;
        }

        if (fsw is not null)
        {
            // Raising is turned off before the token is cancelled and the channel is completed, so
            // that no new events arrive while the loops drain.
            try { fsw.EnableRaisingEvents = false; } catch { /* ignore */ }
            try { fsw.Dispose(); } catch { /* ignore */ }
        }

        try { runCts?.Cancel(); } catch (ObjectDisposedException) { /* fine */ }

        // Mark the channel complete so the hash workers exit.
        channel?.Writer.TryComplete();

        // Await both the processing loop and the periodic scan loop under the caller's token.
        var tasks = new[] { processingLoop, periodicScanLoop }.Where(t => t is not null).Cast<Task>().ToArray();
        if (tasks.Length > 0)
        {
            // The caller's token only bounds the wait. If it fires, the loops are already
            // cancelled and go on finishing in the background while runCts is disposed.
            try { await Task.WhenAll(tasks).WaitAsync(cancellationToken).ConfigureAwait(false); }
            catch (OperationCanceledException) { /* the loops were cancelled or the caller's token fired */ }
            catch (Exception ex) {
                _log.LogWarning(ex, "WatchFolderService loops threw on shutdown for event {EventId}", eventId);
            }
        }

        try { runCts?.Dispose(); } catch { /* ignore */ }

        // The in-flight and held lists are shared across sessions. They are cleared only after the
        // loops have been awaited, so a new Start begins with no held or blocked paths.
        _inFlightPaths.Clear();
        _cantOpen.Clear();
        Interlocked.Exchange(ref _folderMissing, 0);

        _log.LogInformation("WatchFolderService stopped for event {EventId}", eventId);
    }

    /// <summary>Watcher callback. Static, with a ChannelWriter parameter, so the event handlers do not capture instance state.</summary>
    private static void OnFsEvent(string path, ChannelWriter<string> writer)
    {
        if (!IsCandidatePath(path)) return;
        writer.TryWrite(path);
    }

    /// <summary>Extension-only pre-filter. The size floor is applied later by <c>WatchFolderFilter.IsAccepted</c>, because the file may still be mid-write at this point.</summary>
    private static bool IsCandidatePath(string path)
    {
        var ext = Path.GetExtension(path);
        if (string.IsNullOrEmpty(ext)) return false;
        return LocalMediaKeyComputer.SupportedExtensions.Contains(ext);
    }

    private void OnFsError(object sender, ErrorEventArgs e)
    {
        // Watcher errors such as buffer overflows happen under legitimate bursts (memory-card dump,
        // repeated shutters). The full scan below catches up, so a Warning is the right severity.
        _log.LogWarning(e.GetException(), "FileSystemWatcher reported an error -- scanning now");

        // After an overflow the scan must catch up now, not on the next tick. The scan also re-checks
        // whether the folder exists and marks it missing if it has gone.
        string? eventId;
        string? folder;
        CancellationToken ct;
        lock (_stateLock)
        {
            // A null _runCts while running cannot occur after a completed Start. The check guards
            // the window inside Stop.
            if (!_isRunning || _runCts == null) return;
            eventId = _eventId;
            folder = _folder;
            ct = _runCts.Token;
        }

        if (eventId == null || folder == null) return;

        _ = Task.Run(() => {
            // The scan is synchronous apart from its Task return type, so exceptions surface
            // inside this lambda and are caught here rather than faulting an unobserved task.
            try { return RunFullScanAsync(eventId, folder, ct); }
            catch (OperationCanceledException) { return Task.CompletedTask; }
            catch (Exception ex) {
                _log.LogWarning(ex, "Scan after a FileSystemWatcher error threw for event {EventId}", eventId);
                return Task.CompletedTask;
            }
        }, CancellationToken.None);
    }

    // ------------------------------------------------------------- missing-folder marker

    private void MarkFolderMissing(string eventId, string folder)
    {
        // Only the change from healthy to missing logs, so a folder that stays missing for many
        // ticks produces one warning.
        if (Interlocked.Exchange(ref _folderMissing, 1) == 0)
            _log.LogWarning("Watch folder missing for event {EventId} ({Folder}); new photos wait until it is back", eventId, folder);
    }

    // ------------------------------------------------------------- periodic scanner

    // Re-arms the watcher after the folder comes back. A failed attempt sets _rearmPending, so the next scan retries.
    private void RearmWatcher(string eventId)
    {
        lock (_stateLock)
        {
            // With the service stopped or no watcher present, there is nothing to retry, so the
            // pending flag is cleared.
            if (!_isRunning || _fsw == null) { Interlocked.Exchange(ref _rearmPending, 0); return; }
            try
            {
                // Toggling EnableRaisingEvents off and then on re-creates the watcher's handle on
                // the folder. A handle opened before the folder vanished does not report on the
                // new folder.
                _fsw.EnableRaisingEvents = false;
                _fsw.EnableRaisingEvents = true;
                Interlocked.Exchange(ref _rearmPending, 0);
            }
            catch (Exception ex)
            {
                // The warning is logged only on the first failure. Later retries that fail again
                // stay quiet until one succeeds and clears the flag.
                if (Interlocked.Exchange(ref _rearmPending, 1) == 0)
                    _log.LogWarning(ex, "Failed to re-arm FSW for event {EventId}; retrying on the next scan", eventId);
            }
        }
    }

    /// <summary>Background periodic scanner. The cadence is periodicScanInterval (30 s by default).
    /// The first scan runs after one interval.</summary>
    private async Task RunPeriodicScanAsync(string eventId, string folder, CancellationToken ct)
    {
        using var timer = new PeriodicTimer(_periodicScanInterval, _time);
        try
        {
            while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
            {
                try { await RunFullScanAsync(eventId, folder, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (Exception ex) {
                    _log.LogWarning(ex, "Periodic scan threw for event {EventId} folder {Folder}", eventId, folder);
                }
            }
        }
        catch (OperationCanceledException) { /* StopAsync cancels CTS — graceful exit */ }
    }

    /// <summary>Checks whether the folder exists and re-arms the watcher when it is back. Drops held
    /// files that are gone from disk. Then lists the top-level files only, filters them with
    /// IsCandidatePath and writes them to the same channel that the watcher events use.</summary>
    private Task RunFullScanAsync(string eventId, string folder, CancellationToken ct)
    {
        // This reads the field without the lock. After Stop nulls it, a scan that was already in
        // flight returns early; TryWrite on a completed channel also just returns false.
        if (_channel == null) return Task.CompletedTask;
        if (ct.IsCancellationRequested) return Task.CompletedTask;

        // Missing-folder detection: Directory.Exists FIRST.
        if (!System.IO.Directory.Exists(folder))
        {
            MarkFolderMissing(eventId, folder);
            return Task.CompletedTask;
        }
        // Exchange clears the missing flag and reports its old value in one step. When the watcher
        // error path and the periodic tick both see the folder return, only one of them logs and
        // re-arms.
        if (Interlocked.Exchange(ref _folderMissing, 0) == 1)
        {
            _log.LogInformation("Watch folder is back for event {EventId} ({Folder})", eventId, folder);
            // Re-arm the watcher now that the folder is back.
            RearmWatcher(eventId);
        }
        else if (System.Threading.Volatile.Read(ref _rearmPending) == 1)
        {
            // Re-arm was attempted but failed previously; retry now.
            RearmWatcher(eventId);
        }

        // Held files leave the list once their entry is gone from disk, whatever the cause
        // (card removed, mapped drive dropped).
        foreach (var path in _cantOpen.Keys)
        {
            if (!File.Exists(path) && _cantOpen.TryRemove(path, out _))
                _log.LogInformation("Watcher: {Path} is gone; no longer held", path);
        }

        IEnumerable<string> files;
        try
        {
            // The enumeration is lazy. Errors raised while iterating below, not in this call, are
            // not caught by these handlers and reach the caller's catch.
            files = Directory.EnumerateFiles(folder, "*", SearchOption.TopDirectoryOnly);
        }
        catch (DirectoryNotFoundException)
        {
            // EnumerateFiles and Directory.Exists raced (rename / dismount), which has the same outcome as a missing folder.
            // No throw: the timer fires again on the next tick, and transient NAS hiccups resolve on their own.
            MarkFolderMissing(eventId, folder);
            return Task.CompletedTask;
        }
        catch (UnauthorizedAccessException ex)
        {
            _log.LogWarning(ex, "Periodic scan: access denied for event {EventId} ({Folder})", eventId, folder);
            return Task.CompletedTask;
        }
        catch (IOException ex)
        {
            _log.LogWarning(ex, "Periodic scan: I/O error for event {EventId} ({Folder})", eventId, folder);
            return Task.CompletedTask;
        }

        long batchedCandidates = 0;
        foreach (var filePath in files)
        {
            // A cancelled token throws OperationCanceledException. The periodic loop rethrows it
            // to exit, and the watcher error task swallows it.
            ct.ThrowIfCancellationRequested();
            if (!IsCandidatePath(filePath)) continue;
            // TryWrite fails only once the channel has been completed by Stop; such paths are not counted.
            if (_channel.Writer.TryWrite(filePath)) batchedCandidates++;
        }

        _log.LogDebug("Periodic scan enqueued {Count} candidate(s) for event {EventId}", batchedCandidates, eventId);
        return Task.CompletedTask;
    }

    // ------------------------------------------------------------- hash pipeline

    /// <summary>N parallel workers read from one bounded channel. A path is processed
    /// by only one worker at a time.</summary>
    private async Task ProcessChannelAsync(
        string eventId, string folder, Channel<string> channel, int workerCount, CancellationToken ct)
    {
        // One gate is shared by every worker.
        var gate = new StableSizeGate(_log, _time, _stableWindow, _stableTimeout, _stableSamplingInterval);

        var workers = new Task[workerCount];
        for (var i = 0; i < workerCount; i++)
        {
            var workerId = i;
            workers[i] = Task.Run(() => RunChannelWorkerAsync(eventId, folder, channel, gate, workerId, ct), CancellationToken.None);
        }

        try
        {
            await Task.WhenAll(workers).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Expected during teardown.
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Watcher channel workers terminated unexpectedly for event {EventId}", eventId);
        }
    }

    private async Task RunChannelWorkerAsync(
        string eventId, string folder, Channel<string> channel, StableSizeGate gate, int workerId, CancellationToken ct)
    {
        try
        {
            await foreach (var path in channel.Reader.ReadAllAsync(ct).ConfigureAwait(false))
            {
                // The same path can arrive from several watcher events and from a scan at once.
                // Only the worker that adds it processes it; the others skip it. The finally block
                // removes the entry, so a later event or scan can pick the path up again.
                if (!_inFlightPaths.TryAdd(path, 0))
                    continue;

                using (Serilog.Context.LogContext.PushProperty("EventId", eventId))
                using (Serilog.Context.LogContext.PushProperty("HashWorker", workerId))
                {
                    try
                    {
                        await ProcessPathAsync(eventId, folder, path, gate, ct).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        _log.LogError(ex, "Watcher: worker {WorkerId} failed processing {Path}", workerId, path);
                    }
                    finally
                    {
                        // Removal runs even after a failure or a cancellation. Without it the path
                        // would stay blocked for the rest of the session.
                        _inFlightPaths.TryRemove(path, out _);
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Reader cancellation is the expected shutdown signal.
        }
    }

    private async Task ProcessPathAsync(
        string eventId, string folder, string path, StableSizeGate gate, CancellationToken ct)
    {
        if (!WatchFolderFilter.IsAccepted(path, _minFileBytes, out var reason))
        {
            _log.LogDebug("Watcher: rejected {Path} ({Reason})", path, reason);
            // A path rejected by the filter is removed from the held list too, so a file that was
            // held and then left the folder or shrank stops being listed.
            _cantOpen.TryRemove(path, out _); // it left the folder: no longer held
            return;
        }

        try
        {
            var known = _uploadQueue.TryGetEnqueuedSize(eventId, path);
            // This is the fast path. If the queue already holds this path at exactly the current
            // length, the stability wait and the rehash are skipped. A size difference, or no
            // record at all, falls through to the full pipeline.
            if (known is { } recordedSize && new FileInfo(path).Length == recordedSize)
                // A re-save of a file already enqueued has settled at the recorded size; nothing changed.
                return;
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            // A failed stat is not a decision. The stability gate and the key computer go on to
            // judge the file.
            _log.LogDebug(ex, "Watcher: fast-path stat failed for {Path}; falling through", path);
        }

        // A null size means the gate gave up, for example on timeout. The path is dropped here,
        // and the next scan or watcher event re-feeds it.
        var size = await gate.WaitForStableSizeAsync(path, ct).ConfigureAwait(false);
        if (size is null) return;

        var keyResult = await _keyComputer.ComputeAsync(path, folder, ct).ConfigureAwait(false);
        switch (keyResult)
        {
            case LocalMediaKeyResult.Ok ok:
                // An Ok result can still carry a reason the file can't be opened; such files are held, not uploaded.
                if (ok.CantOpen is { } heldReason)
                {
                    Hold(path, ok, heldReason);
                    break;
                }
                // A held file that now opens is removed from the held list before it is enqueued,
                // so it is never both listed and uploaded.
                if (_cantOpen.TryRemove(path, out _))
                    _log.LogInformation("Watcher: {Path} opens now; uploading it", path);
                using (Serilog.Context.LogContext.PushProperty("LocalMediaKey", ok.LocalMediaKey))
                {
                    var blurhash = await _blurhashEncoder.ComputeAsync(path, ok.ContentType, ct).ConfigureAwait(false);
                    var captureOutput = _captureOutputs.FindOutput(path);
                    var role = captureOutput?.Role;
                    var aiVideo = captureOutput?.AiVideo;
                    var aiConsent = captureOutput?.AiConsent;

                    // TryEnqueue returns false when (event_id, local_media_key) is already queued.
                    // Publish, Wake and the media-feed event fire only for a new row, so rescans
                    // do not cause repeated wakes.
                    if (_uploadQueue.TryEnqueue(
                        eventId, ok.LocalMediaKey, path,
                        ok.FileSizeBytes, ok.ContentType, ok.Width, ok.Height, blurhash,
                        role, _time.GetUtcNow(),
                        captureOutput?.AiStyle,
                        aiVideo,
                        aiConsent))
                    {
                        _log.LogInformation(
                            "Watcher: enqueued {Path} ({Size} bytes, {ContentType})",
                            path, ok.FileSizeBytes, ok.ContentType);
                        if (role is not null)
                            _log.LogInformation(
                                "Watcher: {Path} is a capture output ({CaptureKind}; AI style {AiStyle}; AI video {AiVideo}; AI choice {AiChoice})",
                                path, role, captureOutput?.AiStyle ?? "none", aiVideo ?? "none", aiConsent is null ? "none" : "recorded");
                        _publisher.Publish(eventId);
                        _waker.Wake();
                        _mediaFeed.RaiseAdded(new MediaAddedEvent(
                            eventId,
                            ok.LocalMediaKey,
                            path,
                            ok.FileSizeBytes,
                            ok.ContentType,
                            _time.GetUtcNow(),
                            ok.Width,
                            ok.Height,
                            blurhash,
                            role,
                            captureOutput?.AiStyle));
                    }
                    else
                    {
                        _log.LogInformation(
                            "Watcher: duplicate ignored for {Path} -- same (event_id, local_media_key) already enqueued (legitimate same-path rescan)",
                            path);
                    }
                break;
                }

            case LocalMediaKeyResult.FileNotFound:
                _log.LogDebug("Watcher: {Path} disappeared before hash", path);
                // Removal from the held list here means a file pulled away mid-hash stops being
                // listed rather than staying on it as an open failure.
                _cantOpen.TryRemove(path, out _); // a card/folder yanked away is not an open failure
                break;

            case LocalMediaKeyResult.UnsupportedExtension u:
                _log.LogDebug("Watcher: {Path} has unsupported extension {Ext}", path, u.Extension);
                break;

            case LocalMediaKeyResult.IoError io:
                _log.LogWarning("Watcher: I/O error hashing {Path}: {Reason}", path, io.Message);
                break;
        }
    }

    private void Hold(string path, LocalMediaKeyResult.Ok held, string reason)
    {
        var fresh = new HeldFile(held.LocalMediaKey, held.FileSizeBytes, _time.GetUtcNow());
        // A file that is re-held with the same key keeps its original Since, so the two-minute
        // display delay keeps counting from when it was first held. A changed key replaces the
        // entry and restarts the delay.
        var entry = _cantOpen.AddOrUpdate(path, fresh, (_, was) => was.Key == fresh.Key ? was : fresh);
        // AddOrUpdate returns the newly built record only when the entry was added or its key
        // changed. That is the only case that logs, so rescans of an unchanged held file stay
        // quiet.
        if (ReferenceEquals(entry, fresh))
            // Logged once per newly held file, not on every scan.
            _log.LogWarning(
                "Watcher: can't open {Path} ({Size} bytes): {Reason}; not uploading it, checking it again on every scan",
                path, held.FileSizeBytes, reason);
    }

    public async ValueTask DisposeAsync() => await StopAsync(CancellationToken.None).ConfigureAwait(false);

    private sealed record HeldFile(string Key, long SizeBytes, DateTimeOffset Since);
}
