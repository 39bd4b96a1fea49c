using SysaVan.Booth.Models;

namespace SysaVan.Booth.Services.Variants;

/// <summary>
/// Outcome of fetching one page of receipt media variants. Each outcome has its own variant.
/// </summary>
/// <remarks>
/// Sealed record variants (rather than an enum + nullable payload) so the UI can pattern-match each scenario
/// without null-checking <c>Page</c>.
/// </remarks>
public abstract record MediaVariantsResult
{
    /// <summary>Successful response carrying the decoded page of media variants.</summary>
    public sealed record Ok(MediaVariantsPage Page) : MediaVariantsResult;

    /// <summary>Request rejected because the cursor was invalid.</summary>
    public sealed record InvalidCursor(string Message) : MediaVariantsResult;

    /// <summary>Request rejected by validation for any other reason.</summary>
    public sealed record ValidationError(int StatusCode, string Message) : MediaVariantsResult;

    /// <summary>Booth API key rejected.</summary>
    public sealed record Forbidden(string Message) : MediaVariantsResult;

    /// <summary>The event could not be found.</summary>
    public sealed record EventNotFound(string Message) : MediaVariantsResult;

    /// <summary>Local operator session is no longer valid.</summary>
    public sealed record Unauthorized : MediaVariantsResult;

    /// <summary>Booth subscription is required.</summary>
    public sealed record SubscriptionRequired : MediaVariantsResult;

    /// <summary>Rate limit or server-side failure.</summary>
    public sealed record ServerError(int StatusCode, string Message) : MediaVariantsResult;

    /// <summary>Transport-level failure. Carries no payload beyond the kind.</summary>
    public sealed record NetworkError(NetworkErrorKind Kind) : MediaVariantsResult;
}
