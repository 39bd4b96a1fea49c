using System.IO;
using Microsoft.Extensions.Logging;
using SysaVan.Booth.Services.Capture.Kiosk;
using SysaVan.Booth.Services.Capture.Studio;

namespace SysaVan.Booth.ViewModels.Capture;

/// <summary>
/// Plays the guest screen's sounds when the preset calls for them: the step's tune on each
/// <see cref="Step"/>, and the countdown's chimes and shutter, timed against the injected clock.
/// </summary>
internal sealed class GuestSounds : IDisposable
{
    /// <summary>How far past a cue's due time the player still plays it.</summary>
    private static readonly TimeSpan _lateBy = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// How close to the previous zero a new countdown has to arrive for the previous shoot's
    /// pending shutter to carry over rather than be dropped.
    /// </summary>
    private static readonly TimeSpan _shutterWindow = TimeSpan.FromMilliseconds(500);

    /// <summary>The player those cues go to.</summary>
    private readonly IBoothSounds _player;
    private readonly TimeProvider _time;

    /// <summary>The timer that plays the next cue whenever it's due.</summary>
    private readonly ITimer _timer;

    /// <summary>
    /// Every pending sound as its absolute due time, soonest first.
    /// </summary>
    private readonly List<(DateTimeOffset At, BoothSound Sound)> _cues = [];

    /// <summary>The countdown zero the pending <see cref="_cues"/> were staged toward, if any.</summary>
    private DateTimeOffset? _zero;

    /// <summary>Whether the shoot's <see cref="BoothSound.Shutter"/> is already among <see cref="_cues"/>.</summary>
    /// <remarks>Cleared whenever a new zero restages.</remarks>
    private bool _shutterCued;

    /// <summary>
    /// Whether the stage is the full-screen recording view, which the timer's callback checks first.
    /// </summary>
    private bool _recording;

    /// <summary>Whether <see cref="Dispose"/> ran.</summary>
    private bool _disposed;

