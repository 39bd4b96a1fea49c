using System.Text.RegularExpressions;

namespace SysaVan.Booth.Services.Logging;

/// <summary>
/// Privacy scrubbing for the booth's log sinks. Guest PII — phones and email
/// addresses — must never be written to the diagnostic log or sent to Sentry.
///
/// Every log string passes through <see cref="ScrubString"/>.
///
/// Signed URLs keep scheme, host, and path; only the query is replaced when it
/// carries signing or secret parameters, so the logged value reads
/// <c>https://host/path?[signed]</c>. Provider keys, JWTs, and bearer tokens are
/// masked too. E.164 numbers are masked before US-formatted numbers.
/// </summary>
internal static partial class LogScrubber
{
    internal const string Redacted = "[REDACTED]";
    internal const string RedactedJwt = "[REDACTED_JWT]";

    /// <summary>
    /// Replaces the query of a signed URL while keeping scheme, host, and path,
    /// so the logged value reads <c>https://host/path?[signed]</c>. The query scan
    /// stops at whitespace, quotes, and <c>&lt;</c>/<c>&gt;</c>, so surrounding
    /// markup is left intact.
    /// </summary>
    internal const string SignedQueryPlaceholder = "?[signed]";
    internal const string TimedOutMarker = "[REDACTED: scrub timed out]";

    // Pattern-match bounds: every pattern uses RegexOptions.CultureInvariant and a
    // 500 ms safety timeout — a pathological input throws
    // RegexMatchTimeoutException instead of hanging.
    private const int MinLength = 6;
    /// <summary>
    /// Applies per match call; a timeout in any pattern sends the whole line to the catch below.
    /// </summary>
    private const int MatchTimeoutMs = 500;

    /// <summary>
    /// Cheap prescan: most lines carry none of the shapes the email, phone, URL,
    /// provider-key, JWT, or Bearer patterns guard, and only when one is present do
    /// the per-pattern scans run.
    /// </summary>
    [GeneratedRegex(
        @"[@+?]|://|_(live|test)_|whsec_|eyJ|Bearer |[0-9]{3}[-.)]",
        RegexOptions.CultureInvariant,
        MatchTimeoutMs)]
    private static partial Regex CheapPrecheck();

    /// <summary>
    /// A URL with a query; the query is scrubbed only when it reads signed-or-secret,
    /// keeping the destination visible.
    /// </summary>
    [GeneratedRegex(@"(https?://[^\s""'<>?#]+)\?[^\s""'<>]*", RegexOptions.CultureInvariant, MatchTimeoutMs)]
    private static partial Regex UrlWithQuery();

    /// <summary>
    /// Case-insensitive; a parameter counts only after ? or &amp;, so "sig" or "key" appearing in
    /// the path does not mark the URL as signed.
    /// </summary>
    [GeneratedRegex(
        @"(X-Amz-|Signature=|Policy=|Key-Pair-Id=|[?&](sig|token|access_token|key|code)=)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
        MatchTimeoutMs)]
    private static partial Regex SignedQueryMarkers();

    // Stripe-style keys (whsec_*, sk_*, rk_*, pk_* with _live_ or _test_).
    [GeneratedRegex(
        @"\b(?:whsec_|(?:sk|rk|pk)_(?:live|test)_)[A-Za-z0-9]{8,}",
        RegexOptions.CultureInvariant,
        MatchTimeoutMs)]
    private static partial Regex ProviderKeys();

    // Bearer authorization values; a token already masked with asterisks is skipped.
    [GeneratedRegex(
        @"\bBearer\s+(?!\*{4})[A-Za-z0-9._~+/-]{16,}=*",
        RegexOptions.CultureInvariant,
        MatchTimeoutMs)]
    private static partial Regex Bearer();

    // JSON Web Tokens: three base64url segments.
    [GeneratedRegex(
        @"\beyJ[A-Za-z0-9_-]{5,}\.[A-Za-z0-9_-]{5,}\.[A-Za-z0-9_-]{5,}",
        RegexOptions.CultureInvariant,
        MatchTimeoutMs)]
    private static partial Regex Jwt();

    /// <summary>
    /// Requires a dotted top-level part of at least two letters, so "user@host" without a dot is
    /// left as is.
    /// </summary>
    [GeneratedRegex(
        @"[A-Za-z0-9._%+-]+@[A-Za-z0-9-]+(?:\.[A-Za-z0-9-]+)*\.[A-Za-z]{2,}",
        RegexOptions.CultureInvariant,
        MatchTimeoutMs)]
    private static partial Regex Email();

    /// <summary>
    /// Needs 10 to 15 digits after the plus; the lookahead stops a match from ending inside a
    /// longer digit run.
    /// </summary>
    [GeneratedRegex(
        @"\+[1-9][0-9]{9,14}(?![0-9])",
        RegexOptions.CultureInvariant,
        MatchTimeoutMs)]
    private static partial Regex PhoneE164();

