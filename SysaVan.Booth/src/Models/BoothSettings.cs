/*
 * Defines the root settings document serialized to JSON. Each section starts from its own
 * Defaults, so a document with a missing key keeps that section's default values.
 */
using System.Text.Json.Serialization;
using SysaVan.Booth.Services.Capture.Kiosk;
using SysaVan.Booth.Services.OfflineStation;

namespace SysaVan.Booth.Models;

public sealed record BoothSettings
{
    public const int CurrentSchemaVersion = 2;

    /// <summary>
    /// A document without a schemaVersion key reads back as CurrentSchemaVersion, because the
    /// initializer value stays unless the key is present.
    /// </summary>
    [JsonPropertyName("schemaVersion")] public int SchemaVersion { get; init; } = CurrentSchemaVersion;

    [JsonPropertyName("device")] public DeviceSettings Device { get; init; } = DeviceSettings.Defaults;
    [JsonPropertyName("online")] public OnlineSettings Online { get; init; } = OnlineSettings.Defaults;
    [JsonPropertyName("offline")] public OfflineSettings Offline { get; init; } = OfflineSettings.Defaults;
    [JsonPropertyName("print")] public PrintSettings Print { get; init; } = PrintSettings.Defaults;
    [JsonPropertyName("onboarding")] public OnboardingSettings Onboarding { get; init; } = OnboardingSettings.Defaults;
    /// <summary>
    /// Mode is read and written through BoothModeJsonConverter instead of the serializer's default
    /// handling.
    /// </summary>
    [JsonPropertyName("mode"), JsonConverter(typeof(BoothModeJsonConverter))]
    public BoothMode Mode { get; init; } = BoothMode.Online;
    [JsonPropertyName("guestScreen")] public GuestScreenSettings GuestScreen { get; init; } = GuestScreenSettings.Defaults;
    [JsonPropertyName("camera")] public CameraSettings Camera { get; init; } = CameraSettings.Defaults;

    public static BoothSettings Defaults => new();
}
