using Microsoft.Extensions.Logging;
using SysaVan.Booth.Models;
using SysaVan.Booth.Services.Capture.Studio;
using SysaVan.Booth.Services.Sync;

namespace SysaVan.Booth.Services.Capture;

/// <summary>
/// The operator's line about the event's design before Start, and whether Start may go ahead.
/// </summary>
public sealed record CaptureStartLine(string? Line, bool MayStart)
{
    public static readonly CaptureStartLine None = new(null, true);
}

/// <summary>
/// Tells the operator, before Start, when the event's design cannot be produced on
/// this booth — so a record of a design the booth is missing is a decision rather
/// than a surprise (ADR-0060).
/// </summary>
public sealed class CaptureStartCheck : ICaptureStartCheck
{
    private readonly ISyncManifestStore _manifests;
    private readonly IStudioDesignResolver _designs;
    private readonly ILogger<CaptureStartCheck> _log;

    public CaptureStartCheck(ISyncManifestStore manifests, IStudioDesignResolver designs, ILogger<CaptureStartCheck> log)
    { _manifests = manifests; _designs = designs; _log = log; }

    public async Task<CaptureStartLine> CheckAsync(string eventId, EventType listedAs, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(eventId);
        SyncManifest? manifest;
        bool readFailed;
        try
        {
            // Cancellation is let through by the catch below so an aborted Start is not reported
            // as a read failure.
            manifest = await _manifests.ReadAsync(eventId, ct).ConfigureAwait(false);
            // Null is either "nothing to read" or "a whole read that raised" — only a raise earns
            // the announcement.
            readFailed = manifest is null && _manifests.ReadFailed(eventId);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.LogWarning(ex, "Capture: couldn't read the manifest of event {EventId} before Start", eventId);
            manifest = null;
            readFailed = true;
        }
        // A missing manifest carries no design to check, so Start is never blocked here; only the
        // announcement differs.
        if (manifest is null)
            return readFailed && listedAs == EventType.Capture
                // A capture event whose manifest would not read: the booth is allowed to start,
                // and says out loud that it will run without the camera. Any other event keeps
                // silent on an unreadable manifest.
                ? new("Its sync couldn't be read, so it runs without the camera.", MayStart: true)
                // no cached manifest: it cannot be known, and the sync will say
                : CaptureStartLine.None;
        // Resolving is skipped entirely when the manifest has no capture block.
        if (manifest.Capture is null) return CaptureStartLine.None;   // it names no design; the sync says so
        try
        {
            // The design AND what the booth does about it.
            var design = await _designs.ResolveAsync(eventId, ct).ConfigureAwait(false);
            // MayStart comes straight from the resolver, so this is the only path that can return
            // false.
            return new CaptureStartLine(design.OperatorLine, design.CanStart);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        { _log.LogError(ex, "Capture: couldn't resolve the design of event {EventId} before Start", eventId); return CaptureStartLine.None; }
    }
}

/// <summary>
/// The operator's line about the event's design, raising <see cref="Changed"/> only when
/// the line actually changes.
/// </summary>
public sealed class CaptureStartLineSignal
{
    private string? _line;

    public event EventHandler? Changed;

    public string? Line => Volatile.Read(ref _line);

    public void Set(string? line)
    {
        // Exchange returns the old value, so setting the same line twice raises Changed only once;
        // null to null is also no change.
        if (string.Equals(Interlocked.Exchange(ref _line, line), line, StringComparison.Ordinal)) return;
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
