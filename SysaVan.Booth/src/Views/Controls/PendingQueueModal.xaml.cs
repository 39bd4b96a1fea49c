/*
 * Code-behind that only loads the modal's markup through InitializeComponent.
 */
using System.Windows.Controls;

namespace SysaVan.Booth.Views.Controls;

public partial class PendingQueueModal : UserControl
{
    public PendingQueueModal()
    {
        InitializeComponent();
    }
}
