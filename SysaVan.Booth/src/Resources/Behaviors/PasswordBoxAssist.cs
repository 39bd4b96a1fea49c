using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace SysaVan.Booth.Resources.Behaviors;

/// <summary>
/// Attached property that synchronises a PasswordBox's Password with a bindable string.
/// PasswordBox.Password is not a DependencyProperty so it cannot be bound directly.
/// </summary>
public static class PasswordBoxAssist
{
    public static readonly DependencyProperty BoundPasswordProperty =
        DependencyProperty.RegisterAttached(
            "BoundPassword",
            typeof(string),
            typeof(PasswordBoxAssist),
            new FrameworkPropertyMetadata(
                defaultValue: null,
                flags: FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                propertyChangedCallback: OnBoundPasswordChanged,
                coerceValueCallback: OnCoerceBoundPassword));

    private static readonly DependencyProperty _isUpdatingProperty =
        DependencyProperty.RegisterAttached(
            "IsUpdating",
            typeof(bool),
            typeof(PasswordBoxAssist),
            new PropertyMetadata(false));

    /// <summary>
    /// A null value reads back as an empty string.
    /// </summary>
    public static string GetBoundPassword(DependencyObject obj) =>
        (string)obj.GetValue(BoundPasswordProperty) ?? string.Empty;

    public static void SetBoundPassword(DependencyObject obj, string value) =>
        obj.SetValue(BoundPasswordProperty, value);

    private static bool GetIsUpdating(DependencyObject obj) =>
        (bool)obj.GetValue(_isUpdatingProperty);

    private static void SetIsUpdating(DependencyObject obj, bool value) =>
        obj.SetValue(_isUpdatingProperty, value);

    // Coercion runs even when the value equals the default, so the handler is attached for a null source too.
    private static object OnCoerceBoundPassword(DependencyObject d, object baseValue)
    {
        if (d is PasswordBox box)
        {
            box.PasswordChanged -= OnPasswordChanged;
            box.PasswordChanged += OnPasswordChanged;
        }
        return baseValue;
    }

    private static void OnBoundPasswordChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Only PasswordBox targets are handled; on any other element the property is stored but
        // does nothing.
        if (d is not PasswordBox box) return;

        // Removing before adding keeps exactly one handler attached, however many times the bound
        // value changes.
        box.PasswordChanged -= OnPasswordChanged;
        box.PasswordChanged += OnPasswordChanged;

        // While the box itself is pushing a change, skip writing back so the caret and text are
        // not reset mid-typing.
        if (!GetIsUpdating(box))
        {
            // A null source value clears the box rather than throwing.
            var newValue = (string)e.NewValue ?? string.Empty;
            if (box.Password != newValue)
                box.Password = newValue;
        }
    }

    private static void OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (sender is not PasswordBox box) return;

        // The flag must be set before the bound value changes, because that change re-enters
        // OnBoundPasswordChanged.
        SetIsUpdating(box, true);
        SetBoundPassword(box, box.Password);

        // Push to the binding source synchronously so it has the latest value right away.
        BindingOperations.GetBindingExpression(box, BoundPasswordProperty)?.UpdateSource();

        // Cleared only after the source update, so the round trip through the binding is ignored
        // too.
        SetIsUpdating(box, false);
    }
}
