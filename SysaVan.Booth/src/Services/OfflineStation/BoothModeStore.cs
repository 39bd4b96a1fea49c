using SysaVan.Booth.Models;
using SysaVan.Booth.Services.EventSession;

using Microsoft.Extensions.Logging;

namespace SysaVan.Booth.Services.OfflineStation;

/// <summary>
/// Real <see cref="IBoothModeStore"/> backed by <see cref="ISettingsStore"/>.
/// State lives in settings.json under <see cref="BoothSettings.Mode"/>.
/// <see cref="SetAsync"/> is the only path that transitions the mode and
/// emits <see cref="IBoothModeStore.ModeChanged"/>.
///
/// SessionActive guard: any flip requested while EventSession
/// .CurrentEventId is non-null returns SessionActive immediately and
/// leaves both the in-memory state and the persisted setting
/// unchanged.
/// </summary>
public sealed class BoothModeStore : IBoothModeStore
{
    private readonly ISettingsStore _settings;
    private readonly IEventSessionService _eventSession;
    private readonly ILogger<BoothModeStore> _log;
    private BoothMode _current;
    /// <summary>
    /// Guards only _current; persistence and event emission run outside the lock.
    /// </summary>
    private readonly object _stateGate = new();

    /// <summary>
    /// initial should come from BoothModeBootReader so the in-memory mode matches what is on disk.
    /// </summary>
    public BoothModeStore(ISettingsStore settings, IEventSessionService eventSession, BoothMode initial, ILogger<BoothModeStore> log)
    {
        _settings = settings;
        _eventSession = eventSession;
        _log = log;
        _current = initial;
    }

    public BoothMode Current
    {
        get { lock (_stateGate) return _current; }
    }

    public event System.EventHandler<BoothMode>? ModeChanged;

    /// <inheritdoc />
    public async Task<BoothModeChangeResult> SetAsync(BoothMode mode, CancellationToken cancellationToken)
    {
        // Guard 1: session active. Booth refuses to flip modes
        // mid-event; the operator must End Session first.
        var activeId = _eventSession.CurrentEventId;
        // The session check is not held during the persist, so a session starting mid-flip does
        // not stop the flip.
        if (activeId is not null)
        {
            _log.LogInformation("BoothModeStore.SetAsync({Mode}) refused: event {ActiveId} active", mode, activeId);
            return new BoothModeChangeResult.SessionActive(activeId);
        }

        // Guard 2: no change. Report it so the UI can say so.
        BoothMode prior;
        // The read and the later write are separate lock sections, so two concurrent SetAsync
        // calls can both pass this check and both persist and emit.
        lock (_stateGate) prior = _current;
        if (prior == mode)
        {
            return new BoothModeChangeResult.NoChange(mode);
        }

        // BoothMode lives in the BoothSettings.Mode field of the
        // settings.json blob. Read the current settings, override Mode,
        // persist via SaveAsync.
        var settings = await _settings.LoadAsync(cancellationToken).ConfigureAwait(false);
        await _settings.SaveAsync(settings with { Mode = mode }, cancellationToken).ConfigureAwait(false);

        // _current changes only after SaveAsync succeeds, so memory never runs ahead of disk.
        lock (_stateGate) _current = mode;

        // Emit AFTER the persist succeeds; subscribers that read
        // Current mid-flight should observe the new value.
        //
        // SWALLOW subscriber exceptions: the persist already succeeded,
        // so a misbehaving subscriber must not make the caller observe a
        // failure for a flip that did happen.
        try
        {
            // Handlers run synchronously on the caller's thread; one that throws stops any
            // handlers after it from running.
            ModeChanged?.Invoke(this, mode);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "ModeChanged subscriber threw; swallowed to preserve mode-flip atomicity");
        }
        _log.LogInformation("BoothMode flipped {Prior} -> {New}", prior, mode);

        return new BoothModeChangeResult.Success(mode);
    }

}
