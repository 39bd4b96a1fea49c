/*
 * Tests CanonCameraDriver against CanonSdkDouble, an in-memory IEdsdk, so no camera or Canon SDK
 * is needed. SetUp builds a fresh staging folder, double and driver for every test, and TearDown
 * disposes the driver before deleting the folder and the shots downloaded into it. Camera events
 * never fire on their own. A test queues one with Raise, and it reaches the handler the driver
 * registered only at the double's next GetEvent, which the tests reach through Pump. Because of
 * this, a test that expects an event must Raise and then Pump.
 */
using System.Text;
using SysaVan.CameraWorker.Drivers.Canon;
using SysaVan.CameraWorker.Drivers.Canon.Native;
using SysaVan.CameraWorker.Ipc;
using SysaVan.CameraWorker.Sdk;

namespace SysaVan.CameraWorker.UnitTests;

public class CanonCameraDriverTests
{
    private string _staging = null!;
    private CanonSdkDouble _sdk = null!;
    private CanonCameraDriver _driver = null!;

    [SetUp]
    public void SetUp()
    {
        // CreateTempSubdirectory makes a new uniquely named folder each time, so no test sees
        // files another test staged.
        _staging = Directory.CreateTempSubdirectory("canon-").FullName;
        _sdk = new CanonSdkDouble();
        // The log writes to TextWriter.Null, so driver log lines are thrown away and tests assert
        // only on results, events and the double's state.
        _driver = new CanonCameraDriver(_sdk, _staging, TimeProvider.System, new WorkerLog(TextWriter.Null, TimeProvider.System));
    }

    [TearDown]
    public void TearDown()
    {
        _driver.Dispose();
        // The delete is recursive, so it also removes the downloaded shots.
        Directory.Delete(_staging, true);
    }

    [Test]
    public void Connect_ReadsModelAndCard_AndSendsShotsHere()
    {
        var connected = _driver.Connect("usb:1");

        Assert.That(connected.IsOk, Is.True);
        // The double's ProductName is "Canon EOS 850D" plus a trailing NUL. The expected "EOS
        // 850D" means Connect drops the maker prefix and the terminator.
        Assert.That(connected.Value!.Model, Is.EqualTo("EOS 850D"));
        Assert.That(connected.Value.Serial, Is.EqualTo("0123"));
        Assert.That(connected.Value.Battery, Is.EqualTo(80));
        // CardIn finds the one volume the double hands back for any parent other than the camera
        // list.
        Assert.That(CanonCameraDriver.CardIn(_sdk, _driver.ConnectedCamera), Is.True);
        // Connect must set SaveTo to SaveToHost. SetPropertyData stores whatever the driver writes
        // in Props, so the test reads the value back from there.
        Assert.That(_sdk.Props[EdsPropertyId.SaveTo], Is.EqualTo(EdsBytes.Of(EdsValues.SaveToHost)));
    }

    [Test]
    public void Capture_DownloadsTheShotIntoStaging_AndRaisesCaptured()
    {
        _driver.Connect("usb:1");
        CaptureCompleteEvent? captured = null;
        ShutterPressedEvent? pressed = null;
        _driver.Captured += (_, e) => captured = e;
        _driver.ShutterPressed += (_, e) => pressed = e;

        // The arguments are session "s1", shot 2 and 150, and the 150 shows up below as the
        // milliseconds between ShutterPressed.FiresAt and Captured.ShutterAt.
        Assert.That(_driver.Capture("s1", 2, 150).IsOk, Is.True);
        // Objects is null until Connect registers a handler through SetObjectEventHandler, so this
        // lambda must only run after Connect. EdsRef(9) stands for the item the camera offers.
        _sdk.Raise(h => h.Objects!(EdsObjectEvent.RequestTransfer, new EdsRef(9)));
        _driver.Pump();

        // Session "s1" and shot 2 give "s1_02.jpg": the index is padded to two digits and the
        // extension is lowercase, unlike the item's "IMG_0001.JPG".
        Assert.That(captured!.StagingPath, Is.EqualTo(Path.Combine(_staging, "s1_02.jpg")));
        Assert.That(File.ReadAllBytes(captured.StagingPath), Is.EqualTo(_sdk.Photo));
        Assert.That(pressed!.FiresAt - captured.ShutterAt, Is.EqualTo(TimeSpan.FromMilliseconds(150)));
    }

