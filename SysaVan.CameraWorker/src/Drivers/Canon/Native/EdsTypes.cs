/*
 * Names the numeric constants the SDK uses for result codes, events, commands, property IDs and
 * property values. Enum values must match the SDK's numbers exactly because they cross the
 * P/Invoke boundary as raw integers. An enum can hold any underlying value, so results or types
 * the SDK returns that are not listed here arrive as unnamed numbers rather than failing.
 */
namespace SysaVan.CameraWorker.Drivers.Canon.Native;

internal enum EdsResult : uint
{
    Ok = 0x00000000,
    NotSupported = 0x00000007,
    PropertiesUnavailable = 0x00000050,
    PropertiesNotLoaded = 0x00000053,
    InvalidParameter = 0x00000060,
    InvalidHandle = 0x00000061,
    DeviceNotFound = 0x00000080,
    DeviceBusy = 0x00000081,
    DeviceInvalid = 0x00000082,
    PortInUse = 0x000000C0,
    Disconnected = 0x000000C1,
    UsbBusError = 0x000000C4,
    SessionNotOpen = 0x00002003,
    PropertyNotSupported = 0x0000200A,
    PtpDeviceBusy = 0x00002019,
    FocusFailed = 0x00008D01,
    NoCard = 0x00008D06,
    CardProblem = 0x00008D07,
    CardLocked = 0x00008D08,
    FlashCharging = 0x00008D0A,
    NoLens = 0x00008D0B,
    LiveViewShotRefused = 0x00008D0D,
    NotReady = 0x0000A102,
}

internal enum EdsStateEvent : uint
{
    All = 0x00000300,
    Shutdown = 0x00000301,
    WillSoonShutDown = 0x00000303,
    CaptureError = 0x00000305,
    InternalError = 0x00000306,
}

/// <summary>
/// Raw values written into or read from property data, so each only makes sense with its property:
/// 1 is SaveToCamera for SaveTo but MovieModeOn for another property.
/// </summary>
internal static class EdsValues
{
    public const uint SaveToCamera = 1;
    public const uint SaveToHost = 2;
    public const uint AeModeMovie = 0x14;
    public const uint MovieModeOn = 1;
    public const uint HighFrameRateOn = 1;
    public const uint HighFrameRateOff = 0;
    public const uint RecordStart = 4;
    public const uint RecordStop = 0;
    public const int FixedMovieKey = 0x17AF25B1;
    public const int MovieParamKey = 0x2A0C1274;
    public const int HighFrameRateKey = 0x44396197;
    public const uint FileCreateAlways = 1;
    public const uint FileAccessWrite = 1;
    public const uint EvfOutputPc = 2;
    public const uint EvfOutputPcSmall = 8;
    public const uint EvfModeOn = 1;
    public const uint EvfZoomFit = 1;
    public const uint AfModeManual = 3;
    public const uint StorageNone = 0;
    /// <summary>
    /// Both battery sentinels sit at the top of the uint range, so a BatteryLevel reading must be
    /// checked against them before being used as a level.
    /// </summary>
    public const uint BatteryOnMains = 0xFFFFFFFF;
    public const uint BatteryUnknown = 0xFFFFFFFE;
    public const uint AutoPowerOffNever = 0;
    public const int AutoPowerOffKey = 0x1C31565B;
    /// <summary>
    /// With HostBytesPerSector this advertises 2,147,483,647 clusters of 4,096 bytes, about 8 TiB,
    /// the most the int fields of NativeCapacity can express at that sector size.
    /// </summary>
    public const int HostFreeClusters = int.MaxValue;
    public const int HostBytesPerSector = 4096;
}

internal enum EdsObjectEvent : uint
{
    All = 0x00000200,
    DirItemCreated = 0x00000204,
    RequestTransfer = 0x00000208,
}

internal enum EdsPropertyEvent : uint
{
    All = 0x00000100,
    PropertyChanged = 0x00000101,
    PropertyDescChanged = 0x00000102,
}

internal enum EdsCommand : uint
{
    ExtendShutDownTimer = 1,
    PressShutterButton = 4,
    MovieSelectSwOn = 0x107,
    MovieSelectSwOff = 0x108,
}

// EdsShutterButtonOption_. The orthodox capture call takes one of these, not a count, so
// passing 1 and passing 3 are requests to do entirely different things.
internal enum EdsShutterButton : int
{
    Off = 0x00000000,
    Halfway = 0x00000001,
    Completely = 0x00000003,
    /// <summary>
    /// Equals Completely (0x3) with bit 0x10000 also set.
    /// </summary>
    CompletelyNoFocus = 0x00010003,
}

internal enum EdsDataType : uint
{
    Unknown = 0,
    Text = 2,
    /// <summary>
    /// Only three data types are named; GetPropertySize can report others, which compare unequal to
    /// every member here.
    /// </summary>
    UInt32 = 9,
}

internal enum EdsStatusCommand : uint
{
    UiLock = 0,
    UiUnlock = 1,
}

internal enum EdsPropertyId : uint
{
    ProductName = 0x00000002,
    FirmwareVersion = 0x00000007,
    BatteryLevel = 0x00000008,
    SaveTo = 0x0000000B,
    BodyId = 0x00000015,
    ImageQuality = 0x00000100,
    WhiteBalance = 0x00000106,
    ColorTemperature = 0x00000107,
    AeMode = 0x00000400,
    IsoSpeed = 0x00000402,
    AfMode = 0x00000404,
    Av = 0x00000405,
    Tv = 0x00000406,
    ExposureCompensation = 0x00000407,
    AeModeSelect = 0x00000436,
    EvfOutputDevice = 0x00000500,
    EvfMode = 0x00000501,
    EvfZoom = 0x00000507,
    EvfZoomPosition = 0x00000508,
    EvfAfMode = 0x0000050E,
    Record = 0x00000510,
    EvfCoordinateSystem = 0x00000540,
    EvfZoomRect = 0x00000541,
    EnableLimited = 0x01000000,
    FixedMovie = 0x01000422,
    MovieParam = 0x01000423,
    MovieHighFrameRate = 0x0100045D,
    AutoPowerOff = 0x0100045E,
}
