using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Http;
using SysaVan.Booth.Services.EventSession;
using SysaVan.Booth.Services.Network.Models;
using SysaVan.Booth.Services.OfflineStation;

namespace SysaVan.Booth.Services.LocalServer.Endpoints;

/// <summary>
/// Serves the active offline-station Wi-Fi credentials on the local server for
/// LAN-connected devices. Refused unless this device is running in
/// offline-station mode (see <see cref="CredentialsEndpoint.Handle"/>).
/// </summary>
internal static class CredentialsEndpoint
{
    /// <summary>
    /// Mode is checked before the session, so other modes never reveal whether offline credentials
    /// exist.
    /// </summary>
    public static IResult Handle(IBoothModeStore modeStore, IEventSessionService session)
    {
        // Gate: only an offline station exposes credentials. In any other mode
        // return 404 as if the endpoint isn't exposed.
        if (modeStore.Current != BoothMode.OfflineStation)
            return Results.NotFound();

        WifiCredentials? creds = session.CurrentOfflineWifiCredentials;
        // Offline-station mode with no session gets 503, not 404, so clients can tell "try later"
        // from "not offered".
        if (creds == null)
            return Results.Json(new ErrorResponse("No active offline session"), LocalServerJsonOptions.Default, statusCode: StatusCodes.Status503ServiceUnavailable);

        return Results.Json(new CredentialsResponse(creds.Ssid, creds.Security, creds.Password), LocalServerJsonOptions.Default);
    }

    /// <summary>
    /// Password is nullable; it is passed through as the session holds it.
    /// </summary>
    public sealed record CredentialsResponse(
        string Ssid,
        [property: JsonConverter(typeof(WifiSecurityJsonConverter))] WifiSecurity Security,
        string? Password);
    public sealed record ErrorResponse(string Error);
}
