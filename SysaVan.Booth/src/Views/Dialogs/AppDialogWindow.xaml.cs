using System.Media;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using MaterialDesignThemes.Wpf;

namespace SysaVan.Booth.Views.Dialogs;

/// <summary>
/// The in-app dialog: a translucent scrim over the parent window with a rounded card. Two modes —
/// <see cref="ConfigureConfirm"/> (cancel / destructive-confirm) and <see cref="ConfigureInform"/> (single OK).
/// Buttons default to the safer option: a destructive dialog
/// defaults to the dismiss button so Enter never confirms it.
/// </summary>
public partial class AppDialogWindow : Window
{
    public AppDialogWindow()
    {
        InitializeComponent();
    }

    /// <summary>True only when the user confirmed; stays false for Cancel or window close.</summary>
    public bool Confirmed { get; private set; }

    public void ConfigureConfirm(string title, string message, string confirmLabel, string dismissLabel,
        bool destructive, PackIconKind? icon = null)
    {
        TitleText.Text = title;
        MessageText.Text = message;
        ConfirmButton.Content = confirmLabel;
        DismissButton.Content = dismissLabel;

        if (destructive)
        {
            // Destructive: red confirm pill + red icon tile; least-safe default is the dismiss button.
            ConfirmButton.Style = (Style)FindResource("DialogDangerButtonStyle");
            // FindResource throws if a key is missing, so these tokens must exist. The destructive
            // path ignores the icon argument.
            IconTile.Background = (Brush)FindResource("Token.Badge.DangerBackground");
            IconGlyph.Foreground = (Brush)FindResource("Token.Dashboard.StopBgHover");
            IconGlyph.Kind = PackIconKind.AlertOutline;
        }
        else
        {
            // A non-destructive dialog uses the caller's icon, or the help glyph when none is
            // given.
            IconGlyph.Kind = icon ?? PackIconKind.HelpCircleOutline;
        }

        // Exactly one of the two buttons is the default. In a destructive dialog it is Dismiss, so
        // Enter cancels rather than confirms.
        DismissButton.IsDefault = destructive;
        ConfirmButton.IsDefault = !destructive;

        // Focus the safer/default button once shown so the keyboard default + visible focus
        // ring agree (Enter, and Esc → dismiss, both land where the user expects).
        Loaded += (_, _) => (destructive ? DismissButton : ConfirmButton).Focus();
    }

    public void ConfigureInform(string title, string message)
    {
        TitleText.Text = title;
        MessageText.Text = message;
        ConfirmButton.Content = "OK";
        ConfirmButton.IsDefault = true;
        // OK is both default and cancel, so Enter and Esc both land on the only visible button.
        ConfirmButton.IsCancel = true;
        DismissButton.Visibility = Visibility.Collapsed;
        Loaded += (_, _) => ConfirmButton.Focus();
    }

    /// <summary>Hide the screen-dim scrim while a confirmation dialog for the live preview is open so the
    /// camera feed stays fully visible; the card keeps its own backdrop + shadow for contrast.</summary>
    public void HideScrim() => Scrim.Visibility = Visibility.Collapsed;

    /// <summary>Square the scrim's corners so the surface matches the square
    /// Live Preview container behind it.</summary>
    public void SquareScrim() => Scrim.CornerRadius = new CornerRadius(0);

    private void OnConfirmClick(object sender, RoutedEventArgs e)
    {
        // Confirmed is set before Close so the caller can read it after the dialog returns.
        Confirmed = true;
        Close();
    }

    private void OnDismissClick(object sender, RoutedEventArgs e)
    {
        // Confirmed is cleared explicitly so Dismiss always reads as not confirmed.
        Confirmed = false;
        Close();
    }
}
