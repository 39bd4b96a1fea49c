using System.Text.Json;

namespace SysaVan.Booth.Services.Capture.Kiosk;

/// <summary>
/// The request to put the guest face up, carrying a request id and an
/// event id.
/// </summary>
public sealed record ShowGuestScreensRequest(string RequestId, string EventId)
{
    public const int MaxIdLength = 64;

    /// <summary>Validates the wire member. Null when missing or malformed.</summary>
    public static ShowGuestScreensRequest? From(JsonElement? member)
    {
        if (member is not { ValueKind: JsonValueKind.Object } request)
        {
            return null;
        }
        var requestId = Id(request, "requestId");
        if (requestId is null)
        {
            return null;
        }
        var eventId = Id(request, "eventId");
        return eventId is null ? null : new ShowGuestScreensRequest(requestId, eventId);
    }

    private static string? Id(JsonElement request, string name)
    {
        if (!request.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String)
        {
            return null;
        }
        var text = value.GetString();
        // Empty ids and ids longer than the limit are refused just like a missing one.
        return text is not null and { Length: > 0 and <= MaxIdLength } ? text : null;
    }
}
