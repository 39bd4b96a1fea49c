namespace SysaVan.Booth.ViewModels;

/// <summary>The two links guests reach by QR: the online gallery and the sharing station.</summary>
public enum GuestLink
{
    Gallery,
    Station,
}
