using Microsoft.Extensions.Logging;
using SysaVan.Booth.Models;
using SysaVan.Booth.Services.Print;
using SysaVan.Booth.Services.Storage;
using SysaVan.Booth.Services.Sync;
using System.Text.Json;

namespace SysaVan.Booth.Services.Capture;

/// <summary>
/// Keeps the print choices stored in an event's auto-print row. It reads the dashboard's
/// printing settings and the stored row the same way whether the dashboard or the operator
/// changed them, and stamps each change it applies (<see cref="CaptureEventPrintingApplied"/>).
/// </summary>
public sealed class CaptureEventPrintingService : ICaptureEventPrinting, IDisposable
{
    private readonly IEventSessionRepository _sessions;
    private readonly ISyncManifestStore _manifests;
    private readonly IAutoPrintWaker _autoPrintWaker;
    private readonly TimeProvider _time;
    private readonly ILogger<CaptureEventPrintingService> _log;
    private readonly SemaphoreSlim _write = new(1, 1);

    /// <summary>
    /// Stored rows and readings are all written and read with these options, so the field names
    /// stay consistent between them.
    /// </summary>
    private static readonly JsonSerializerOptions _json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    public CaptureEventPrintingService(
        IEventSessionRepository sessions,
        ISyncManifestStore manifests,
        IAutoPrintWaker autoPrintWaker,
        TimeProvider time,
        ILogger<CaptureEventPrintingService> log)
    {
        _sessions = sessions;
        _manifests = manifests;
        _autoPrintWaker = autoPrintWaker;
        _time = time;
        _log = log;
    }

    /// <summary>What the event currently prints, as last applied on the booth.</summary>
    public CaptureEventPrintingApplied? GetApplied(string eventId)
        => ReadApplied(_sessions.GetAutoPrint(eventId)?.AutoPrint, eventId);

    /// <summary>What the event prints, resolved against the dashboard's latest reading.</summary>
    public async Task<CaptureEventPrinting?> PreviewAsync(string eventId, CancellationToken ct = default)
    {
        var dashboard = await ReadDashboardAsync(eventId, ct).ConfigureAwait(false);
        return dashboard is null ? null : Resolve(_sessions.GetAutoPrint(eventId), dashboard, eventId);
    }

