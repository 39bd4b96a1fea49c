namespace SysaVan.Booth.Services;

/// <summary>Opens a web or Windows Settings link in its handler (ExternalUrlOpener).</summary>
public interface IExternalUrlOpener
{
    void Open(string url);
}
