using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SysaVan.Booth.Views.Controls;

public partial class CaptureEventPrintingView : UserControl
{
    public CaptureEventPrintingView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Enter submits an edited numeric field and ends the edit instead of behaving as an unrouted
    /// key. WPF only writes a <see cref="TextBox"/> back on focus loss by default, so without this
    /// pressing Enter typically left the value stranded until some later event synchronized it.
    /// Returns whether <paramref name="key"/> was Enter (and the edit was submitted).
    /// </summary>
    internal static bool CommitOnEnter(TextBox box, Key key)
    {
        // Keys other than Enter pass through and are not marked handled.
        if (key != Key.Enter)
        {
            return false;
        }

        // The expression is null when Text has no binding. Enter still counts as handled, with
        // nothing pushed.
        box.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        return true;
    }

    private void OnEventLimitKeyDown(object sender, KeyEventArgs e)
    {
        if (CommitOnEnter((TextBox)sender, e.Key))
        {
            // Marking the key handled stops the Enter from routing any further.
            e.Handled = true;
        }
    }
}
