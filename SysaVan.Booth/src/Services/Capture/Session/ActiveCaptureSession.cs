namespace SysaVan.Booth.Services.Capture.Session;

/// <summary>An open capture session — one that never reached <c>finished</c>
/// or <c>cancelled</c> before the device went away. Crash recovery only needs
/// these three fields.</summary>
/// <param name="SessionId">The session id.</param>
/// <param name="EventId">The event the session belongs to.</param>
/// <param name="OriginalsFolder">Where the session's captured originals live.</param>
public sealed record ActiveCaptureSession(string SessionId, string EventId, string OriginalsFolder);
