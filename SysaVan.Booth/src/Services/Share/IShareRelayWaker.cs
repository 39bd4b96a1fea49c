namespace SysaVan.Booth.Services.Share;

/// <summary>Wakes the share relay (ShareRelayWakeSignal).</summary>
public interface IShareRelayWaker
{
    void Wake();
}
