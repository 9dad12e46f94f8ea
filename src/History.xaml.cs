/*
 * Lists the download history for the user to reopen, delete or clear, using entries held by the
 * app's downloader. A tapped entry is passed back to the previous page through
 * PhoneApplicationService state under "bookmark", while deletions and clearing set an "update"
 * flag there. The history is saved whenever the page is left.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;
using System.Windows.Navigation;
using Microsoft.Phone.Shell;

namespace LANDAVEL {
    public partial class History : PhoneApplicationPage {
        public History() {
            InitializeComponent();
        }

        protected override void OnNavigatedTo(NavigationEventArgs e) {
            base.OnNavigatedTo(e);
            try {
                // A failure to bind is sent as a report only when the app's sendreport setting is
                // on.
                lbHistory.ItemsSource = (App.Current as App).downloader.history.ListItems;
            } catch (Exception ex) {
                if ((App.Current as App).sendreport)
                    (App.Current as App).Report("History.OnNavigatedTo", ex.Message, e.ToString());
            }
        }

        private void onMenuDelete_Click(object sender, RoutedEventArgs e) {
            // The context menu's data item is mapped back to its list container; a null container
            // removes nothing.
            ListBoxItem item = lbHistory.ItemContainerGenerator.ContainerFromItem((sender as MenuItem).DataContext) as ListBoxItem;
            if (item != null) {
                (App.Current as App).downloader.HistoryRemove(item.Content as BookmarkItem);
                // Sets the flag only when absent, so an existing value is kept.
                if (!PhoneApplicationService.Current.State.ContainsKey("update"))
                    PhoneApplicationService.Current.State["update"] = "1";
            }
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e) {
            (App.Current as App).downloader.HistorySave();
        }

        private void onHistory_Tap(object sender, System.Windows.Input.GestureEventArgs e) {
            if ((sender as ListBox).SelectedItem != null) {
                PhoneApplicationService.Current.State["bookmark"] = ((sender as ListBox).SelectedItem as BookmarkItem).Link;
                this.NavigationService.GoBack();
            }
        }

        private void onClear_CLick(object sender, EventArgs e) {
            // An empty list shows no confirmation and clears nothing.
            if (lbHistory.Items.Count > 0 && MessageBox.Show("Are you sure to clear history?", "Confirmation", MessageBoxButton.OKCancel) == MessageBoxResult.OK) {
                (App.Current as App).downloader.HistoryClear();
                if (!PhoneApplicationService.Current.State.ContainsKey("update"))
                    PhoneApplicationService.Current.State["update"] = "1";
            }
        }
    }
}
