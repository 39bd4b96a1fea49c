using System.Linq;

using SysaVan.CameraWorker.Drivers.Canon.Native;

namespace SysaVan.CameraWorker.Drivers.Canon;

/// <summary>
/// The properties the worker reads, steps and sets — and what each one's enumeration values mean.
/// </summary>
internal static class CanonProperties
{
    // A stop spans eight codes.
    private const int CodesPerStop = 8;

    /// <summary>
    /// Code = first + 8 × stop + offset; f/5.6 is stop 5, so 0x8 + 40 = 0x30, and its half-stop
    /// f/6.7 is 0x34.
    /// </summary>
    private const uint FirstAperture = 0x8;      // f/1.0
    /// <summary>
    /// Shutter codes start two stops past the aperture codes; 1/60 is stop 11, so 0x10 + 88 = 0x68.
    /// </summary>
    private const uint FirstShutterSpeed = 0x10; // 30" — 0x0c is the Bulb placeholder
    /// <summary>
    /// ISO 100 is stop 1, so it is 0x40 + 8 = 0x48, and ISO 125 one third later is 0x4B.
    /// </summary>
    private const uint FirstIso = 0x40;          // ISO 50 — 0x0 is the Auto placeholder (see _isoAuto)

    // Exposure compensation is +/- five stops.
    private const int MostCompensationStops = 5;

    // Offsets within a stop: 3 is a third, 4 a half, 5 two thirds.
    private static readonly int[] _thirdsAndHalves = [0, 3, 4, 5];
    /// <summary>
    /// ISO rows hold up to three entries, so only offsets 0, 3 and 5 are used; there are no half
    /// stops.
    /// </summary>
    private static readonly int[] _thirds = [0, 3, 5];
    /// <summary>
    /// Indexed in step with _thirdsAndHalves, so entry 2 ("1/2") matches offset 4.
    /// </summary>
    private static readonly string[] _fractions = [string.Empty, "1/3", "1/2", "2/3"];

    // AE mode: only P and M are offered; the other modes read but are not offered.
    private static readonly CanonValue[] _modes =
    [
        new(0, "P"), new(1, "Tv", false), new(2, "Av", false), new(3, "M"), new(4, "Bulb", false),
        new(9, "Auto", false), new(10, "Night portrait", false), new(11, "Sports", false),
        new(12, "Portrait", false), new(13, "Landscape", false), new(14, "Close-up", false), new(15, "Flash off", false),
        new(19, "Creative auto", false), new(20, "Movie", false), new(22, "Scene intelligent auto", false),
        new(25, "SCN", false), new(27, "Food", false), new(29, "Creative filters", false),
    ];

    // F-stops: one row a stop, at the offsets of _thirdsAndHalves.
    private static readonly string[][] _apertureStops =
    [
        ["f/1.0", "f/1.1", "f/1.2", "f/1.2"], ["f/1.4", "f/1.6", "f/1.8", "f/1.8"],
        ["f/2.0", "f/2.2", "f/2.5", "f/2.5"], ["f/2.8", "f/3.2", "f/3.5", "f/3.5"],
        ["f/4.0", "f/4.5", "f/4.5", "f/5.0"], ["f/5.6", "f/6.3", "f/6.7", "f/7.1"],
        ["f/8.0", "f/9.0", "f/9.5", "f/10"], ["f/11", "f/13", "f/13", "f/14"],
        ["f/16", "f/18", "f/19", "f/20"], ["f/22", "f/25", "f/27", "f/29"],
        ["f/32", "f/36", "f/38", "f/40"], ["f/45", "f/51", "f/54", "f/57"],
        ["f/64", "f/72", "f/76", "f/80"], ["f/91"],
    ];

    // Two aperture codes outside the stop grid.
    private static readonly CanonValue[] _apertureOdd = [new(0x80, "f/3.3"), new(0x85, "f/3.4")];

