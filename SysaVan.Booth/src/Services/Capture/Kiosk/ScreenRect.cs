namespace SysaVan.Booth.Services.Capture.Kiosk;

/// <summary>A rectangle in device-independent pixels and the screen's own
/// coordinates.
///
/// <para>Not WPF's <c>Rect</c>: a value type with no ambient services needs no
/// window, no dispatcher and no UI thread, and can be driven from a fixed
/// table in a test.</para>
/// </summary>
/// <param name="X">Left edge.</param>
/// <param name="Y">Top edge.</param>
/// <param name="Width">Width.</param>
/// <param name="Height">Height.</param>
public readonly record struct ScreenRect(double X, double Y, double Width, double Height);
