/*
 * Code-behind for the about page; it only loads the page's XAML layout.
 */
using Microsoft.Phone.Controls;

namespace LANDAVEL
{
    public partial class AboutPage : PhoneApplicationPage
    {
        public AboutPage()
        {
            InitializeComponent();
        }
    }
}