    public async Task ApplyAsync(string eventId, CaptureEventPrinting? stepChoices, CancellationToken ct = default)
    {
        // Writes are serialised so that the read of the row and its save don't interleave with
        // another apply or change. PreviewAsync reads without the lock.
        await _write.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var dashboard = await ReadDashboardAsync(eventId, ct).ConfigureAwait(false);
            // Nothing is saved without a dashboard reading or an existing row.
            if (dashboard is null)
            {
                return;
            }

            var row = _sessions.GetAutoPrint(eventId);
            if (row is null)
            {
                return;
            }

            // With no explicit choices, the merged result is applied.
            var choices = stepChoices ?? Resolve(row, dashboard, eventId);
            // The current dashboard is stored as the new baseline. Later merges only let the
            // dashboard override settings it changes after this point.
            Save(eventId, row, choices, JsonSerializer.Serialize(dashboard, _json));
        }
        finally
        {
            _write.Release();
        }
    }

    public async Task<bool> ChangeAsync(string eventId, CaptureEventPrinting choices, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(choices);

        await _write.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var row = _sessions.GetAutoPrint(eventId);
            if (row is null)
            {
                return false;
            }

            // Keep the stored dashboard reading rather than the current one. This way a dashboard
            // change the booth hasn't merged yet still counts as a change on the next Resolve,
            // instead of being treated as already seen.
            var synced = row.AutoPrintSynced;
            if (synced is null)
            {
                // With no stored reading, the current dashboard becomes the baseline. If there is
                // no manifest, the row is saved with no reading, so later merges fall back to the
                // dashboard's settings.
                var dashboard = await ReadDashboardAsync(eventId, ct).ConfigureAwait(false);
                synced = dashboard is null ? null : JsonSerializer.Serialize(dashboard, _json);
            }

            return Save(eventId, row, choices, synced);
        }
        finally
        {
            _write.Release();
        }
    }

    public void Dispose() => _write.Dispose();

    /// <summary>
    /// What the event prints, whether the dashboard or the operator has its latest word. The row
    /// keeps two readings: the dashboard's last read, and the operator's applied choices. Without
    /// both, the dashboard's current settings stand. With both, each setting the dashboard has
    /// since changed takes the dashboard's value, and the others keep the operator's choice.
    /// </summary>
    private CaptureEventPrinting Resolve(EventAutoPrint? row, SyncCapturePrinting dashboard, string eventId)
    {
        var booth = ReadApplied(row?.AutoPrint, eventId);
        var synced = Read<SyncCapturePrinting>(row?.AutoPrintSynced, eventId);
        // If either stored reading is missing or unreadable, the dashboard's current settings are
        // used whole.
        return booth is not null && synced is not null
            ? Merge(booth.Choices, synced, dashboard)
            : CaptureEventPrinting.From(dashboard);
    }

    /// <summary>
    /// Merges setting by setting: where the dashboard's current value differs from the one last
    /// read, the dashboard's value wins; otherwise the operator's choice stays.
    /// </summary>
    private static CaptureEventPrinting Merge(
        CaptureEventPrinting booth,
        SyncCapturePrinting synced,
        SyncCapturePrinting dashboard)
    {
        var resolved = new CaptureEventPrinting
        {
            AutoPrint     = Latest(dashboard.AutoPrint,     synced.AutoPrint,     booth.AutoPrint),
            Prints        = Latest(dashboard.Prints,        synced.Prints,        booth.Prints),
            Photos        = Latest(dashboard.Photos,        synced.Photos,        booth.Photos),
            AiTransforms  = Latest(dashboard.AiTransforms,  synced.AiTransforms,  booth.AiTransforms),
            AiPrint       = Latest(dashboard.AiPrint,       synced.AiPrint,       booth.AiPrint),
            Copies        = Latest(dashboard.Copies,        synced.Copies,        booth.Copies),
            GuestPrints   = Latest(dashboard.GuestPrints,   synced.GuestPrints,   booth.GuestPrints),
            EventLimit    = Latest(dashboard.EventLimit,    synced.EventLimit,    booth.EventLimit),
        };

        //With auto print on but no kind picked, the kinds follow the dashboard; if the dashboard
        //picks none either, prints are picked.
        if (!resolved.AutoPrint || resolved.Prints || resolved.Photos || resolved.AiTransforms || resolved.AiPrint)
        {
            return resolved;
        }

        // Reached only when auto print is on and no kind is picked. The kinds are copied from the
        // dashboard, and Prints is forced on when the dashboard picks none, so auto print is never
        // left on with nothing to print.
        var noKind = !dashboard.Prints && !dashboard.Photos && !dashboard.AiTransforms && !dashboard.AiPrint;
        return resolved with
        {
            Prints       = dashboard.Prints || noKind,
            Photos       = dashboard.Photos,
            AiTransforms = dashboard.AiTransforms,
            AiPrint      = dashboard.AiPrint,
        };
    }

    /// <summary>
    /// Three-way pick for one setting. If the dashboard hasn't changed it since the last reading,
    /// the operator's value stays; otherwise the dashboard's new value wins. Example for Copies:
    /// last read 1, dashboard 1, booth 3 gives 3. Last read 1, dashboard 2, booth 3 gives 2.
    /// </summary>
    private static T Latest<T>(T dashboard, T synced, T booth)
        => EqualityComparer<T>.Default.Equals(dashboard, synced) ? booth : dashboard;

    /// <summary>
    /// Stamps and stores the applied choices together with the dashboard reading
    /// <paramref name="synced"/>. Wakes the auto print sync only when the applied printing changed.
    /// </summary>
    private bool Save(string eventId, EventAutoPrint row, CaptureEventPrinting choices, string? synced)
    {
        var applied = ReadApplied(row.AutoPrint, eventId);
        var stamped = CaptureEventPrintingApplied.Stamp(applied, choices, _time.GetUtcNow());
        // If the store refuses the write, nothing is logged or woken and false is returned.
        if (!_sessions.SetAutoPrint(eventId, JsonSerializer.Serialize(stamped, _json), synced))
        {
            return false;
        }

        // Wakes the auto print job only when the stamped result differs from what was stored
        // before.
        if (stamped != applied)
        {
            _log.LogInformation("Capture: event {EventId}'s auto print is now {Applied}", eventId, stamped);
            _autoPrintWaker.Wake();
        }

        return true;
    }

    /// <summary>The event's printing reading off the dashboard's manifest, if there is one.</summary>
    private async Task<SyncCapturePrinting?> ReadDashboardAsync(string eventId, CancellationToken ct)
        => (await _manifests.ReadAsync(eventId, ct).ConfigureAwait(false))?.Capture?.Printing;

    private CaptureEventPrintingApplied? ReadApplied(string? json, string eventId)
    {
        var applied = Read<CaptureEventPrintingApplied>(json, eventId);
        // A stored value with no choices reads as never applied.
        return applied?.Choices is null ? null : applied;
    }

    private T? Read<T>(string? json, string eventId) where T : class
    {
        try
        {
            // Unparseable JSON is logged and read as absent rather than thrown, so one bad row
            // falls back to the dashboard.
            return json is null ? null : JsonSerializer.Deserialize<T>(json, _json);
        }
        catch (JsonException e)
        {
            _log.LogWarning(
                e,
                "Capture: event {EventId}'s saved auto print isn't readable; it reads as never applied",
                eventId);
            return null;
        }
    }
}
