using System.Linq;

namespace SysaVan.CameraWorker.Drivers.Canon;

/// <summary>
/// How a body is switched between a movie and a still, when its settings do not cover the move.
/// </summary>
/// <remarks>
/// <para>The bodies named in the list below are matched by their simplified model name; every EOS R body is
/// matched by the name it reports. Any other body is not listed.</para>
/// </remarks>
internal static class CanonMovieSwitch
{
    /// <summary>
    /// Entries are upper case, single-spaced and hyphen-free, matching the form Listed builds from
    /// the reported name.
    /// </summary>
    private static readonly HashSet<string> _listed = new(StringComparer.Ordinal)
    {
        "EOS KISS M2", "EOS M50 MARK II", "EOS M50M2", "EOS KISS X10I", "EOS REBEL T8I", "EOS 850D",
        "EOS 1D X MARK III", "EOS 5D MARK IV", "EOS 80D", "EOS KISS M", "EOS M50", "EOS KISS X90",
        "EOS REBEL T7", "EOS 2000D", "EOS 1500D",
    };

    /// <summary>
    /// Includes the trailing "R", so "EOS RP" leaves "P" and "EOS R5" leaves "5" for IsEosR.
    /// </summary>
    private const string EosRSeries = "EOS R";

    /// <summary>Whether a body that reports <paramref name="model"/> is listed or is an EOS R body.</summary>
    public static bool Listed(string model)
    {
        // "EOS  M50-Mark ii" becomes "EOS M50 MARK II": upper-cased, hyphens turned to spaces and
        // repeated spaces collapsed.
        var name = string.Join(' ', CanonCameraDriver.ModelName(model).ToUpperInvariant().Replace('-', ' ')
                                                     .Split(' ', StringSplitOptions.RemoveEmptyEntries));
        return _listed.Contains(name) || IsEosR(name);
    }

    /// <summary>
    /// An EOS R body, matched by the first word of what it reports: <c>EOS R</c> alone, <c>RP</c>, <c>RA</c>,
    /// or <c>R</c> followed by a digit and then letters or digits only.
    /// </summary>
    private static bool IsEosR(string name)
    {
        // Ordinal and case-sensitive, which holds because Listed has already upper-cased the name.
        if (!name.StartsWith(EosRSeries, StringComparison.Ordinal))
            return false;

        // Only the first word after "EOS R" is judged; later words such as "MARK II" are ignored.
        var rest = name[EosRSeries.Length..];
        var cut = rest.IndexOf(' ', StringComparison.Ordinal);
        var suffix = cut < 0 ? rest : rest[..cut];

        // "R" alone, "RP", "RA", or "R5", "R6MARK" pass; "RX" fails because its suffix does not
        // start with a digit.
        return suffix.Length is 0 || suffix is "P" or "A"
            || (char.IsAsciiDigit(suffix[0]) && suffix.All(char.IsAsciiLetterOrDigit));
    }
}
