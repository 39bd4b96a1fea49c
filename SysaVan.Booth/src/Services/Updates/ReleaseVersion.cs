namespace SysaVan.Booth.Services.Updates;

/// <summary>
/// A release tag split into its comparable parts
/// <para>
/// Exists because most build identifiers are not version numbers. The booth's own is
/// <c>git describe</c> — <c>ba7a637.Debug</c> — and the installer's is
/// <c>1.0.4879+3aebc6557047</c>; comparing those as strings is how a moved tag, or an
/// installer that is older than the build on the desk, gets decided
/// </para>
/// </summary>
internal sealed class ReleaseVersion : IComparable<ReleaseVersion>
{
    private readonly string[] _preRelease;

    private ReleaseVersion(int major, int minor, int patch, string[] preRelease)
    {
        Major = major;
        Minor = minor;
        Patch = patch;
        _preRelease = preRelease;
    }

    /// <summary>The <c>MAJOR.*.*</c> part</summary>
    public int Major { get; }

    /// <summary>The <c>*.MINOR.*</c> part</summary>
    public int Minor { get; }

    /// <summary>The <c>*.*.PATCH</c> part</summary>
    public int Patch { get; }

    /// <summary>True when the tag carried a <c>-pre-release</c> suffix — a beta, release candidate or nightly</summary>
    public bool IsPreRelease => _preRelease.Length != 0;

    /// <summary>True for <c>0.0.0</c>, the "unreleased development build" version</summary>
    public bool IsUnreleased => Major == 0 && Minor == 0 && Patch == 0;

    /// <summary>
    /// Reads a tag like <c>v1.0.35-beta.2</c> or <c>1.0.4879+3aebc6557047</c>
    /// <para>
    /// Anything else — a bare commit hash, a branch name, an empty string — is not a version and
    /// returns <see langword="false"/>
    /// </para></summary>
    public static bool TryParse(string? text, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out ReleaseVersion? version)
    {
        version = null;

        if (string.IsNullOrWhiteSpace(text))
            return false;

        string value = text.Trim();

        // Only one leading v or V is stripped. "vv1.0.0" fails to parse.
        if (value.StartsWith('v') || value.StartsWith('V'))
            value = value[1..];

        // Build metadata carries no ordering, by SemVer's own rules
        int plus = value.IndexOf('+', StringComparison.Ordinal);
        // For example, "1.0.4879+3aebc6557047" becomes "1.0.4879".
        if (plus >= 0)
            value = value[..plus];

        // One dash separates the numbers from their qualifier — the rest is the qualifier's own,
        // and may contain dashes of its own (1.0.35-beta-1)
        int dash = value.IndexOf('-', StringComparison.Ordinal);
        // Only the first dash splits. "1.0.35-beta-1" gives core "1.0.35" and the single
        // identifier "beta-1".
        string core = dash >= 0 ? value[..dash] : value;
        // "beta.2" becomes ["beta", "2"]. A trailing dash or an empty segment yields "", which
        // IsIdentifier rejects, so "1.0.0-" and "1.0.0-beta..1" fail.
        string[] preRelease = dash >= 0 ? value[(dash + 1)..].Split('.') : [];

        string[] parts = core.Split('.');
        if (parts.Length != 3
            || !TryParseNumber(parts[0], out int major)
            || !TryParseNumber(parts[1], out int minor)
            || !TryParseNumber(parts[2], out int patch)
            || !Array.TrueForAll(preRelease, IsIdentifier))
        {
            return false;
        }

        version = new ReleaseVersion(major, minor, patch, preRelease);
        return true;
    }

    /// <summary>True when this tag names something later than <paramref name="other"/></summary>
    public bool IsNewerThan(ReleaseVersion other) => CompareTo(other) > 0;

    /// <summary>
    /// SemVer precedence: the core first, then a pre-release tag below the release it leads up to
    /// <para>
    /// <c>1.0.35-beta.2 &lt; 1.0.35 &lt; 1.0.36-nightly.1</c>, and <c>-beta.2 &lt; -beta.10</c> —
    /// a word compared as text would get that last one wrong
    /// </para></summary>
    public int CompareTo(ReleaseVersion? other)
    {
        if (other is null)
            return 1;

        // Major, then minor, then patch, each compared as an integer, so 1.10.0 sorts above 1.9.0.
        int result = Major.CompareTo(other.Major);
        if (result == 0) result = Minor.CompareTo(other.Minor);
        if (result == 0) result = Patch.CompareTo(other.Patch);
        if (result != 0)
            return result;

        // No qualifier outranks a qualifier: 1.0.35 is the release 1.0.35-beta.2 is building up to
        if (_preRelease.Length == 0 || other._preRelease.Length == 0)
            return other._preRelease.Length.CompareTo(_preRelease.Length);

        // Identifiers are compared pairwise up to the shorter list. The first difference decides.
        for (int i = 0; i < Math.Min(_preRelease.Length, other._preRelease.Length); i++)
        {
            result = CompareIdentifiers(_preRelease[i], other._preRelease[i]);
            if (result != 0)
                return result;
        }

        // beta.2 < beta.2.1: what it builds up to, once its own identifiers agree
        return _preRelease.Length.CompareTo(other._preRelease.Length);
    }

    /// <summary>The version as written, with the numbers this was built from</summary>
    public override string ToString() =>
        IsPreRelease
            ? $"{Major}.{Minor}.{Patch}-{string.Join('.', _preRelease)}"
            : $"{Major}.{Minor}.{Patch}";

    /// <summary>
    /// NumberStyles.None refuses signs, spaces and separators, and a value past int.MaxValue fails,
    /// so the whole tag is rejected.
    /// </summary>
    private static bool TryParseNumber(string s, out int value) =>
        // No sign, no whitespace, no other culture's digits
        int.TryParse(s, System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out value);

    private static bool IsIdentifier(string s) =>
        s.Length > 0 && s.All(ch => char.IsAsciiLetterOrDigit(ch) || ch == '-');

    private static bool IsNumeric(string s) => s.All(char.IsAsciiDigit);

    /// <summary>
    /// Numbers compare as numbers and only lose to words — the word sorts after the number in a
    /// real version, however much less it means
    /// </summary>
    private static int CompareIdentifiers(string a, string b)
    {
        bool aNumeric = IsNumeric(a);
        bool bNumeric = IsNumeric(b);

        if (aNumeric && bNumeric)
        {
            // A leading zero names the same number, and the length decides where they differ
            string x = a.TrimStart('0');
            // All-zero strings trim to "" and compare equal, so "0" and "00" tie.
            string y = b.TrimStart('0');

            // After trimming, more digits means the larger number. "2" sorts below "10", which an
            // ordinal compare would reverse.
            return x.Length != y.Length
                ? x.Length.CompareTo(y.Length)
                : string.CompareOrdinal(x, y);
        }

        // A numeric identifier sorts below any alphanumeric one ("2" < "beta"). Two alphanumeric
        // ones compare by ordinal character code, so "Beta" sorts below "alpha".
        return aNumeric != bNumeric
            ? (aNumeric ? -1 : 1)
            : string.CompareOrdinal(a, b);
    }
}
