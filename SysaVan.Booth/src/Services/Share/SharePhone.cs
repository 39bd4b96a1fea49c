/*
 * Normalizes typed phone text to E.164 with libphonenumber, reading numbers without a country code
 * as US; blank, over-long, unparseable or invalid input yields null instead of throwing.
 */
using PhoneNumbers;

namespace SysaVan.Booth.Services.Share;

public static class SharePhone
{
    public const int MaxLength = 32;

    private const string DefaultRegion = "US";

    public static string? ToE164(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        // The length limit is checked before parsing, so oversized text never reaches the parser.
        if (text.Length > MaxLength)
        {
            return null;
        }

        var util = PhoneNumberUtil.GetInstance();
        try
        {
            var parsed = util.Parse(text, DefaultRegion);
            return util.IsValidNumber(parsed) ? util.Format(parsed, PhoneNumberFormat.E164) : null;
        }
        catch (NumberParseException)
        {
            return null;
        }
    }
}
