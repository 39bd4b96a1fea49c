namespace SysaVan.Booth.Services;

/// <summary>Registration of the app to start at user sign-in.</summary>
public interface IAutoStartProvider
{
    /// <summary>
    /// Reports whether start at sign-in is currently registered.
    /// </summary>
    bool IsEnabled();

    void Enable();

    void Disable();
}