    [Test]
    public void CaptureError_BecomesCaptureFailed_WithTheBoothsCode()
    {
        _driver.Connect("usb:1");
        CaptureFailedEvent? failed = null;
        _driver.CaptureFailed += (_, e) => failed = e;

        _driver.Capture("s1", 1, 0);
        // The NoCard result reaches the state handler as a uint, as the handler's parameter
        // requires.
        _sdk.Raise(h => h.States!(EdsStateEvent.CaptureError, (uint)EdsResult.NoCard));
        _driver.Pump();

        Assert.That(failed, Is.Not.Null);
        // The SDK's NoCard becomes the booth code "noCard", and it is not retryable, since
        // pressing again cannot help with no card in the camera.
        Assert.That((failed!.SessionId, failed.ShotIndex, failed.Code, failed.Retryable), Is.EqualTo(("s1", 1, "noCard", false)));
    }

    [Test]
    public async Task BusyShutter_IsPressedAgainBySdkThread()
    {
        _driver.Connect("usb:1");
        // With one busy press, the first full press answers DeviceBusy and the second answers Ok,
        // so a Presses count of 2 means the shutter was pressed exactly once more.
        _sdk.BusyPresses = 1;
        using var thread = new SdkThread(_driver, TimeProvider.System, new WorkerLog(TextWriter.Null, TimeProvider.System));
        thread.Start();

        // The capture runs on the SdkThread rather than the test thread, and it is the thread that
        // repeats the busy press.
        var result = await thread.InvokeAsync("capture", d => d.Capture("s1", 1, 0));

        Assert.That(result.IsOk, Is.True);
        Assert.That(_sdk.Presses, Is.EqualTo(2));
    }

    [Test]
    public void Connect_ToACameraAnotherProgramHolds_AnswersCameraInUse()
    {
        // OpenSession returns whatever OpenResult holds, which lets this test make the session
        // fail without touching any other call.
        _sdk.OpenResult = EdsResult.PortInUse;

        Assert.That(_driver.Connect("usb:1").Code, Is.EqualTo("cameraInUse"));
    }
}

/// <summary>One Canon body with a card, its photo handed over on request; events wait for the next GetEvent.</summary>
internal sealed class CanonSdkDouble : IEdsdk
{
    /// <summary>
    /// These are fixed handles: 1 is the camera list, 2 the camera and 3 the volume. File streams
    /// are always 5.
    /// </summary>
    private static readonly EdsRef _list = new(1), _camera = new(2), _volume = new(3);
    /// <summary>
    /// Holds one pending event only, so a second Raise before GetEvent replaces the first.
    /// </summary>
    private Action<CanonSdkDouble>? _pending;
    /// <summary>
    /// Set by CreateFileStream and read by Download, so Download depends on CreateFileStream having
    /// run first.
    /// </summary>
    private string? _streamPath;

    public byte[] Photo { get; } = [0xFF, 0xD8, 0xFF, 0xD9];
    public Dictionary<EdsPropertyId, byte[]> Props { get; } = new()
    {
        [EdsPropertyId.ProductName] = Encoding.UTF8.GetBytes("Canon EOS 850D\0"),
        [EdsPropertyId.BodyId] = Encoding.UTF8.GetBytes("0123\0"),
        [EdsPropertyId.BatteryLevel] = EdsBytes.Of(80),
    };
    public EdsResult OpenResult { get; set; } = EdsResult.Ok;
    public int BusyPresses { get; set; }
    public int Presses { get; private set; }
    public EdsObjectHandler? Objects { get; private set; }
    public EdsStateHandler? States { get; private set; }

    /// <summary>
    /// Only stores the event. GetEvent is what runs it.
    /// </summary>
    public void Raise(Action<CanonSdkDouble> sdkEvent) => _pending = sdkEvent;

    public EdsResult GetEvent()
    {
        // The slot is cleared before the event runs, so a handler that calls Raise queues a new
        // event for the following GetEvent instead of losing it.
        var pending = _pending;
        _pending = null;
        pending?.Invoke(this);
        return EdsResult.Ok;
    }

    public EdsResult SendCommand(EdsRef camera, EdsCommand command, int parameter)
    {
        // Only a full press counts. Half presses and all other commands succeed without changing
        // Presses.
        if (command != EdsCommand.PressShutterButton || parameter != (int)EdsShutterButton.Completely) return EdsResult.Ok;
        Presses++;
        // The decrement comes after the comparison. With BusyPresses 1, the first press sees 1 and
        // answers busy, and the second sees 0 and answers Ok. From then on the count stays at or
        // below zero, so every later press answers Ok.
        return BusyPresses-- > 0 ? EdsResult.DeviceBusy : EdsResult.Ok;
    }

    public EdsResult GetPropertySize(EdsRef reference, EdsPropertyId property, int parameter, out EdsDataType type, out int size)
    {
        type = EdsDataType.Text;
        // An unknown property gets size 0 and PropertyNotSupported, while the type is always Text.
        size = Props.TryGetValue(property, out var data) ? data.Length : 0;
        return data is null ? EdsResult.PropertyNotSupported : EdsResult.Ok;
    }

