namespace SysaVan.Booth.ViewModels;

/// <summary>The pair screen's state while a code is entered and checked.</summary>
public enum PairingState
{
    Default,
    Validating,
    Success,
    Error,
}