    // Shutter speeds: 30" to 1/64000 s, one row a stop.
    private static readonly string[][] _shutterStops =
    [
        ["30\"", "25\"", "20\"", "20\""], ["15\"", "13\"", "10\"", "10\""], ["8\"", "6\"", "6\"", "5\""],
        ["4\"", "3\"2", "3\"", "2\"5"], ["2\"", "1\"6", "1\"5", "1\"3"], ["1\"", "0\"8", "0\"7", "0\"6"],
        ["0\"5", "0\"4", "0\"3", "0\"3"], ["1/4", "1/5", "1/6", "1/6"], ["1/8", "1/10", "1/10", "1/13"],
        ["1/15", "1/20", "1/20", "1/25"], ["1/30", "1/40", "1/45", "1/50"], ["1/60", "1/80", "1/90", "1/100"],
        ["1/125", "1/160", "1/180", "1/200"], ["1/250", "1/320", "1/350", "1/400"],
        ["1/500", "1/640", "1/750", "1/800"], ["1/1000", "1/1250", "1/1500", "1/1600"],
        ["1/2000", "1/2500", "1/3000", "1/3200"], ["1/4000", "1/5000", "1/6000", "1/6400"],
        ["1/8000", "1/10000", "1/12000", "1/12800"], ["1/16000", "1/20000", "1/24000", "1/25600"],
        ["1/32000", "1/40000", "1/48000", "1/51200"], ["1/64000"],
    ];

    // Listed but not offered: Bulb.
    private static readonly CanonValue[] _shutterBulb = [new(0x0c, "Bulb", false)];

    // ISO from 50 to 819200 in thirds, one row a stop.
    private static readonly string[][] _isoStops =
    [
        ["50"], ["100", "125", "160"], ["200", "250", "320"], ["400", "500", "640"],
        ["800", "1000", "1250"], ["1600", "2000", "2500"], ["3200", "4000", "5000"], ["6400", "8000", "10000"],
        ["12800", "16000", "20000"], ["25600", "32000", "40000"], ["51200", "64000", "80000"], ["102400"],
        ["204800"], ["409600"], ["819200"],
    ];

    // ISO Auto, code 0.
    private static readonly CanonValue[] _isoAuto = [new(0, "Auto")];

    /// <summary>
    /// The "kelvin" mode pairs with colorTemperature, which carries the actual number.
    /// </summary>
    private static readonly CanonValue[] _whiteBalances =
    [
        new(0, "auto"), new(1, "daylight"), new(2, "cloudy"), new(3, "tungsten"), new(4, "fluorescent"),
        new(5, "flash"), new(6, "custom", false), new(8, "shade"), new(9, "kelvin"), new(23, "auto-white"),
    ];

    // JPEG sizes and compressions: each pair makes one image-quality code with no second image.
    private static readonly (uint Code, string Name)[] _jpegSizes =
    [
        (0, "large"), (1, "medium"), (5, "medium1"), (6, "medium2"), (2, "small"),
        (14, "small1"), (15, "small2"), (16, "small3"),
    ];

    /// <summary>
    /// The empty text names a size with no compression code, so "large" alone is code 0 and
    /// "large-fine" is code 3.
    /// </summary>
    private static readonly (uint Code, string Text)[] _jpegCompressions = [(0, ""), (2, "-normal"), (3, "-fine")];

    // RAW and CRAW, alone or with a large fine JPEG: read but not offered.
    private static readonly CanonValue[] _rawQualities =
    [
        new(0x0064FF0F, "raw", false),                // RAW
        new(0x00640013, "raw+large-fine", false),     // RAW + Large Fine JPEG
        new(0x0063FF0F, "craw", false),               // CRAW
        new(0x00630013, "craw+large-fine", false),    // CRAW + Large Fine JPEG
    ];

