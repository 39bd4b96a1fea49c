using SysaVan.Booth.ViewModels.Capture;

namespace SysaVan.Booth.Views.Capture;

/// <summary>The options boxes' text: one size for every tile's name, so the names read as a set.</summary>
internal static class AiOptionsControl
{
    /// <summary>A name's share of a cell's height (the name band is a sixth of the cell).</summary>
    private const double BandShare = 0.2 / 1.2;

    /// <summary>
    /// The largest size at which every label fits a cell: at most 60% of the name band's height,
    /// and small enough that the widest label runs at most 90% of the cell's width.
    /// </summary>
    public static double NameFit(IEnumerable<string> labels, double width, double height)
    {
        var size = height * BandShare * 0.6;
        if (size <= 0 || width <= 0) return 0;
        var widest = labels.Where(label => !string.IsNullOrEmpty(label)).Select(label => SmartText.Width(label, size)).DefaultIfEmpty(0).Max();
        return widest > width * 0.9 ? size * width * 0.9 / widest : size;
    }
}
