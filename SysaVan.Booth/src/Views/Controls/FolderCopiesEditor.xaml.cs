/*
 * Code-behind for a control that only loads its XAML-defined content.
 */
using System.Windows.Controls;

namespace SysaVan.Booth.Views.Controls;

public partial class FolderCopiesEditor : UserControl
{
    public FolderCopiesEditor()
    {
        InitializeComponent();
    }
}
