namespace SysaVan.Booth.ViewModels;

/// <summary>The Print photos window's filter chips.</summary>
public enum PhotosFilter
{
    All,
    Photos,
    Prints,
    Ai,
}
