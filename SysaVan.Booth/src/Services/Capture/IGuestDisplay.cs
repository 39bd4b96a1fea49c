namespace SysaVan.Booth.Services.Capture;

/// <summary>The guest's display as it measures now; null when there is none to read.</summary>
public interface IGuestDisplay
{
    GuestDisplayInfo? Read();
}
