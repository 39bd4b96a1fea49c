/*
 * Defines the text vocabulary of the worker's IPC messages: command type strings, event type
 * strings, error and reason codes, and status enums for decoding a message and reading one line.
 * The strings are const, so their literals are copied into every assembly that references them at
 * compile time; changing one means rebuilding those assemblies and changing the same literal
 * wherever messages are read.
 */
namespace SysaVan.CameraWorker.Ipc;

public static class IpcCommandTypes
{
    public const string Hello = "hello";
    public const string ListCameras = "listCameras";
    public const string Connect = "connect";
    public const string Disconnect = "disconnect";
    public const string StartLiveView = "startLiveView";
    public const string StopLiveView = "stopLiveView";
    public const string Focus = "focus";
    public const string Capture = "capture";
    public const string Burst = "burst";
    public const string GetProperties = "getProperties";
    public const string SetProperty = "setProperty";
    public const string Ping = "ping";
    public const string GetEvfCaps = "getEvfCaps";
    public const string SetEvfZoom = "setEvfZoom";
    public const string SetEvfZoomPosition = "setEvfZoomPosition";
    public const string GetEvfState = "getEvfState";
    public const string PrepareMovie = "prepareMovie";
    public const string Record = "record";
    public const string StopRecord = "stopRecord";
    public const string EndMovie = "endMovie";
}

public static class IpcEventTypes
{
    public const string HelloAck = "helloAck";
    public const string CameraList = "cameraList";
    public const string Connected = "connected";
    public const string Disconnected = "disconnected";
    public const string LiveViewStarted = "liveViewStarted";
    public const string CaptureComplete = "captureComplete";
    public const string CaptureFailed = "captureFailed";
    public const string BurstComplete = "burstComplete";
    public const string Properties = "properties";
    public const string Warning = "warning";
    public const string Error = "error";
    public const string Pong = "pong";
    public const string EvfCaps = "evfCaps";
    public const string EvfState = "evfState";
    public const string ShutterPressed = "shutterPressed";
    public const string MovieState = "movieState";
    public const string MovieReady = "movieReady";
    public const string RecordStarted = "recordStarted";
    public const string ClipReady = "clipReady";
    public const string RecordFailed = "recordFailed";
}

public static class IpcCodes
{
    public const string Busy = "busy";
    public const string NoCamera = "noCamera";
    public const string NotConnected = "notConnected";
    public const string Unsupported = "unsupported";
    public const string LiveViewOff = "liveViewOff";
    public const string InvalidCommand = "invalidCommand";
    public const string UnknownProperty = "unknownProperty";
    public const string InvalidValue = "invalidValue";
    public const string SaveFailed = "saveFailed";
    public const string DriverError = "driverError";
    /// <summary>
    /// NoCard and CardFull use different literals from MovieCards.None and MovieCards.Full, so
    /// values from the two sets cannot be compared directly.
    /// </summary>
    public const string NoCard = "noCard";
    public const string CardFull = "cardFull";
    public const string NotMovieMode = "notMovieMode";
    public const string RecordFailed = "recordFailed";
    public const string DownloadFailed = "downloadFailed";
    public const string CameraInUse = "cameraInUse";
    public const string FocusFailed = "focusFailed";
    public const string DriverMissing = "driverMissing";
    public const string LineTooLong = "lineTooLong";
    public const string Stopping = "stopping";
    public const string Requested = "requested";
    public const string Unplugged = "unplugged";
}

/// <summary>
/// Separates a message whose type matches no known command from one that could not be parsed at
/// all, so the two can be reported apart.
/// </summary>
public enum IpcDecodeStatus
{
    Decoded,
    UnknownType,
    Malformed,
}

public static class MovieCards
{
    public const string None = "none";
    public const string Full = "full";
    public const string Ok = "ok";
}

/// <summary>
/// Result of reading one line: TooLong pairs with IpcCodes.LineTooLong, and EndOfStream means no
/// further lines will come.
/// </summary>
public enum IpcLineStatus
{
    Line,
    TooLong,
    EndOfStream,
}
