namespace SysaVan.Booth.Services.Capture;

/// <summary>One session's place in the watch folder: its originals folder and its take folders.</summary>
public sealed record CaptureOutputSession(string EventId, string SessionId, string WatchFolder, DateTimeOffset StartedAt)
{
    /// <summary><c>&lt;watch&gt;/originals/&lt;session&gt;</c>.</summary>
    public string OriginalsFolder => Path.Combine(WatchFolder, CaptureOutputWriter.OriginalsFolderName, SessionId);

    /// <summary>Where a take's outputs are composed until it is kept: <c>out/&lt;take&gt;</c> under the session's folder.</summary>
    public string TakeFolder(int take) =>
        Path.Combine(OriginalsFolder, CaptureOutputWriter.OutFolderName, take.ToString(System.Globalization.CultureInfo.InvariantCulture));
}
