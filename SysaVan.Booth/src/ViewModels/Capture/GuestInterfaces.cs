namespace SysaVan.Booth.ViewModels.Capture;

/// <summary>The booth's stock cues.</summary>
public enum BoothSound
{
    Step,
    CountdownChime,
    Shutter,
}

/// <summary>Plays the guest screen's sounds (<c>Views.Capture.BoothSounds</c>).</summary>
public interface IBoothSounds
{
    /// <summary>Loads the stock cues, so the first one plays on time.</summary>
    void Prepare();

    void Play(BoothSound sound);

    /// <summary>A tune the design picked, by its file.</summary>
    void PlayFile(string path);

    /// <summary>Stops whatever is playing.</summary>
    void Hush();
}

/// <summary>
/// What the guest screen does when a session has ended and before the next starts: read the
/// event's design again, so a synced change shows from the next guest on.
/// </summary>
public interface IRefreshBetweenSessions
{
    Task RefreshAsync();
}

/// <summary>The kiosk window on the guest's display (<c>Views.Capture.GuestWindowHost</c>).</summary>
public interface IGuestWindowHost
{
    bool IsShown { get; }

    Task ShowAsync();

    Task CloseAsync();
}
