using System.Text.Json.Serialization;

namespace SysaVan.Booth.Models;

/// <summary>Error body of a refused device API call.</summary>
public sealed record WireErrorBody
{
    [JsonPropertyName("code")] public string? Code { get; init; }
    [JsonPropertyName("message")] public string? Message { get; init; }
    /// <summary>Set only on a storage-quota refusal.</summary>
    [JsonPropertyName("details")] public StorageQuotaExceededDetails? Details { get; init; }
}

/// <summary>
/// The error codes with which the cloud refuses work for an event that has ended or is not
/// active. The code itself is kept as the row's failure reason (UploadErrorLabels words it).
/// </summary>
public static class EventLifecycleRefusal
{
    public const string EventEnded = "event_ended";
    public const string EventNotActive = "event_not_active";

    public static bool IsLifecycleRefusal(string? code, bool reasonKnown = false)
        => code is EventEnded or EventNotActive;

    /// <summary>The reason to store for a lifecycle refusal; null for any other code.</summary>
    public static string? Describe(string? code, bool reasonKnown)
        => IsLifecycleRefusal(code, reasonKnown) ? code : null;
}
