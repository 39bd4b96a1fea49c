using System.Windows;
using System.Windows.Controls;

namespace SysaVan.Booth.Views.Capture
{
    public partial class CameraCheckView : UserControl
    {
        public CameraCheckView()
        {
            InitializeComponent();
        }

        private void OnRailScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // The fade shows only while there is content left below the visible area.
            RailFade.Visibility = ShowsRailFade(RailScroll.ScrollableHeight, RailScroll.VerticalOffset)
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        // Tolerance, not equality: the scroller lands on fractional offsets, and an exact
        // comparison reads "one pixel short of the end" as "scrolled".
        internal static bool ShowsRailFade(double scrollableHeight, double verticalOffset)
            => scrollableHeight - verticalOffset > 1;
    }
}
