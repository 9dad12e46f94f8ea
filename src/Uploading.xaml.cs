/*
 * Lists the app's upload queue and drives it. The list is bound to Uploader.Items on every
 * arrival, and the app-bar handlers act on the items whose selected flag is set. A one-shot
 * "upload" flag in application state shows a warning and starts the whole queue. Starting the
 * selected items first checks the network against the Wi-Fi setting. If a selected item has
 * ServiceID 0 while the uploader has no session, the user is sent to Settings instead, where that
 * session is set.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;

namespace LANDAVEL
{
    public partial class Uploading : PhoneApplicationPage
    {
        /// <summary>
        /// Toggle state for select-all; it flips on each press and ignores the items' own flags.
        /// </summary>
        private bool checkall;

         public Uploading()
         {
             InitializeComponent();         
         }

         private void CancelButton_Click(object sender, RoutedEventArgs e)
         {
             var res = MessageBox.Show("Are you sure to delete task?", "Confirmation", MessageBoxButton.OKCancel);
             if (res == MessageBoxResult.OK)
             {
                 var app = Application.Current as App;
                 var button = sender as Button;
                 // The row's DataContext is the task itself, so the button removes its own row.
                 app.Uploader.Remove(button.DataContext as UploadItem);
             }
         }

         protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
         {
             lbUploads.ItemsSource = (Application.Current as App).Uploader.Items;

             // The flag is removed on first use, so a later return to the page neither repeats the
             // warning nor restarts the queue; an empty list is not started.
             if (PhoneApplicationService.Current.State.ContainsKey("upload"))
             {
                 PhoneApplicationService.Current.State.Remove("upload");

                 MessageBox.Show("Note: We do not recommend to use Browser during Upload process. Mobile Aps are limited in performance. The use of browser might cause Crashes! Please, wait till your uploads are finished.");

                 if (lbUploads.Items.Count > 0)
                 {
                     var app = Application.Current as App;
                     app.Uploader.Start();
                 }
             }
         }

         /// <summary>
         /// Removes only the selected tasks, after confirmation. With none selected a hint appears
         /// only if the list has items, and an empty list does nothing.
         /// </summary>
         private void RemoveAll_Click(object sender, EventArgs e)
         {
             if (HaveSelected())
             {
                 var res = MessageBox.Show("Are you sure to delete selected tasks?", "Confirmation", MessageBoxButton.OKCancel);
                 if (res == MessageBoxResult.OK)
                 {
                     var app = Application.Current as App;
                     app.Uploader.RemoveSelected();
                 }
             }
             else
             {
                 if (lbUploads.Items.Count > 0)
                 {
                     MessageBox.Show("Please select tasks");
                 }
             }
         }

         /// <summary>
         /// With no network the result is false. With a network and the Wi-Fi-only setting off it
         /// is true; with that setting on, it is whether Wi-Fi is available.
         /// </summary>
         private bool CanStart()
         {
             var app = Application.Current as App;
             if (!app.isNetworkAvailable)
             {
                 return false;
             }

             bool wifi = app.settings.WifiChecked;
             if (!wifi)
             {
                 return true;
             }
             return app.isWifiAvailable;
         }

        /// <summary>
        /// Scans the list and stops at the first selected item, reading each entry as an
        /// UploadItem.
        /// </summary>
        private bool HaveSelected()
        {
            bool res = false;
            if (lbUploads.Items.Count > 0)
            {
                for (int i = 0; i < lbUploads.Items.Count; i++)
                {
                    if ((lbUploads.Items[i] as UploadItem).selected)
                    {
                        res = true;
                        break;
                    }
                }
            }
            return res;
        }

        /// <summary>
        /// The same scan, true only for a selected item with ServiceID 0; Start_Click pairs this
        /// with the uploader's session.
        /// </summary>
        private bool HaveSkyDrive()
        {
            bool res = false;
            if (lbUploads.Items.Count > 0)
            {
                for (int i = 0; i < lbUploads.Items.Count; i++)
                {
                    if ((lbUploads.Items[i] as UploadItem).selected && (lbUploads.Items[i] as UploadItem).ServiceID == 0)
                    {
                        res = true;
                        break;
                    }
                }
            }
            return res;
        }

        /// <summary>
        /// The same scan for a selected item with ServiceID 1.
        /// </summary>
        private bool HaveDropBox()
        {
            bool res = false;
            if (lbUploads.Items.Count > 0)
            {
                for (int i = 0; i < lbUploads.Items.Count; i++)
                {
                    if ((lbUploads.Items[i] as UploadItem).selected && (lbUploads.Items[i] as UploadItem).ServiceID == 1)
                    {
                        res = true;
                        break;
                    }
                }
            }
            return res;
        }

        private void Start_Click(object sender, EventArgs e)
        {
            if (HaveSelected())
            {
                // Idle detection is switched off before the network check, so it stays off even
                // when the start is refused.
                PhoneApplicationService.Current.UserIdleDetectionMode = IdleDetectionMode.Disabled;
                var app = Application.Current as App;
                if (CanStart())
                {                   
                    // Without a session, a selected ServiceID 0 item sends the user to Settings
                    // and nothing starts; otherwise only the selected items are started.
                    if (app.Uploader.Session == null && HaveSkyDrive())
                    {
                        NavigationService.Navigate(new Uri("/Settings.xaml", UriKind.RelativeOrAbsolute));
                    }
                    else
                    {
                        app.Uploader.StartSelected();
                    }                    
                }
                else
                {
                    MessageBox.Show("No Network");
                }                
            }
            else
            {
                if (lbUploads.Items.Count > 0)
                {
                    MessageBox.Show("Please select tasks");
                }
            }
        }

         /// <summary>
         /// With an empty list the toggle does not flip. Otherwise the first press selects every
         /// item and the next press clears them all.
         /// </summary>
         private void onSelectAll_Click(object sender, EventArgs e)
         {
             if (lbUploads.Items.Count > 0)
             {
                 checkall = !checkall;
                 foreach (UploadItem item in lbUploads.Items)
                 {
                     item.selected = checkall;
                 }
             }
         }

    }
}