    /// <summary>
    /// Matches "(555) 123-4567" or "555-123-4567", and the trailing word boundary rejects longer
    /// digit runs.
    /// </summary>
    [GeneratedRegex(
        @"(?:\([0-9]{3}\)\s?|\b[0-9]{3}[-.\s])[0-9]{3}[-.][0-9]{4}\b",
        RegexOptions.CultureInvariant,
        MatchTimeoutMs)]
    private static partial Regex PhoneUsFormatted();

    /// <summary>
    /// Scrubs guest PII plus signed URLs, provider keys, JWTs, and bearer tokens from
    /// <paramref name="text"/>.
    /// </summary>
    /// <remarks>
    /// Patterns set <see cref="RegexOptions.CultureInvariant"/> and a bounded match
    /// timeout. On a timeout the whole line is replaced by
    /// <see cref="TimedOutMarker"/>, so no unscrubbed text is written.
    /// </remarks>
    public static string ScrubString(string? text)
    {
        // Lines shorter than MinLength are returned unchanged, and null comes back as null.
        if (string.IsNullOrEmpty(text) || text.Length < MinLength)
        {
            return text!;
        }
        // The prescan only decides whether the full passes run, so any shape a later pattern can
        // match must also trip it, or that value slips through unmasked.
        if (!CheapPrecheck().IsMatch(text))
        {
            return text;
        }

        try
        {
            // URLs go first: a signed URL's query can contain an email or phone
            // shape, so the URL is handled before the inner values.
            var continuedText = UrlWithQuery().Replace(
                text,
                match => SignedQueryMarkers().IsMatch(match.Value)
                    ? match.Groups[1].Value + SignedQueryPlaceholder
                    : match.Value);

            // Provider keys go before emails and phones so their digit runs are replaced whole and
            // never partly read as phone numbers.
            continuedText = ProviderKeys().Replace(continuedText, Redacted);

            // Credential shapes before the email and phone classes.
            continuedText = Bearer().Replace(continuedText, "Bearer [REDACTED]");
            // JWTs after Bearer: a JWT carried in a Bearer header is already masked by then, and
            // only bare tokens are left for this pass.
            continuedText = Jwt().Replace(continuedText, RedactedJwt);

            // Emails pass after URLs, so an address in an unsigned query is masked in place while
            // a signed query is already gone.
            continuedText = Email().Replace(continuedText, match => MaskEmail(match.Value));

            // E.164 numbers before the formatted-phone pattern.
            continuedText = PhoneE164().Replace(continuedText, match => MaskPhone(match.Value));

            // Punctuation-formatted US numbers bounded by word boundaries.
            continuedText = PhoneUsFormatted().Replace(continuedText, match => MaskPhone(match.Value));

            return continuedText;
        }
        catch (RegexMatchTimeoutException)
        {
            // Replace the line with an explicit marker rather than risk writing PII.
            return TimedOutMarker;
        }
    }

    /// <summary>Masks an email for logging: "toolstest@example.com" -&gt; "t***@example.com",
    /// "ab@example.com" -&gt; "a*@example.com"; an empty/missing local part is fully redacted.</summary>
    public static string MaskEmail(string value)
    {
        var atIndex = value.IndexOf('@', StringComparison.Ordinal);
        // A missing '@' or one in first position leaves no local part, so the whole value is
        // redacted.
        if (atIndex <= 0)
        {
            return Redacted;
        }

        var local = value[..atIndex];
        var domain = value[(atIndex + 1)..];
        if (domain.Length == 0)
        {
            return Redacted;
        }

        var first = local[0];
        return local.Length > 2 ? $"{first}***@{domain}" : $"{first}*@{domain}";
    }

    /// <summary>Masks a phone number for logging, keeping its punctuation and last two digits:
    /// "+15551234567" -&gt; "+*********67"; fewer than four digits are fully redacted.</summary>
    public static string MaskPhone(string value)
    {
        if (value.Count(char.IsAsciiDigit) < 4)
        {
            return Redacted;
        }

        var chars = value.ToCharArray();
        var kept = 0;
        for (var i = chars.Length - 1; i >= 0; i--)
        {
            if (char.IsAsciiDigit(chars[i]) && kept++ >= 2)
            {
                chars[i] = '*';
            }
        }

        return new string(chars);
    }

    /// <summary>Masks a recipient that is either an email address or a phone number.</summary>
    public static string MaskRecipient(string recipient)
    {
        if (string.IsNullOrEmpty(recipient))
        {
            return string.Empty;
        }

        // Any '@' routes to email masking; everything else is treated as a phone number.
        return recipient.Contains('@', StringComparison.Ordinal)
            ? MaskEmail(recipient)
            : MaskPhone(recipient);
    }
}
