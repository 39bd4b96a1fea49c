/*
 * Authenticates a station by PIN and issues a session token. The request PIN is compared ordinally
 * with the stored LocalSharingPin; only then is an active event and run session required. The
 * token is 32 random bytes, base64url-encoded, and registered with the session store under the
 * current event and run session ids.
 */
using System;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using SysaVan.Booth.Models;
using SysaVan.Booth.Services.EventSession;

namespace SysaVan.Booth.Services.LocalServer.Endpoints;

/// <summary>
/// <c>POST /api/station/login</c> — compares the guest's PIN against the operator's
/// configured <c>LocalSharingPin</c> and mints an opaque bearer session token.
/// </summary>
internal static class StationLoginEndpoint
{
    public sealed record ErrorResponse(string Error);

    private static class Base64Url
    {
        public static string Encode(ReadOnlySpan<byte> bytes)
        {
            // For 32 bytes this gives 44 characters ending in one '=', so the trimmed token is 43
            // characters.
            string s = Convert.ToBase64String(bytes, Base64FormattingOptions.None);
            // Strip padding, map + and / to URL-safe chars
            return s.TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }
    }

    public static async Task<IResult> HandleAsync(
        IStationSessionStore sessionStore,
        ISettingsStore settingsStore,
        IEventSessionService session,
        StationLoginRequest? request,
        CancellationToken ct)
    {
        // Empty PINs stop here, so a null stored PIN, compared as empty at 251, can never match.
        if (request is null || string.IsNullOrEmpty(request.Pin))
            return Results.Json(new ErrorResponse("Missing PIN"), LocalServerJsonOptions.Default, statusCode: 400);

        var settings = await settingsStore.LoadAsync(ct).ConfigureAwait(false);
        string? stationPin = settings.Online.LocalSharingPin;

        if (!string.Equals(stationPin ?? string.Empty, request.Pin, StringComparison.Ordinal))
            return Results.Json(new ErrorResponse("Invalid PIN"), LocalServerJsonOptions.Default, statusCode: 401);

        string? eventId = session.CurrentEventId;
        string? runSessionId = session.CurrentRunSessionId;
        // The PIN check comes first, so a wrong PIN answers 401 even with no active event.
        if (eventId is null || runSessionId is null)
            return Results.Json(new ErrorResponse("No active event"), LocalServerJsonOptions.Default, statusCode: 503);

        string token = MintToken();
        // The token is tied to the ids current at login.
        sessionStore.Issue(token, eventId, runSessionId);
        return Results.Json(new StationLoginResponse(token), LocalServerJsonOptions.Default);
    }

    internal static string MintToken()
    {
        Span<byte> bytes = stackalloc byte[32];
        RandomNumberGenerator.Fill(bytes);
        return Base64Url.Encode(bytes);
    }

}
