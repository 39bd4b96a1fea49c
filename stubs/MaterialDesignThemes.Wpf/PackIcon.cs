// Stand-in for MaterialDesignThemes' PackIcon (not served here): draws the Material Design icon its
// Kind names, scaled into the control, filled with its Foreground. The path data comes from the
// Material.Icons package, looked up by the icon's name.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Shapes;
using Material.Icons;

[assembly: XmlnsDefinition("http://materialdesigninxaml.net/winfx/xaml/themes", "MaterialDesignThemes.Wpf")]

namespace MaterialDesignThemes.Wpf;

/// <summary>The icons the booth names; each name is the Material Design icon's own.</summary>
public enum PackIconKind
{
    AlertOutline,
    HelpCircleOutline,
    Qrcode,
    Upload,
    Wifi,
    CloudUpload,
    ShareVariant,
    AutoFix,
}

/// <summary>A Material Design icon, drawn at the control's size.</summary>
public class PackIcon : Control
{
    public static readonly DependencyProperty KindProperty = DependencyProperty.Register(
        nameof(Kind), typeof(PackIconKind), typeof(PackIcon),
        new FrameworkPropertyMetadata(default(PackIconKind), FrameworkPropertyMetadataOptions.AffectsRender, (d, _) => ((PackIcon)d).Draw()));

    private readonly Path _path = new() { Stretch = Stretch.Uniform };

    public PackIcon()
    {
        Width = Height = 16;
        _path.SetBinding(Shape.FillProperty, new System.Windows.Data.Binding(nameof(Foreground)) { Source = this });
        AddVisualChild(_path);
        Draw();
    }

    public PackIconKind Kind
    {
        get => (PackIconKind)GetValue(KindProperty);
        set => SetValue(KindProperty, value);
    }

    protected override int VisualChildrenCount => 1;

    protected override Visual GetVisualChild(int index) => _path;

    protected override Size MeasureOverride(Size constraint)
    {
        _path.Measure(constraint);
        return new Size(double.IsNaN(Width) ? 16 : Width, double.IsNaN(Height) ? 16 : Height);
    }

    protected override Size ArrangeOverride(Size arrangeBounds)
    {
        _path.Arrange(new Rect(arrangeBounds));
        return arrangeBounds;
    }

    /// <summary>A kind with no Material Design icon of its name draws nothing.</summary>
    private void Draw() =>
        _path.Data = Enum.TryParse<MaterialIconKind>(Kind.ToString(), out var icon)
            ? Geometry.Parse(MaterialIconDataProvider.GetData(icon))
            : Geometry.Empty;
}
