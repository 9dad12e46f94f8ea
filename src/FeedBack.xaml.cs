/*
 * Passes "FeedBack" and the typed text to a new BugReporter, thanks the user and goes back.
 */
using System.Windows;
using Microsoft.Phone.Controls;

namespace LANDAVEL
{
    public partial class FeedBack : PhoneApplicationPage
    {
        public FeedBack()
        {
            InitializeComponent();
        }

        private void OnSend_Click(object sender, RoutedEventArgs e)
        {
            new BugReporter("FeedBack", txFeedBack.Text);
            MessageBox.Show("Thank you for your feedback");
            NavigationService.GoBack();
        }
    }
}
