namespace SysaVan.Booth.Views.Controls;

/// <summary>The colour of a <see cref="MetricCard"/>'s icon tile (its Token.Dashboard.MetricIcon* brushes).</summary>
public enum MetricAccent
{
    Cyan,
    Pink,
    Amber,
}