    /// <summary>The properties, in no particular order.</summary>
    public static readonly IReadOnlyList<CanonProperty> All =
    [
        new("aeMode", EdsPropertyId.AeMode, EdsPropertyId.AeModeSelect, _modes),
        new("aperture", EdsPropertyId.Av, Stops(FirstAperture, _thirdsAndHalves, _apertureStops).Concat(_apertureOdd)),
        new("shutterSpeed", EdsPropertyId.Tv, Stops(FirstShutterSpeed, _thirdsAndHalves, _shutterStops).Concat(_shutterBulb)),
        new("iso", EdsPropertyId.IsoSpeed, Stops(FirstIso, _thirds, _isoStops).Concat(_isoAuto)),
        new("whiteBalance", EdsPropertyId.WhiteBalance, _whiteBalances),
        CanonProperty.Kelvin("colorTemperature", EdsPropertyId.ColorTemperature),
        new("exposureCompensation", EdsPropertyId.ExposureCompensation, Compensations()),
        new("imageQuality", EdsPropertyId.ImageQuality, JpegQualities().Concat(_rawQualities)),
    ];

    /// <summary>Whether <paramref name="property"/> is among those the worker reads.</summary>
    public static bool Watches(EdsPropertyId property) => _watched.Contains(property);

    /// <summary>
    /// Both the read and the write IDs are watched, because aeMode is read from one ID and set on
    /// another.
    /// </summary>
    private static readonly HashSet<EdsPropertyId> _watched = All.SelectMany(p => new[] { p.ReadFrom, p.SetOn }).ToHashSet();

    /// <summary>
    /// Rows shorter than steps use only the leading offsets, so the one-entry last row yields a
    /// single whole-stop code.
    /// </summary>
    private static IEnumerable<CanonValue> Stops(uint first, int[] steps, string[][] rows) => rows.SelectMany((texts, stop) =>
        texts.Select((text, i) => new CanonValue(first + (uint)(stop * CodesPerStop + steps[i]), text)));

    /// <summary>
    /// Exposure compensation in eighths of a stop; a negative value is written as its two's complement
    /// in a byte.
    /// </summary>
    private static IEnumerable<CanonValue> Compensations()
    {
        // Zero is yielded once here, because the loop skips it to keep ±0 from being listed twice.
        yield return new(0, "0");

        // Every whole stop with its thirds and halves, once with each sign.
        for (var stop = 0; stop <= MostCompensationStops; stop++)
        {
            // Walks the offsets 0, 3, 4 and 5, so each stop gives its whole value, a third, a half
            // and two thirds.
            for (var part = 0; part < _thirdsAndHalves.Length; part++)
            {
                // One stop and a half is 8 + 4 = 12 eighths.
                var eighths = stop * CodesPerStop + _thirdsAndHalves[part];
                if (eighths == 0)
                    continue;

                // Five stops stands alone: exposure compensation reaches none beyond it.
                if (stop == MostCompensationStops && part > 0)
                    continue;

                // For part 0 the fraction is empty, so "+1" and not "+1 " is produced.
                var fraction = _fractions[part];
                // Below one stop only the fraction shows, for example "+1/3"; a whole stop reads
                // "+2"; mixed reads "+2 1/2".
                var size = stop == 0 ? fraction : fraction.Length == 0 ? $"{stop}" : $"{stop} {fraction}";
                yield return new((uint)eighths, "+" + size);
                // Two's complement in one byte: −12 eighths becomes 0xF4, and −40 becomes 0xD8.
                yield return new((uint)(byte)-eighths, "-" + size);
            }
        }
    }

    /// <summary>
    /// Every JPEG size with every compression, named by the size and the compression.
    /// </summary>
    private static IEnumerable<CanonValue> JpegQualities() => _jpegSizes.SelectMany(size =>
        _jpegCompressions.Select(compression => new CanonValue(
            (size.Code << 24) | CanonProperties.JpegType | (compression.Code << 16) | CanonProperties.NoSecondImage,
            size.Name + compression.Text)));

    /// <summary>
    /// For example medium-fine is (1 &lt;&lt; 24) | 0x00100000 | (3 &lt;&lt; 16) | 0xff0f =
    /// 0x0113FF0F.
    /// </summary>
    private const uint JpegType = 0x00100000;
    private const uint NoSecondImage = 0xff0f;
}
