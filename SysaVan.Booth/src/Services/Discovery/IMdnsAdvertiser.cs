namespace SysaVan.Booth.Services.Discovery;

/// <summary>The booth's DNS-SD record on the LAN (MakaretuMdnsAdvertiser).</summary>
public interface IMdnsAdvertiser
{
    void Advertise(MdnsAdvertisement advertisement);
    void Announce();
    void Unadvertise();
}
