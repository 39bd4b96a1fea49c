using Microsoft.Extensions.Logging;
using SysaVan.Booth.Models;
using SysaVan.Booth.Services.EventSession;
using SysaVan.Booth.Services.Sync;

namespace SysaVan.Booth.Services.Capture;

/// <summary>
/// The station's own reading of its event type, from the synced manifest of the
/// current event.
/// </summary>
public sealed class EffectiveEventType : IEffectiveEventType
{
    private readonly IEventSessionService _session;
    private readonly ISyncManifestStore _manifests;
    private readonly ILogger<EffectiveEventType> _log;

    /// <summary>The event selected on the home screen.</summary>
    private string? _selectedOnHome;

    public EffectiveEventType(IEventSessionService session, ISyncManifestStore manifests, ILogger<EffectiveEventType> log)
    {
        _session = session;
        _manifests = manifests;
        _log = log;
    }

    /// <summary>
    /// What a manifest calls for: a manifest with a capture side is a Capture event;
    /// anything else, or no manifest at all, is a Share event.
    /// </summary>
    public static EventType Of(SyncManifest? manifest)
    {
        // Only a non-null capture side makes a Capture event; a manifest without one counts as
        // Share.
        return manifest?.Capture is null ? EventType.Share : EventType.Capture;
    }

    /// <inheritdoc cref="IEffectiveEventType.SelectOnHome"/>
    public void SelectOnHome(string? eventId) => System.Threading.Volatile.Write(ref _selectedOnHome, eventId);

    /// <summary>The event selected on the home screen.</summary>
    public string? SelectedOnHome => System.Threading.Volatile.Read(ref _selectedOnHome);

    /// <inheritdoc cref="IEffectiveEventType.GetAsync"/>
    public async Task<EventType> GetAsync(CancellationToken ct = default)
    {
        // A standalone offline event is a Share experience — never capture.
        if (!string.IsNullOrEmpty(_session.CurrentOfflineEventName))
        {
            return EventType.Share;
        }

        // The session's current event, else the one selected on the home screen.
        var eventId = _session.CurrentEventId is { Length: > 0 } id ? id : SelectedOnHome;

        return string.IsNullOrEmpty(eventId)
            ? EventType.Share
            : (await OfSyncedAsync(eventId, ct).ConfigureAwait(false)).GetValueOrDefault();
    }

    /// <inheritdoc cref="IEffectiveEventType.OfSyncedAsync"/>
    public async Task<EventType?> OfSyncedAsync(string eventId, CancellationToken ct = default)
    {
        try
        {
            var manifest = await _manifests.ReadAsync(eventId, ct).ConfigureAwait(false);
            // Null tells the caller no manifest exists, apart from an event found to be Share.
            return manifest is null ? null : Of(manifest);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.LogWarning(ex, "Capture: couldn't read the manifest of event {EventId}; treating it as Share", eventId);
            return null;
        }
    }
}
