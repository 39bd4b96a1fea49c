namespace SysaVan.CameraWorker.Drivers.Canon;

/// <summary>
/// The shapes of the three notifications the driver registers: an object arriving from the camera with <see cref="EdsObjectHandler" />,
/// a property changing with <see cref="EdsPropertyHandler" />, and a camera state reporting itself with <see cref="EdsStateHandler" />.
/// </summary>
internal delegate void EdsObjectHandler(Native.EdsObjectEvent what, EdsRef item);

/// <inheritdoc cref="EdsObjectHandler" />
internal delegate void EdsPropertyHandler(Native.EdsPropertyEvent what, Native.EdsPropertyId property, uint parameter);

/// <inheritdoc cref="EdsObjectHandler" />
internal delegate void EdsStateHandler(Native.EdsStateEvent what, uint data);
