namespace SysaVan.Booth.ViewModels.Capture;

/// <summary>
/// Turns the camera's tokens for its setting values into the names the camera itself shows for them.
/// <see cref="Of"/> is where one is read as the other. Whatever has no entry, every number most of
/// all, comes back as it arrived.
/// </summary>
internal static class CameraValueNames
{
    /// <summary>
    /// Keys are matched ordinally, so case counts: "auto" is not "Auto" here, while white balance
    /// expects lower case.
    /// </summary>
    private static readonly Dictionary<string, string> _modes = new(StringComparer.Ordinal)
    {
        ["P"] = "P",
        ["Tv"] = "Tv",
        ["Av"] = "Av",
        ["M"] = "M",
        ["Bulb"] = "B",
        ["Auto"] = "Full Auto",
        ["Night portrait"] = "Night Portrait",
        ["Sports"] = "Sports",
        ["Portrait"] = "Portrait",
        ["Landscape"] = "Landscape",
        ["Close-up"] = "Close-up",
        ["Flash off"] = "Flash Off",
        ["Creative auto"] = "Creative Auto",
        ["Movie"] = "Movie",
        ["Scene intelligent auto"] = "Scene Intelligent Auto",
        ["SCN"] = "SCN",
        ["Food"] = "Food",
        ["Creative filters"] = "Creative Filters",
    };

    /// <summary>
    /// A Kelvin value itself goes through "colorTemperature", which only adds "K" to all-digit
    /// text; "5200" becomes "5200K" and "" stays empty.
    /// </summary>
    private static readonly Dictionary<string, string> _whiteBalances = new(StringComparer.Ordinal)
    {
        ["auto"] = "AWB",
        ["auto-white"] = "AWB W",
        ["daylight"] = "Daylight",
        ["shade"] = "Shade",
        ["cloudy"] = "Cloudy",
        ["tungsten"] = "Tungsten light",
        ["fluorescent"] = "White fluorescent light",
        ["flash"] = "Flash",
        ["custom"] = "Custom",
        ["kelvin"] = "Color temp.",
    };

    private static readonly Dictionary<string, string> _jpegSizes = new(StringComparer.Ordinal)
    {
        ["large"] = "Large",
        ["medium"] = "Medium",
        ["medium1"] = "Medium 1",
        ["medium2"] = "Medium 2",
        ["small"] = "Small",
        ["small1"] = "Small 1",
        ["small2"] = "Small 2",
        ["small3"] = "Small 3",
    };

    /// <summary>
    /// The empty key lets a size with no hyphen pair with no suffix; without it "large" would fall
    /// through unnamed.
    /// </summary>
    private static readonly Dictionary<string, string> _jpegCompressions = new(StringComparer.Ordinal)
    {
        [string.Empty] = string.Empty,
        ["-normal"] = "/Normal",
        ["-fine"] = "/Fine",
    };

    private static readonly Dictionary<string, string> _rawQualities = new(StringComparer.Ordinal)
    {
        ["raw"] = "RAW",
        ["raw+large-fine"] = "RAW+L",
        ["craw"] = "CRAW",
        ["craw+large-fine"] = "CRAW+L",
    };

    /// <summary>
    /// The camera's own name for a value of the given setting; the value itself when there is none.
    /// </summary>
    public static string Of(string setting, string value) => setting switch
    {
        "aeMode" => _modes.GetValueOrDefault(value, value),
        "aperture" => value.StartsWith("f/", StringComparison.Ordinal) ? string.Concat("F", value.AsSpan(2)) : value,
        "shutterSpeed" => value == "Bulb" ? "BULB" : value,
        "iso" => value == "Auto" ? "AUTO" : value,
        "whiteBalance" => _whiteBalances.GetValueOrDefault(value, value),
        "colorTemperature" => value.Length > 0 && value.All(char.IsAsciiDigit) ? string.Concat(value, "K") : value,
        "imageQuality" => ImageQuality(value),
        _ => value,
    };

    /// <summary>
    /// A still's answer in the camera's own words: RAW is RAW, and a JPEG is its size a slash and the
    /// compression — <c>Large</c>, <c>Large/Normal</c>, <c>Large/Fine</c>. An answer the camera
    /// didn't name comes back as it came.
    /// </summary>
    private static string ImageQuality(string value)
    {
        // RAW answers are matched whole first, since "raw+large-fine" also holds a hyphen and
        // would otherwise split into a size that has no entry.
        if (_rawQualities.TryGetValue(value, out var raw))
        {
            return raw;
        }

        // The first hyphen splits size from compression: "large-fine" gives "large" and "-fine",
        // so "Large/Fine"; "large" alone gives an empty compression and plain "Large".
        var hyphen = value.IndexOf('-');
        var size = hyphen < 0 ? value : value[..hyphen];
        var compression = hyphen < 0 ? string.Empty : value[hyphen..];
        // Both halves must be known, or the whole answer comes back untouched; "huge-fine" or
        // "large-superfine" stay as they arrived.
        return _jpegSizes.TryGetValue(size, out var sized) && _jpegCompressions.TryGetValue(compression, out var compressed)
            ? sized + compressed
            : value;
    }
}
