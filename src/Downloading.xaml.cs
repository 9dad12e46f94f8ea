/*
 * Shows the app's download queue in a list bound to the collection held by the App's downloader,
 * and turns button presses and taps into calls on that downloader. Destructive commands ask for
 * confirmation in a message box first. Pause or resume is chosen from the tapped item's current
 * state, and select-all flips every item's selected flag at once.
 */
using System;
using System.IO.IsolatedStorage;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Microsoft.Phone.BackgroundTransfer;
using Microsoft.Phone.Controls;
using System.Windows.Navigation;

namespace LANDAVEL
{
    public partial class Downloading : PhoneApplicationPage
    {
        /// <summary>
        /// Remembers the last select-all direction; it starts false, so the first press checks
        /// every item and the next press unchecks them all.
        /// </summary>
        private Boolean checkall;

        public Downloading()
        {
            InitializeComponent();
            this.lbDownloads.ItemsSource = (Application.Current as App).downloader.Downloads;      
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            try
            {
                base.OnNavigatedTo(e);

                // Rebinding on each arrival makes the list show the collection the downloader
                // holds now, not only the one present when the page was built.
                this.lbDownloads.ItemsSource = (Application.Current as App).downloader.Downloads;               
            }
            catch (Exception ex)
            {
                // Failures here are swallowed; a report with the method name, message and
                // navigation arguments goes out only when the App's sendreport flag is on.
                if ((Application.Current as App).sendreport)
                    (Application.Current as App).Report("Downloading.OnNavigatedTo", ex.Message, e.ToString());
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {            
            if (MessageBox.Show("Are you sure to delete task?", "Confirmation", MessageBoxButton.OKCancel) == MessageBoxResult.OK)
            {
                (Application.Current as App).downloader.RemoveDownload((sender as Button).DataContext as DownloadItem);
            }          
        }

        private void RemoveAll_Click(Object sender, EventArgs e)
        {
            if (lbDownloads.Items.Count > 0)
            {
                // The confirmation appears only when at least one item is marked selected;
                // otherwise the command does nothing.
                if ((Application.Current as App).downloader.HaveSelected())
                {
                    if (MessageBox.Show("Are you sure to delete selected tasks?", "Confirmation", MessageBoxButton.OKCancel) == MessageBoxResult.OK)
                    {
                        (Application.Current as App).downloader.RemoveSelected();
                    }
                }
            }
        }

        private void Start_Click(Object sender, EventArgs e)
        {
            if (lbDownloads.Items.Count > 0)
            {
                (Application.Current as App).downloader.StartSelected();
            }
        }

        private void UpdateDownloads()
        {
            this.lbDownloads.ItemsSource = (Application.Current as App).downloader.Downloads;
        }

        private void onRemoveAll_Click(object sender, EventArgs e)
        {                       
            if (this.lbDownloads.Items.Count > 0)
            {
                if (MessageBox.Show("Are you sure to delete all tasks?", "Confirmation", MessageBoxButton.OKCancel) == MessageBoxResult.OK)
                {
                    (Application.Current as App).downloader.ClearTransferRequests();
                }                
            }
        }
        
        private void OnlbDownloads_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            // Only taps landing on a TextBlock or Image act; a tap anywhere else in the row
            // neither pauses nor resumes.
            if ((e.OriginalSource is TextBlock) || (e.OriginalSource is Image))
            {
                DownloadItem item = (sender as ListBox).SelectedItem as DownloadItem;
                if (item != null)
                {
                    // A running transfer is paused directly on the item; any other state is handed
                    // to the downloader to resume.
                    if (item.CurrentState == DownloadState.transferring)
                    {
                        item.Pause();                        
                    }
                    else
                    {
                        (Application.Current as App).downloader.Resume(item);
                    }
                }
            }
        }

        private void onSelectAll_Click(object sender, EventArgs e)
        {
            if (this.lbDownloads.Items.Count > 0)
            {
                // The flag toggles regardless of individual checks, so after some items were
                // checked by hand one press sets all of them to the new value.
                checkall = !checkall;
                foreach (DownloadItem item in this.lbDownloads.Items)
                {
                    item.selected = checkall;
                }
            }
        }

    }
}
