/*
 * A user control that is shown and hidden by switching its Visibility; isOpen reads that same
 * property, so it is true only while the control is Visible.
 */
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows;

namespace LANDAVEL.Controls
{
    public partial class ProgressControl : UserControl
    {
        public bool isOpen
        {
            get { return Visibility == System.Windows.Visibility.Visible; }
        }

        public ProgressControl()
        {
            InitializeComponent();
        }

        public void Show() { Visibility = Visibility.Visible; }

        public void Hide() { Visibility = Visibility.Collapsed; }
    }
}
