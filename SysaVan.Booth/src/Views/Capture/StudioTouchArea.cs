using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SysaVan.Booth.Views.Capture;

/// <summary>
/// The whole of a button's marked area. WPF only hit-tests what has been painted, and a
/// transparent area paints nothing - so a pointer that missed the picture by a few
/// pixels would fall straight through to whatever is beneath. This surface covers the
/// marked area exactly, so taps anywhere on it are delivered here whatever the picture did.
/// </summary>
public sealed class StudioTouchArea : Button
{
    /// <summary>
    /// The picture's reply to a press: it sits back by this much while the surface is
    /// down, and returns the instant it goes up. Nine-tenths is enough for the change to
    /// be noticed over any artwork.
    /// </summary>
    public const double PressedDim = 0.9;

    private readonly Image? _picture;
    private readonly Image? _face;
    private readonly BitmapSource? _pictureSource;
    private readonly BitmapSource? _faceSource;
    private readonly double _opacity;
    private bool _dimmed;

    public StudioTouchArea(Image? picture, double opacity, Image? face = null)
    {
        _picture = picture;
        _face = face;
        // The original sources are kept so a grey copy never replaces them for good; clearing
        // Dimmed restores these.
        _pictureSource = picture?.Source as BitmapSource;
        _faceSource = face?.Source as BitmapSource;
        _opacity = opacity;
        Focusable = false;
        IsTabStop = false;
        FocusVisualStyle = null;
        // Acting on release lets a finger slide off the area to cancel a press.
        ClickMode = ClickMode.Release;
        // Clearing the template leaves no default chrome, so only the painted surface and the
        // given pictures show.
        Template = null;
    }

    /// <summary>
    /// Shows the button as unavailable: its pictures turn grey at half their opacity.
    /// It is reversible - the moment it is cleared, the original images come back.
    /// </summary>
    public bool Dimmed
    {
        get => _dimmed;
        set
        {
            _dimmed = value;
            ShowPicture();
        }
    }

    /// <summary>
    /// Sets the pressed look directly, for a press that did not arrive as a pointer on this
    /// surface.
    /// </summary>
    internal void Press(bool pressed) => IsPressed = pressed;

    protected override void OnIsPressedChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnIsPressedChanged(e);
        ShowPicture();
    }

    private void ShowPicture()
    {
        // Dimming wins over pressing: a dimmed button shows half opacity whether or not it is
        // down. With opacity 1 that is 0.5 dimmed, 0.9 pressed, 1 otherwise.
        Show(_picture, _pictureSource, _dimmed ? _opacity * 0.5
            : IsPressed ? _opacity * PressedDim : _opacity);
        // The face never reacts to a press, only to dimming.
        Show(_face, _faceSource, _dimmed ? _opacity * 0.5 : _opacity);
    }

    private void Show(Image? image, BitmapSource? source, double opacity)
    {
        if (image is null) return;
        image.Opacity = opacity;
        if (source is not null)
        {
            image.Source = _dimmed ? DimmedButton.Grey(source) : source;
        }
    }

    /// <summary>Pixel hit-testing would still find nothing where the picture is clear.</summary>
    protected override void OnRender(DrawingContext drawingContext) =>
        drawingContext.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
}
