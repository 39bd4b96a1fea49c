using SysaVan.Booth.Models;

namespace SysaVan.Booth.Services.Variants;

/// <summary>
/// Discriminated result returned by <see cref="IDeviceMediaTransformFailuresApiClient.FetchAsync"/>.
/// Network and HTTP errors are returned, not thrown, so the sending loop can stay simple.
/// </summary>
public abstract record MediaTransformFailuresResult
{
    /// <summary>
    /// 200 response, parsed and ready for the receiving loop. <paramref name="Body"/> is
    /// guaranteed non-null; the caller still checks <c>Items.Count &gt; 0</c> before acting.
    /// </summary>
    public sealed record Ok(MediaTransformFailuresResponse Body) : MediaTransformFailuresResult;

    /// <summary>
    /// 400 — request shape was wrong (e.g. limit out of bounds). <paramref name="Message"/> mirrors
    /// the BrareMex error envelope when available, otherwise it is null.
    /// </summary>
    public sealed record ValidationError(int StatusCode, string? Message) : MediaTransformFailuresResult;

    /// <summary>
    /// 403 — device can't read failures for this event (e.g. its AI plan is not AiILoRA).
    /// </summary>
    public sealed record Forbidden(string? Message) : MediaTransformFailuresResult;

    /// <summary>
    /// 404 — event not found or not in the account (BrareMex <c>ErrorResponse</c>
    /// <c>"Event not accessible: ..."</c>). Covers both a stale cached <c>eventId</c> the
    /// operator deleted/re-provisioned and a mistyped one, so the caller can fail-closed
    /// ("operator may have uninstalled") rather than retry. <paramref name="Message"/> is null
    /// if the body could not be parsed.
    /// </summary>
    public sealed record EventNotFound(string? Message) : MediaTransformFailuresResult;

    /// <summary>
    /// 401 — bearer missing/expired; caller should prompt re-login.
    /// </summary>
    public sealed record Unauthorized : MediaTransformFailuresResult;

    /// <summary>
    /// 402 — the device's account has no active Worker (AI Transformation) add-on;
    /// caller should prompt to upgrade. Surfaced explicitly rather than
    /// as a generic <see cref="ServerError"/> so the UI can react differently to a
    /// paywall than to a transient backend fault.
    /// </summary>
    public sealed record SubscriptionRequired : MediaTransformFailuresResult;

    /// <summary>
    /// 5xx — backend (or upstream provider) error. <paramref name="Message"/> mirrors
    /// the BrareMex error envelope when parseable.
    /// </summary>
    public sealed record ServerError(int StatusCode, string? Message) : MediaTransformFailuresResult;

    /// <summary>
    /// Transport-level exception (DNS, TCP, TLS, timeout, …). Mapped to
    /// <see cref="NetworkErrorKind"/> consistently with the other API clients.
    /// </summary>
    public sealed record NetworkError(NetworkErrorKind Kind) : MediaTransformFailuresResult;
}
