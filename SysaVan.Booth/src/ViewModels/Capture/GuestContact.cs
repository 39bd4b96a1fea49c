using PhoneNumbers;
using SysaVan.Booth.Services.Logging;
using SysaVan.Booth.Services.Share;

namespace SysaVan.Booth.ViewModels.Capture;

/// <summary>
/// The share sheet's rules for what a guest types: a phone number on the keypad (digits only,
/// shown as it would be dialled), or an e-mail address.
/// </summary>
public static class GuestContact
{
    /// <summary>The most digits a phone number has (E.164).</summary>
    public const int MaxDigits = 15;

    /// <summary>How many digits a whole number has in the booth's region (US: 10).</summary>
    public const int WholeDigits = 10;

    private const string Region = "US";

    /// <summary>The entry with one more digit; anything but a digit, or a digit past the longest number, is ignored.</summary>
    public static string TypeDigit(string entry, char key) =>
        char.IsAsciiDigit(key) && entry.Length < MaxDigits ? entry + key : entry;

    /// <summary>The digits as the guest would read them, e.g. "(202) 555-0100".</summary>
    public static string FormatPhone(string entry)
    {
        var formatter = PhoneNumberUtil.GetInstance().GetAsYouTypeFormatter(Region);
        var shown = entry;
        foreach (var digit in entry.Where(char.IsAsciiDigit))
            shown = formatter.InputDigit(digit);
        return shown;
    }

    /// <summary>The number to send to, in E.164; null while it isn't a valid number.</summary>
    public static string? Phone(string entry) => SharePhone.ToE164(entry);

    /// <summary>The address to send to; null while it isn't one (a local part, an @, a dotted domain, no spaces).</summary>
    public static string? Email(string entry)
    {
        var at = entry.IndexOf('@', StringComparison.Ordinal);
        var domain = at > 0 ? entry[(at + 1)..] : string.Empty;
        return at > 0 && entry.LastIndexOf('@') == at && !entry.Any(char.IsWhiteSpace)
            && domain.Contains('.', StringComparison.Ordinal) && !domain.StartsWith('.') && !domain.EndsWith('.')
            && System.Net.Mail.MailAddress.TryCreate(entry, out _)
            ? entry
            : null;
    }

    /// <summary>The guest typed a whole number's digits, but it is no number: the sheet asks them to check it.</summary>
    public static bool IsWholeButInvalid(string entry) =>
        entry.Count(char.IsAsciiDigit) >= WholeDigits && Phone(entry) is null;

    /// <summary>The number as the sent note shows it, all but its last two digits hidden.</summary>
    public static string MaskPhone(string entry) => LogScrubber.MaskPhone(FormatPhone(entry));

    /// <summary>The address as the sent note shows it, e.g. "t***@example.com".</summary>
    public static string MaskEmail(string entry) => LogScrubber.MaskEmail(entry);
}
