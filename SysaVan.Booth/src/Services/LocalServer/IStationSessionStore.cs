namespace SysaVan.Booth.Services.LocalServer;

/// <summary>How a presented station token stands against the running event and run session.</summary>
public enum StationSessionValidation
{
    Unknown,
    Valid,
    WrongSession,
}

/// <summary>The station sign-in tokens a phone gets for the PIN (SqliteStationSessionStore).</summary>
public interface IStationSessionStore
{
    StationSessionValidation Validate(string? token, string? expectedEventId, string? expectedRunSessionId);

    void Issue(string? token, string eventId, string runSessionId);

    void RevokeForRun(string? runSessionId);

    void RevokeAll();
}
