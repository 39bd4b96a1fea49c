using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SysaVan.Booth.Services;
using SysaVan.Booth.ViewModels.Capture;

namespace SysaVan.Booth.Views.Capture;

/// <summary>
/// The QR box: the code that opens the guest's capture on their phone, on a white plate, once
/// its link is known; "Uploading…" while it is still on its way; nothing when there is none.
/// </summary>
public sealed class QrBox : IStudioSmartBox
{
    public FrameworkElement Create(StudioSmartBoxContext context) =>
        context.Smart is { } smart
            ? new QrControl(context, smart)
            : StudioSmartBoxes.Placeholder(context.Colors);
}

internal sealed class QrControl : SmartLineControl
{
    private static readonly IQrCodeRenderer _qr = new QrCoderQrCodeRenderer();
    private string? _link;
    private BitmapImage? _code;

    public QrControl(StudioSmartBoxContext context, GuestSmartState smart)
        : base(context, smart, state => state.Shooting.Share.Qr is { Link: null, Uploading: true } ? state.Copy.Uploading : null)
    {
        OnShooting();
    }

    protected override void OnShooting()
    {
        var link = Smart.Shooting.Share.Qr.Link;
        if (string.Equals(link, _link, StringComparison.Ordinal)) return;
        _link = link;
        _code = link is null ? null : _qr.Render(link, moduleScale: 10);
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        var size = RenderSize;
        var side = Math.Min(size.Width, size.Height);
        if (_code is null || side <= 0)
        {
            base.OnRender(drawingContext);
            return;
        }
        var plate = new Rect((size.Width - side) / 2, (size.Height - side) / 2, side, side);
        drawingContext.DrawRoundedRectangle(Brushes.White, null, plate, side * 0.04, side * 0.04);
        plate.Inflate(-side * 0.06, -side * 0.06);
        RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.NearestNeighbor);
        drawingContext.DrawImage(_code, plate);
    }
}
