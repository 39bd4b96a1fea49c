using System.Text.Json.Serialization;

namespace SysaVan.Booth.Models;

/// <summary>
/// Event data returned by the Public Device API in a single sync pass.
///
/// Naming convention when adding a new field:
///
/// * Storyboard-card controls (QR code, email, text, airdrop, print, live gallery,
///   standby, branding colors, backgrounds, logo, consent, guest edit, etc.)
///   — add to <see cref="SyncBranding"/> and update <c>BrandingSyncHandler</c>.
///
/// * Data fields not tied to a specific Storyboard control (event metadata,
///   gallery URLs, etc.)
///   — add to <see cref="SyncEvent"/> and update <c>EventSyncHandler</c>,
///   or create a new <c>ISyncHandler</c> if it involves hardware state.
/// </summary>
public sealed record SyncEvent
{
    /// <summary>
    /// Id, Name and ShortCode are empty rather than null when the payload omits them. A check for a
    /// missing event must test for empty.
    /// </summary>
    [JsonPropertyName("id")]             public string   Id             { get; init; } = string.Empty;
    [JsonPropertyName("name")]           public string   Name           { get; init; } = string.Empty;
    [JsonPropertyName("shortCode")]      public string   ShortCode      { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to "share" only when the key is missing. Any other string passes through unchecked.
    /// </summary>
    [JsonPropertyName("type")]           public string   Type           { get; init; } = "share";
    /// <summary>
    /// A missing date deserializes to default(DateTimeOffset), which is 0001-01-01 at offset zero.
    /// Treat that as "no date" rather than a real start or end, and never compare it against the
    /// clock.
    /// </summary>
    [JsonPropertyName("startDate")]      public DateTimeOffset StartDate { get; init; }
    [JsonPropertyName("endDate")]        public DateTimeOffset EndDate   { get; init; }
    /// <summary>
    /// Both URLs fall back to empty when absent. Callers that build links or QR codes from them
    /// need to handle the empty case.
    /// </summary>
    [JsonPropertyName("publicGalleryUrl")]  public string PublicGalleryUrl  { get; init; } = string.Empty;
    [JsonPropertyName("sharingStationUrl")] public string SharingStationUrl { get; init; } = string.Empty;
}

/// <summary>
/// Branding payload from the Public Device API. Nullable fields mean "not yet provisioned"
/// and act as a pass-through (keep existing values).
/// </summary>
public sealed record SyncBranding
{
    // ── Colors ──────────────────────────────────────────────────────────────
    [JsonPropertyName("primaryColor")]           public string PrimaryColor            { get; init; } = string.Empty;
    /// <summary>
    /// Unlike the share-bar colours below, these colours default to empty rather than to a hex
    /// value. Consumers must handle an empty string, which is what they get whenever the key is
    /// absent.
    /// </summary>
    [JsonPropertyName("secondaryColor")]         public string SecondaryColor          { get; init; } = string.Empty;
    /// <summary>
    /// Text colour empty falls through like the other base colours.
    /// </summary>
    [JsonPropertyName("textColor")]              public string TextColor               { get; init; } = string.Empty;
    [JsonPropertyName("backgroundColor")]        public string BackgroundColor         { get; init; } = string.Empty;
    /// <summary>Background mode: <c>"solid"</c> or <c>"image"</c>.</summary>
    [JsonPropertyName("backgroundType")]         public string BackgroundType          { get; init; } = "solid";

    // ── Station orientation ──────────────────────────────────────────────────
    [JsonPropertyName("stationOrientation")]     public string StationOrientation      { get; init; } = "portrait";

    // ── Station event title ──────────────────────────────────────────────────
    [JsonPropertyName("stationEventTitle")]      public string StationEventTitle       { get; init; } = string.Empty;

    // ── Station display name ─────────────────────────────────────────────────
    [JsonPropertyName("displayName")]            public string DisplayName             { get; init; } = string.Empty;

    // ── Card visibility toggles ──────────────────────────────────────────────
    // Each maps 1-to-1 to a Storyboard _VisibleCommand / _HiddenCommand pair.
    [JsonPropertyName("qrCodeEnabled")]          public bool QrCodeEnabled             { get; init; }
    /// <summary>
    /// These three cards default to true, while QR code and standby default to false. So if the
    /// payload leaves out one of these three keys, its card is still shown. Changing a default
    /// changes what the kiosk shows for any server that leaves the key out.
    /// </summary>
    [JsonPropertyName("emailEnabled")]           public bool EmailEnabled              { get; init; } = true;
    /// <summary>
    /// Text sharing defaults on, matching email.
    /// </summary>
    [JsonPropertyName("textEnabled")]            public bool TextEnabled               { get; init; } = true;
    /// <summary>
    /// Airdrop defaults on, matching email.
    /// </summary>
    [JsonPropertyName("airdropEnabled")]         public bool AirdropEnabled            { get; init; } = true;
    /// <summary>
    /// Standby stays off unless the payload sends true. An absent key and an explicit false give
    /// the same result.
    /// </summary>
    [JsonPropertyName("standbyEnabled")]         public bool StandbyEnabled            { get; init; }