    public GuestSounds(IBoothSounds player, TimeProvider time, Func<Action, Task> uiInvoke)
    {
        _player = player;
        _time = time;
        // The timer starts disarmed. Its callback runs Due through uiInvoke, so the cue list is
        // read and changed on that side only.
        _timer = time.CreateTimer(_ => uiInvoke(Due), null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        _player.Prepare();
    }

    /// <summary>
    /// Plays the step's tune — the one the preset bound to that step, else the stock cue.
    /// </summary>
    /// <param name="settings">The step's settings.</param>
    /// <param name="files">The design's extracted files, to name a picked tune.</param>
    public void Step(StudioStepSettings settings, StudioFiles? files)
    {
        // Step tunes stay silent while the recording view is up, the same as queued cues.
        if (_disposed || _recording || !settings.Sound)
            return;

        // The picked tune plays only when the id resolves to a file that exists; anything else
        // falls back to the stock step cue.
        if (settings.SoundAssetId is { } id && files?.FileFor(StudioFiles.AssetName(id)) is { } picked && File.Exists(picked))
            _player.PlayFile(picked);
        else
            _player.Play(BoothSound.Step);
    }

    /// <summary>
    /// Queues the countdown's cues — a chime each whole second leading into <paramref name="zero"/>,
    /// and the shutter when <paramref name="firesAt"/> is given.
    /// </summary>
    /// <param name="zero">The countdown's zero, or <see langword="null"/> when there is none.</param>
    /// <param name="seconds">How many chimes to lay before the zero (at least one).</param>
    /// <param name="firesAt">
    /// When the moment actually fires; the shutter plays at the later of it and the zero.
    /// </param>
    /// <remarks>
    /// Called again with the same zero, it only queues the shutter if that isn't queued yet. A
    /// different zero drops the queued cues, keeping a pending shutter when the previous zero is
    /// within <see cref="_shutterWindow"/>.
    /// </remarks>
    public void Countdown(DateTimeOffset? zero, int seconds, DateTimeOffset? firesAt = null)
    {
        if (_disposed)
            return;

        DateTimeOffset now = _time.GetUtcNow();
        if (zero == _zero)
        {
            // A repeat call with the same zero can add the shutter only once, and only when
            // firesAt is given.
            if (zero is { } same && firesAt is { } runPast && !_shutterCued)
            {
                // The shutter aims at the later of firesAt and the zero. If that moment has
                // already passed, it plays now instead of being dropped by Add.
                DateTimeOffset aimed = runPast > same ? runPast : same;
                _shutterCued = true;
                Add(aimed < now ? now : aimed, BoothSound.Shutter, now);
                Sort();
                Due();
            }

            return;
        }

        // A shoot counts as under way once the previous zero is within 500 ms or past. For
        // example, a prior zero of 12:00:00.000 and a now of 11:59:59.600 count as shooting.
        bool shooting = _zero is { } prior && now >= prior - _shutterWindow;
        // When shooting, only a pending shutter survives. Otherwise every cue goes, shutter
        // included.
        _cues.RemoveAll(cue => !shooting || cue.Sound != BoothSound.Shutter);
        _zero = zero;
        _shutterCued = false;

        if (zero is { } z)
        {
            // Chimes land at z-n down to z-1, so seconds = 3 gives z-3, z-2 and z-1. A seconds of
            // zero or below still lays one chime, at z-1.
            for (int n = Math.Max(1, seconds); n >= 1; n--)
                Add(z - TimeSpan.FromSeconds(n), BoothSound.CountdownChime, now);
            if (firesAt is { } aimed)
            {
                _shutterCued = true;
                Add(aimed > z ? aimed : z, BoothSound.Shutter, now);
            }
        }

        // Sort disarms the timer and Due re-arms it for the new head, so an earlier arming can't
        // fire on stale timing.
        Sort();
        Due();
    }

    /// <summary>Withholds the sounds while the full-screen recording view is up.</summary>
    /// <param name="on">Whether the recording view is up.</param>
    public void Recording(bool on)
    {
        if (_disposed || on == _recording)
            return;
        _recording = on;

        if (on)
        {
            // Cues dropped here are not restored when recording ends; the next Countdown restages
            // them.
            _cues.Clear();
            _timer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
            _player.Hush(); // a tune already out shouldn't sit over the recording view
        }
    }

    /// <summary>Keeps the buffer time-ordered, shutter first among equal times, and disarms the timer.</summary>
    private void Sort()
    {
        // Among cues due at the same time, the shutter sorts ahead of the other sounds.
        _cues.Sort((a, b) => a.At != b.At ? a.At.CompareTo(b.At) : (b.Sound == BoothSound.Shutter).CompareTo(a.Sound == BoothSound.Shutter));
        _timer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
    }

    public void Dispose()
    {
        _disposed = true;
        _cues.Clear();
        _timer.Dispose();
    }

    /// <summary>Stages a cue unless its moment has already run <see cref="_lateBy"/> past.</summary>
    private void Add(DateTimeOffset at, BoothSound sound, DateTimeOffset now)
    {
        // Cues more than 250 ms past due are never queued. For example, with now = 10.000 s, a cue
        // at 9.700 s is skipped and one at 9.800 s is kept.
        if (at >= now - _lateBy)
            _cues.Add((at, sound));
    }

    /// <summary>
    /// Plays every cue due — each distinct sound once, skipping those more than <see cref="_lateBy"/>
    /// late — and re-arms for the next one.
    /// </summary>
    private void Due()
    {
        if (_disposed || _recording)
            return;

        DateTimeOffset now = _time.GetUtcNow();

        // The list is sorted, so everything up to the last due cue forms the due prefix.
        int last = _cues.FindLastIndex(cue => cue.At <= now);
        if (last >= 0)
        {
            // Distinct plays a sound only once even when several copies of it fall due in the same
            // tick.
            var due = _cues.Take(last + 1).Where(cue => cue.At >= now - _lateBy).Select(cue => cue.Sound).Distinct().ToList();
            _cues.RemoveRange(0, last + 1);
            due.ForEach(_player.Play);
        }

        // The delay comes from the head of the list, which the sort keeps as the soonest cue.
        if (_cues.Count > 0)
            _timer.Change(_cues[0].At - now, Timeout.InfiniteTimeSpan);
    }
}
