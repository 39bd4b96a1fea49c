/*
 * Only loads the control's XAML layout; it adds no behaviour of its own.
 */
using System.Windows.Controls;

namespace SysaVan.Booth.Views.Controls;

public partial class PrinterConfigEditorView : UserControl
{
    public PrinterConfigEditorView()
    {
        InitializeComponent();
    }
}
