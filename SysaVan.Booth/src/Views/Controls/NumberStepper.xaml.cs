/*
 * Integer up/down control. The decrement and increment handlers subtract or add Step to Value.
 * Every write to Value passes through a coerce callback that clamps it into Minimum..Maximum.
 * Value binds two-way by default, and pressing Enter in the text box pushes the typed text to its
 * binding source at once.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SysaVan.Booth.Views.Controls;

public partial class NumberStepper : UserControl
{
    /// <summary>
    /// Coercion runs on every set of Value, bindings included. The default of 0 lies inside the
    /// default range of -999 to 999.
    /// </summary>
    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register(nameof(Value), typeof(int), typeof(NumberStepper),
            new FrameworkPropertyMetadata(0,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                propertyChangedCallback: null,
                coerceValueCallback: CoerceValue));

    public static readonly DependencyProperty StepProperty =
        DependencyProperty.Register(nameof(Step), typeof(int), typeof(NumberStepper),
            new PropertyMetadata(1));

    public static readonly DependencyProperty MinimumProperty =
        DependencyProperty.Register(nameof(Minimum), typeof(int), typeof(NumberStepper),
            new PropertyMetadata(-999));

    public static readonly DependencyProperty MaximumProperty =
        DependencyProperty.Register(nameof(Maximum), typeof(int), typeof(NumberStepper),
            new PropertyMetadata(999));

    public NumberStepper()
    {
        InitializeComponent();
    }

    public int Value
    {
        get => (int)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public int Step
    {
        get => (int)GetValue(StepProperty);
        set => SetValue(StepProperty, value);
    }

    public int Minimum
    {
        get => (int)GetValue(MinimumProperty);
        set => SetValue(MinimumProperty, value);
    }

    public int Maximum
    {
        get => (int)GetValue(MaximumProperty);
        set => SetValue(MaximumProperty, value);
    }

    /// <summary>
    /// Math.Clamp throws if Minimum exceeds Maximum, so the range must stay ordered. Example: with
    /// Maximum 999, Value 998 and Step 5, the increment asks for 1003 and 999 is stored.
    /// </summary>
    private static object CoerceValue(DependencyObject d, object baseValue)
    {
        var owner = (NumberStepper)d;
        return Math.Clamp((int)baseValue, owner.Minimum, owner.Maximum);
    }

    private void OnDecrement(object sender, RoutedEventArgs e)
    {
        Value -= Step;
    }

    private void OnIncrement(object sender, RoutedEventArgs e)
    {
        Value += Step;
    }

    /// <summary>
    /// Only Enter is acted on. Marking it handled after the update stops it from reaching other
    /// handlers.
    /// </summary>
    private void OnValueKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }

        ValueBox.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        e.Handled = true;
    }
}
