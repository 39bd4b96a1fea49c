namespace SysaVan.Booth.Services.LocalServer.Endpoints;

/// <summary>
/// Station-authored consent defaults applied when the client omits them.
/// </summary>
internal static class LocalShareConsentDefaults
{
    /// <summary>Safe default — recipient self-attests consent; legal wording is station-owned.</summary>
    public const bool DefaultConsentGiven = true;

    /// <summary>Wire default when client omits consentText.</summary>
    public const string DefaultConsentText = "Recipient agreed to receive this content at the SysaVan booth station.";

    /// <summary>
    /// Empty string counts as omitted, so consent text is never blank on the wire.
    /// </summary>
    public static string CoerceConsentText(string? wireValue) =>
        string.IsNullOrEmpty(wireValue) ? DefaultConsentText : wireValue!;

    /// <summary>
    /// Null means omitted and takes the default; an explicit false is kept.
    /// </summary>
    public static bool CoerceConsentGiven(bool? wireValue) =>
        wireValue ?? DefaultConsentGiven;
}
