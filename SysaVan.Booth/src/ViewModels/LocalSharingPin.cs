using System.Security.Cryptography;

namespace SysaVan.Booth.ViewModels;

/// <summary>The four-digit PIN guests type at the local sharing station.</summary>
public static class LocalSharingPin
{
    public static bool IsValid(string? pin) => pin is { Length: 4 } && pin.All(char.IsAsciiDigit);

    public static string Generate() => RandomNumberGenerator.GetInt32(0, 10_000).ToString("D4", System.Globalization.CultureInfo.InvariantCulture);
}
