namespace SysaVan.Booth.Services.Storage;

/// <summary>
/// An adopted capture's session mode decision, persisted so the next
/// startup's MediaPollService runs the same back-up policy. "normal" sets
/// SessionOptionsConfirmed (the same state the eligible branch's
/// ConfirmNormalSession sets); anything else is persisted as given —
/// slider-adjusted / cancelled_restored UX isn't connected yet but the
/// decision value is carried through unchanged (taxonomy settled:
/// normal | managed | cancelled_restored | slider_adjusted) so the policy
/// gate can evolve without a data migration.
/// </summary>
public sealed record CaptureFileSessionMode(
    string LocalMediaKey,
    string CloudMediaId,
    string SessionMode);