    // ── Share bar styling (→ SetAccentTextCommand / SetCheckmarkBorderCommand
    //    / SetShareBarCommand, all push WPF theme resources) ───────────────
    [JsonPropertyName("accentTextColor")]        public string AccentTextColor         { get; init; } = "#FFFFFF";
    /// <summary>
    /// These hex defaults apply only when the key is absent from the JSON. An explicit JSON null
    /// for a non-nullable string still reaches the property as null under default serializer
    /// options, so the default does not cover that case.
    /// </summary>
    [JsonPropertyName("checkmarkBorderColor")]   public string CheckmarkBorderColor    { get; init; } = "#FFFFFF";
    /// <summary>
    /// Used as the share bar background when absent.
    /// </summary>
    [JsonPropertyName("shareBarBgColor")]        public string ShareBarBgColor         { get; init; } = "#1C263A";
    /// <summary>
    /// Used as the share icon background when absent.
    /// </summary>
    [JsonPropertyName("shareIconBgColor")]       public string ShareIconBgColor        { get; init; } = "#2A3550";
    /// <summary>
    /// The icon text defaults to white against the dark defaults above, so contrast holds when none
    /// of these keys arrive.
    /// </summary>
    [JsonPropertyName("shareIconTextColor")]     public string ShareIconTextColor      { get; init; } = "#FFFFFF";

    // ── Standby content type (→ SetStandbyTypeCommand) ──────────────────────
    /// <summary>Controls which branded asset/URL the standby screen displays.
    /// One of: <c>"image"</c>, <c>"instagram"</c>, <c>"tiktok"</c>, <c>"facebook"</c>, <c>"qr"</c>.</summary>
    [JsonPropertyName("standbyType")]            public string StandbyType             { get; init; } = "image";

    // ── Standby message (→ MessageChangedCommand, 30 s ticker) ──────────────
    [JsonPropertyName("standbyMessage")]         public string? StandbyMessage         { get; init; }
    /// <summary>
    /// This property is nullable, unlike most strings here. Null means the key was absent or null,
    /// which is distinct from an empty string the server sent on purpose.
    /// </summary>
    [JsonPropertyName("standbyUrl")]             public string? StandbyUrl             { get; init; }

    // ── Branded asset IDs (→ asset ID properties on SyncSettings) ───────────
    /// <summary>
    /// Maps the WidgetDefinition asset fields (logoAssetId, backgroundAssetId, standbyAssetId).
    /// Storyboard Add/RemoveBranding commands use these to trigger logo download, background
    /// image fetch, and standby-image download respectively.
    /// Null = not provisioned.
    /// </summary>
    [JsonPropertyName("logoAssetId")]            public string? LogoAssetId            { get; init; }
    /// <summary>
    /// A null asset ID means not provisioned, so no download or fetch should follow from it. An
    /// empty string is not null and would not be treated as unprovisioned.
    /// </summary>
    [JsonPropertyName("backgroundAssetId")]      public string? BackgroundAssetId      { get; init; }
    /// <summary>
    /// Standby only uses this asset ID when the standby type selects an image.
    /// </summary>
    [JsonPropertyName("standbyAssetId")]         public string? StandbyAssetId         { get; init; }

    // ── Per-event consent & guest media rules ────────────────────────────────
    /// <summary>
    /// Overrides the device's local consent template ID on every sync.
    /// Pushed to <c>AppSettings.EventConsentMediaId</c>.
    /// </summary>
    [JsonPropertyName("consentTemplateId")]      public string? ConsentTemplateId      { get; init; }
    /// <summary>
    /// Overrides the on-screen consent / T&amp;C text for the event.
    /// Pushed to <c>AppSettings.EventConsentText</c>.
    /// </summary>
    [JsonPropertyName("consentText")]            public string? ConsentText            { get; init; }
    /// <summary>
    /// Controls which event media is visible to guests.
    /// One of: <c>"originals_only"</c>, <c>"enhanced_only"</c>, <c>"all"</c>.
    /// Pushed to <c>AppSettings.EventMediaVisibility</c>.
    /// </summary>
    [JsonPropertyName("guestMediaVisibility")]   public string GuestMediaVisibility    { get; init; } = "originals_only";
    /// <summary>
    /// Whether printing should be enabled for this event.
    /// Pushed to <c>AppSettings.EventPrintEnabled</c>.
    /// </summary>
    [JsonPropertyName("printEnabled")]           public bool   PrintEnabled            { get; init; }
    /// <summary>
    /// Whether the kiosk should track and display the live guest gallery count.
    /// Pushed to <c>AppSettings.EventLiveGalleryEnabled</c>.
    /// </summary>
    [JsonPropertyName("liveGalleryEnabled")]     public bool   LiveGalleryEnabled      { get; init; } = true;
    /// <summary>
    /// Whether enhancement is applied automatically on capture or only via AI Transform button.
    /// Pushed to <c>AppSettings.EventAutoTransformEnabled</c>.
    /// </summary>
    [JsonPropertyName("autoTransformEnabled")]   public bool   AutoTransformEnabled    { get; init; }
    /// <summary>
    /// Overrides the guest edit / AI transform settings for the event.
    /// When null the device keeps its locally configured guest edit settings.
    /// </summary>
    [JsonPropertyName("guestEdit")]               public SyncGuestEdit? GuestEdit        { get; init; }
}
