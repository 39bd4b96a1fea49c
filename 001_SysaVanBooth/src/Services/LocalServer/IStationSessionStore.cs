namespace SysaVan.Booth.Services.LocalServer;

/// <summary>The sharing station's sign-ins (see <see cref="SqliteStationSessionStore"/>).</summary>
public interface IStationSessionStore
{
    void RevokeAll();
}
