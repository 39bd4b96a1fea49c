namespace SysaVan.Booth.Services.Export;

using SysaVan.Booth.Services.EventSession;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

/// <summary>
/// Keeps every copy of the folder the operator points show up to date, and says so.
///
/// It sweeps the event's export list (<see cref="EventExportSource"/>) and copies what each copy is
/// missing (<see cref="FolderCopier"/>) - at event start, when a copy flips on, and every few
/// seconds. A folder that can't be reached is waited for, not forgotten. What it finds is published
/// one row per copy, for the list and the chip in Export to show.
/// </summary>
public sealed class FolderCopyService : BackgroundService, IFolderCopyStatuses
{
    /// <summary>
    /// How often a sweep runs without anything having changed: it catches the watch folder
    /// appearing on its own. A directory listing per folder, once in that time.
    /// </summary>
    internal static readonly TimeSpan _passInterval = TimeSpan.FromSeconds(10);

    private readonly IEventSessionService _session;
    private readonly IFolderCopies _copies;
    private readonly EventExportSource _source;
    private readonly FolderCopier _copier;
    private readonly ILogger<FolderCopyService> _log;

    /// <summary>
    /// Holds at most one release: several changes that land during a sweep wake the loop once
    /// rather than queuing one extra sweep each.
    /// </summary>
    private readonly SemaphoreSlim _wake = new(0, 1);
    private readonly object _passLock = new();
    private Action? _cancelPass;
    private IReadOnlyList<FolderCopyStatus> _current = Array.Empty<FolderCopyStatus>();

    public FolderCopyService(
        IEventSessionService session,
        IFolderCopies copies,
        EventExportSource source,
        FolderCopier copier,
        ILogger<FolderCopyService> log)
    {
        _session = session;
        _copies = copies;
        _source = source;
        _copier = copier;
        _log = log;

        _session.StateChanged += (_, _) => Restart();

        // Switching a copy off clears its row; switching one on starts it.
        _copies.Changed += (_, _) => Restart();
    }

    /// <inheritdoc/>
    public IReadOnlyList<FolderCopyStatus> Current => Volatile.Read(ref _current);

    /// <inheritdoc/>
    public event EventHandler? Changed;

    /// <inheritdoc/>
    public override void Dispose()
    {
        _wake.Dispose();
        base.Dispose();
    }

    /// <inheritdoc/>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            // Linked to the stopping token, so a restart cancels only this sweep and a shutdown
            // cancels it as well.
            using (var run = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken))
            {
                lock (_passLock)
                {
                    // Taken under the lock so a restart never cancels a token source that the
                    // finally block has already let go.
                    _cancelPass = run.Cancel;
                }

                try
                {
                    await PassAsync(run.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
                {
                    break;
                }
                catch (OperationCanceledException)
                {
                    // A sweep cut short by a restart; the next one follows right away.
                }
                catch (Exception ex)
                {
                    _log.LogWarning(ex, "Copy to folders: a pass failed");
                }
                finally
                {
                    lock (_passLock)
                    {
                        _cancelPass = null;
                    }
                }
            }

            try
            {
                // Returns as soon as Wake releases the semaphore, or after ten seconds when
                // nothing has changed.
                await _wake.WaitAsync(_passInterval, stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Copies everything a copy is missing, one copy at a time.
    /// </summary>
    internal async Task PassAsync(CancellationToken ct)
    {
        var eventId = _session.CurrentEventId;
        var watchFolder = _session.CurrentWatchFolder;
        // Without an event or a watch folder there is nothing to copy from, so every row is
        // cleared.
        IReadOnlyList<FolderCopy> copies = eventId is not null && !string.IsNullOrEmpty(watchFolder)
            ? _copies.CopiesOf(eventId)
            : Array.Empty<FolderCopy>();

        if (copies.Count == 0)
        {
            Publish(Array.Empty<FolderCopyStatus>());
            return;
        }

        // Files are planned once for every kind any copy wants, and each copy then takes what it
        // needs from that single list.
        var wanted = new HashSet<ExportKind>();
        foreach (var kind in copies.SelectMany(c => c.Kinds))
        {
            wanted.Add(kind);
        }

        var files = _source.Plan(eventId!, watchFolder!, wanted);

        // Shows up straight away, a copy or two still short: the chip is not asked to wait for
        // every copy to drain before saying anything.
        var statuses = copies.Select(c =>
            Current.FirstOrDefault(s => s.Copy.Id == c.Id) ?? new FolderCopyStatus(eventId!, c, FolderCopyState.UpToDate, 0)).ToList();

        for (var i = 0; i < copies.Count; i++)
        {
            FolderCopy copy = copies[i];
            // The loop index is copied into its own variable so the progress callback writes to
            // this copy's row.
            var index = i;
            var progress = new SyncProgress(left =>
            {
                statuses[index] = new FolderCopyStatus(eventId!, copy, FolderCopyState.Copying, left);
                // Each publish gets a fresh array, so a list already handed to readers is never
                // changed afterwards.
                Publish([.. statuses]);
            });

            FolderCopyPass result = await _copier.PassAsync(copy, _copies.LedgerOf(eventId!, copy), files, progress, ct).ConfigureAwait(false);
            statuses[i] = new FolderCopyStatus(eventId!, copy, StateOf(result), result.Waiting);
            Publish([.. statuses]);
        }
    }

    /// <summary>
    /// Order matters: an unreachable folder outranks failures, and failures outrank a backlog. Zero
    /// failed with 3 waiting reads as copying.
    /// </summary>
    private static FolderCopyState StateOf(FolderCopyPass pass)
    {
        if (pass.FolderGone)
        {
            return FolderCopyState.FolderGone;
        }

        if (pass.Failed > 0)
        {
            return FolderCopyState.Failed;
        }

        return pass.Waiting > 0 ? FolderCopyState.Copying : FolderCopyState.UpToDate;
    }

    private void Publish(IReadOnlyList<FolderCopyStatus> statuses)
    {
        // Records compare by value, so an unchanged sweep raises no Changed event and the list is
        // not redrawn every ten seconds.
        if (Current.SequenceEqual(statuses))
        {
            return;
        }

        // Volatile write pairs with the volatile read in Current, so other threads see the whole
        // new list.
        Volatile.Write(ref _current, statuses);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The session changed, or a copy did: a sweep that will do this again is cut short rather than
    /// finished first, and the next one does not start over a <see cref="_passInterval"/> away.
    /// </summary>
    private void Restart()
    {
        lock (_passLock)
        {
            _cancelPass?.Invoke();
        }

        Wake();
    }

    private void Wake()
    {
        try
        {
            // A count already at one means a wake is pending. A release racing past this check
            // throws SemaphoreFullException, which is ignored.
            if (_wake.CurrentCount == 0)
            {
                _wake.Release();
            }
        }
        catch (Exception ex) when (ex is SemaphoreFullException or ObjectDisposedException)
        {
        }
    }

    /// <summary>Reports what is left after each file lands.</summary>
    private sealed class SyncProgress : IProgress<int>
    {
        private readonly Action<int> report;

        public SyncProgress(Action<int> report) => this.report = report;

        public void Report(int value) => this.report(value);
    }
}
