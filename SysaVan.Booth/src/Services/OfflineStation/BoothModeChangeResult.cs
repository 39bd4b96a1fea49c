using SysaVan.Booth.Models;

namespace SysaVan.Booth.Services.OfflineStation;

/// <summary>
/// Discriminated union for <see cref="IBoothModeStore.SetAsync"/>
/// outcomes, so the settings UI can render every outcome with the right
/// toast wording and callers can dispatch on subtype rather than parsing
/// free-form reasons.
/// </summary>
public abstract record BoothModeChangeResult
{
    /// <summary>Mode flipped + persisted; emit on IBoothModeStore.ModeChanged with this new value.</summary>
    public sealed record Success(BoothMode NewMode) : BoothModeChangeResult;

    /// <summary>The requested mode already matches the persisted mode -- no-op.</summary>
    public sealed record NoChange(BoothMode CurrentMode) : BoothModeChangeResult;

    /// <summary>An event is in flight; mode flips are blocked until the session ends.</summary>
    public sealed record SessionActive(string ActiveEventId) : BoothModeChangeResult;
}
