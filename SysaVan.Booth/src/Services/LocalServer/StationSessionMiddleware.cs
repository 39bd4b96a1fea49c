using System.Net.Http.Headers;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using SysaVan.Booth.Services.EventSession;
using SysaVan.Booth.Services.OfflineStation;

namespace SysaVan.Booth.Services.LocalServer;

/// <summary>
/// Enforces <c>X-Station-Session</c> on the LAN routes <c>/api/media/*</c>, <c>/hubs/media</c>,
/// <c>/api/share/*</c>, <c>/api/credentials/*</c>, <c>/api/branding/*</c> and
/// <c>/api/stickers/*</c> (SPEC §3–§4). Every other route passes through un-gated.
///
/// Per request it validates the presented token against the current event and run session: a
/// token bound to another run gets <c>410</c>, an unknown token gets <c>401</c>.
/// </summary>
internal sealed class StationSessionMiddleware
{
    /// <summary>Request header that carries the phone's station session token (SPEC §3). Exact case match.</summary>
    public const string HeaderName = "X-Station-Session";

    private const string AuthorizationHeaderName = "Authorization";
    private const string BearerScheme = "Bearer";
    private const string AccessTokenQueryKey = "access_token";

    /// <summary>
    /// The SignalR media hub endpoints. A browser WebSocket <em>cannot set headers</em>, so the JS
    /// client passes the session token via <c>accessTokenFactory</c> — which SignalR sends as an
    /// <c>Authorization: Bearer</c> header on HTTP requests (honored here) and as
    /// <c>?access_token=</c> on the WebSocket upgrade (also honored here). Every other gated
    /// route is <see cref="HeaderName"/>-only.
    /// </summary>
    private const string HubMediaPathPrefix = "/hubs/media";

    private readonly RequestDelegate _next;
    private readonly IStationSessionStore _store;
    private readonly IBoothModeStore _modeStore;
    private readonly IEventSessionService _session;

    public StationSessionMiddleware(
        RequestDelegate next,
        IStationSessionStore store,
        IBoothModeStore modeStore,
        IEventSessionService session)
    {
        _next = next;
        _store = store;
        _modeStore = modeStore;
        _session = session;
    }

    public async Task InvokeAsync(HttpContext context)
    {
        var path = context.Request.Path;
        // Ungated routes skip all session work, including the current-session lookup.
        if (!RequiresSession(path))
        {
            await _next(context);
            return;
        }

        // In Offline Station mode the media routes, the media hub and the credentials routes are
        // reachable without a session token, so a late-joining guest can browse and download the
        // current run's content. `/api/share/*`, `/api/branding/*` and `/api/stickers/*` stay gated.
        if (_modeStore.Current == BoothMode.OfflineStation && IsGuestReadPath(path))
        {
            await _next(context);
            return;
        }

        var presentedToken = ResolveToken(context.Request, path);
        if (string.IsNullOrEmpty(presentedToken))
        {
            await WriteUnauthorized(context, "Missing X-Station-Session header");
            return;
        }

        var expectedEvent = _session.CurrentEventId;
        var expectedRun = _session.CurrentRunSessionId;
        // With no current event or run every token is treated as ended, giving 410 rather than
        // 401, even before the token is looked up.
        if (expectedEvent is null || expectedRun is null)
        {
            await WriteSessionEnded(context);
            return;
        }

        switch (_store.Validate(presentedToken, expectedEvent, expectedRun))
        {
            case StationSessionValidation.Valid:
                await _next(context);
                return;
            case StationSessionValidation.WrongSession:
                await WriteSessionEnded(context);
                return;
            case StationSessionValidation.Unknown:
            // Any value not explicitly handled, including future enum members, falls back to 401.
            default:
                await WriteUnauthorized(context, "Invalid X-Station-Session token");
                return;
        }
    }

    /// <summary>
    /// Extracts the presented station session token. The <c>X-Station-Session</c> header always
    /// wins. On the media hub path alone the token is also accepted from an
    /// <c>Authorization: Bearer</c> header, falling back to an <c>access_token</c> query parameter
    /// for the browser WebSocket upgrade, which cannot carry headers.
    /// </summary>
    private static string? ResolveToken(HttpRequest request, PathString path)
    {
        // A present but empty header does not block the fallbacks; only a non-empty value wins.
        if (request.Headers.TryGetValue(HeaderName, out var header))
        {
            var value = header.ToString();
            if (!string.IsNullOrEmpty(value))
            {
                return value;
            }
        }

        // Outside the media hub the Authorization header and query string are never consulted.
        if (!path.StartsWithSegments(HubMediaPathPrefix))
        {
            return null;
        }

        if (request.Headers.TryGetValue(AuthorizationHeaderName, out var authHeader)
            && AuthenticationHeaderValue.TryParse(authHeader.ToString(), out var authValue)
            && string.Equals(authValue.Scheme, BearerScheme, StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrEmpty(authValue.Parameter))
        {
            return authValue.Parameter;
        }

        // Returns null when the parameter is absent, which the caller reports as a missing token.
        return request.Query[AccessTokenQueryKey].FirstOrDefault();
    }

    /// <summary>
    /// The routes gated by the station session: <c>/api/media</c>, the media hub,
    /// <c>/api/share</c>, <c>/api/credentials</c>, <c>/api/branding</c> and <c>/api/stickers</c>.
    /// </summary>
    internal static bool RequiresSession(PathString path) =>
        path.StartsWithSegments("/api/media")
        || path.StartsWithSegments(HubMediaPathPrefix)
        || path.StartsWithSegments("/api/share")
        || path.StartsWithSegments("/api/credentials")
        || path.StartsWithSegments("/api/branding")
        || path.StartsWithSegments("/api/stickers");

    /// <summary>
    /// The routes a guest can still use without a token while the station is in Offline Station
    /// mode: <c>/api/media</c>, the media hub and <c>/api/credentials</c>. <c>/api/share</c>,
    /// <c>/api/branding</c> and <c>/api/stickers</c> are deliberately not included.
    /// </summary>
    internal static bool IsGuestReadPath(PathString path) =>
        path.StartsWithSegments("/api/media")
        || path.StartsWithSegments(HubMediaPathPrefix)
        || path.StartsWithSegments("/api/credentials");

    private static Task WriteUnauthorized(HttpContext context, string reason) =>
        WriteJsonError(context, StatusCodes.Status401Unauthorized, reason);

    private static Task WriteSessionEnded(HttpContext context) =>
        WriteJsonError(context, StatusCodes.Status410Gone, "Session ended");

    /// <summary>
    /// The body is a JSON object with a single error field, so clients read the same shape for 401
    /// and 410.
    /// </summary>
    private static Task WriteJsonError(HttpContext context, int statusCode, string error)
    {
        context.Response.StatusCode = statusCode;
        context.Response.ContentType = "application/json";
        var payload = JsonSerializer.Serialize(new ErrorEnvelope(error), LocalServerJsonOptions.Default);
        return context.Response.WriteAsync(payload);
    }

    private sealed record ErrorEnvelope(string Error);
}
