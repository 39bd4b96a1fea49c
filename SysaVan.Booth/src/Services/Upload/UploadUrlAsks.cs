using SysaVan.Booth.Models;
using SysaVan.Booth.Services.Storage;

namespace SysaVan.Booth.Services.Upload;

/// <summary>
/// Asks for a file's upload targets, and lets several asks ride one answer. The revision row and
/// its archive index are two files with the same plaintext, so both rows present the same
/// x-amz-checksum-sha256 and the server hands back targets for one shared object—asking twice only
/// means the second answer arrives before its first attempt starts. Taken as a whole, so any worker
/// may ask and the answers stay consistent
/// <para>
/// An ask is deliberately not self-contained here: the caller lands in one worker, attaches its cover
/// bytes and progress, and leaves the careful part—the retry, the fallback, the write-back of
/// what the answer actually was—to <see cref="UploadEngineHostedService" />, the one place that
/// already carries that knowledge. What this holds is the wait
/// </para></summary>
public sealed class UploadUrlAsks
{
    private readonly object _gate = new();
    private readonly IDeviceMediaApiClient _mediaApi;
    private readonly Dictionary<(string EventId, string LocalMediaKey), Task<PresignResult>> _inFlight = [];
    private int _waiting;

    /// <summary>
    /// Binds the call this makes against the media API; resolved from DI by the engine host
    /// </summary>
    public UploadUrlAsks(IDeviceMediaApiClient mediaApi)
    {
        _mediaApi = mediaApi;
    }

    /// <summary>
    /// How many pairs are waiting on someone else's answer. Every increment has a matching
    /// decrement in a finally, so this is zero for as long as nothing is waiting—which is what the
    /// test of the whole thing rests on
    /// </summary>
    internal int Waiting { get { lock (_gate) return _waiting; } }

    /// <summary>
    /// Asks for <paramref name="row"/>'s targets, or rides somebody else's ask for the same bytes.
    /// <see cref="UploadUrlAnswer.Shared" /> tells the caller this one did not go to the server, so
    /// it must not count an ask for it
    /// </summary>
    public async Task<UploadUrlAnswer> AskAsync(UploadQueueRow row, CancellationToken cancellationToken)
    {
        (string EventId, string LocalMediaKey) key = (row.EventId, row.LocalMediaKey);

        // Ours to complete until somebody else gets there first. RunContinuationsAsynchronously so
        // a riding ask wakes promptly on the engine host rather than inside the ask that asked
        TaskCompletionSource<PresignResult> mine = new(TaskCreationOptions.RunContinuationsAsynchronously);

        // Sharing is keyed on the row's event id and local media key together. Rows differing in
        // either make their own server call.
        Task<PresignResult>? theirs;
        lock (_gate)
        {
            // Checking and registering under one lock means that at most one server call per key
            // is in flight. Every later ask for that key takes the first one's task.
            if (_inFlight.TryGetValue(key, out theirs))
                _waiting++;
            else
                _inFlight.Add(key, mine.Task);
        }

        if (theirs is not null)
        {
            try
            {
                // Cancellable on its own, caller or not: an ask in flight must not outlive the drain
                // that asked
                PresignResult shared = await theirs.WaitAsync(cancellationToken).ConfigureAwait(false);
                return new UploadUrlAnswer(shared, Shared: true);
            }
            finally
            {
                lock (_gate)
                    _waiting--;
            }
        }

        // Starts as null so that, if the call throws, riders are completed with null while the
        // owner's caller sees the exception.
        PresignResult result = null!;
        try
        {
            result = await _mediaApi.PresignAsync(
                UploadEngineHostedService.PresignRequest(row),
                cancellationToken).ConfigureAwait(false);

            return new UploadUrlAnswer(result, Shared: false);
        }
        finally
        {
            // Removed before completion, so an ask arriving from here on makes its own call rather
            // than riding an answer that is already settled.
            lock (_gate)
                _inFlight.Remove(key);

            // Success or failure, result or null—riders asking again is their own decision. The
            // engine lands exactly one caller per pair, so nobody races us here
            mine.SetResult(result);
        }
    }
}

/// <summary>
/// What an ask found, and how it found it
/// </summary>
/// <param name="Result">The targets, as the server (or the asker we rode) produced them</param>
/// <param name="Shared">True when an identical, still-running ask produced them rather than us
/// asking the server for ourselves. The caller must not count such an ask—the server was never
/// asked about these bytes, and the no-straggler-ask contract counts exactly those asks</param>
public readonly record struct UploadUrlAnswer(PresignResult Result, bool Shared);