    /// <summary>
    /// The tuple expression assigns an empty array to data on a miss and returns its second item,
    /// PropertyNotSupported.
    /// </summary>
    public EdsResult GetPropertyData(EdsRef reference, EdsPropertyId property, int parameter, int size, out byte[] data) =>
        Props.TryGetValue(property, out data!) ? EdsResult.Ok : (data = [], EdsResult.PropertyNotSupported).Item2;

    public EdsResult SetPropertyData(EdsRef reference, EdsPropertyId property, int parameter, byte[] data)
    {
        Props[property] = data;
        return EdsResult.Ok;
    }

    public EdsResult CreateFileStream(string path, out EdsRef stream)
    {
        (_streamPath, stream) = (path, new EdsRef(5));
        return EdsResult.Ok;
    }

    public EdsResult Download(EdsRef item, ulong readSize, EdsRef stream)
    {
        // Writes the whole photo at once, ignoring readSize and the stream handle.
        File.WriteAllBytes(_streamPath!, Photo);
        return EdsResult.Ok;
    }

    public EdsResult GetDirectoryItemInfo(EdsRef item, out EdsItemInfo info)
    {
        // The size matches Photo, so a download read by size fits the bytes that are written.
        info = new EdsItemInfo((ulong)Photo.Length, false, "IMG_0001.JPG", 0);
        return EdsResult.Ok;
    }

    public EdsResult GetCameraList(out EdsRef cameraList) => Ok(cameraList = _list);
    public EdsResult GetChildCount(EdsRef parent, out int count) => Ok(count = 1);
    /// <summary>
    /// Any parent except the list, including the camera, yields the volume.
    /// </summary>
    public EdsResult GetChildAtIndex(EdsRef parent, int index, out EdsRef child) => Ok(child = parent == _list ? _camera : _volume);
    public EdsResult GetDeviceInfo(EdsRef camera, out EdsDeviceInfo info) => Ok(info = new EdsDeviceInfo("usb:1", "Canon EOS 850D"));
    public EdsResult GetVolumeInfo(EdsRef volume, out EdsVolumeInfo info) => Ok(info = new EdsVolumeInfo(1, 1 << 30));
    public EdsResult OpenSession(EdsRef camera) => OpenResult;
    /// <summary>
    /// Keeping the handler is what lets Raise call back into the driver later.
    /// </summary>
    public EdsResult SetObjectEventHandler(EdsRef camera, EdsObjectHandler? handler) => Ok(Objects = handler);
    public EdsResult SetCameraStateEventHandler(EdsRef camera, EdsStateHandler? handler) => Ok(States = handler);
    public EdsResult SetPropertyEventHandler(EdsRef camera, EdsPropertyHandler? handler) => EdsResult.Ok;
    public EdsResult InitializeSdk() => EdsResult.Ok;
    public EdsResult TerminateSdk() => EdsResult.Ok;
    public EdsResult CloseSession(EdsRef camera) => EdsResult.Ok;
    public void Release(EdsRef reference) { }
    public EdsResult SendStatusCommand(EdsRef camera, EdsStatusCommand command, int parameter) => EdsResult.Ok;
    public EdsResult GetPropertyDesc(EdsRef reference, EdsPropertyId property, out EdsPropertyDesc desc) => Ok(desc = EdsPropertyDesc.None);
    public EdsResult SetCapacity(EdsRef camera, int freeClusters, int bytesPerSector, bool reset) => EdsResult.Ok;
    public EdsResult DownloadComplete(EdsRef item) => EdsResult.Ok;

    // No live view here: the named buffer it goes out through is Windows-only.
    public EdsResult CreateMemoryStream(ulong bufferSize, out EdsRef stream) => No(stream = EdsRef.None);
    public EdsResult CreateEvfImageRef(EdsRef stream, out EdsRef image) => No(image = EdsRef.None);
    public EdsResult DownloadEvfImage(EdsRef camera, EdsRef image) => EdsResult.NotSupported;
    public EdsResult GetPointer(EdsRef stream, ulong length, out byte[] bytes) => No(bytes = []);
    public EdsResult GetLength(EdsRef stream, out ulong length) => No(length = 0);

    /// <summary>
    /// Ok and No ignore their argument. It exists only so each out parameter can be assigned inline
    /// in one expression.
    /// </summary>
    private static EdsResult Ok<T>(T _) => EdsResult.Ok;
    private static EdsResult No<T>(T _) => EdsResult.NotSupported;
}
