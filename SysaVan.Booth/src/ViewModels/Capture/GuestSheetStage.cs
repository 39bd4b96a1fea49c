namespace SysaVan.Booth.ViewModels.Capture;

/// <summary>The face the SMS/e-mail sheet shows: the consent, the keypad, or the sent note.</summary>
public enum GuestSheetStage
{
    Consent,
    Entry,
    Sent,
}
