/*
 * Edits the app's stored settings. The constructor copies each value from App.settings into a
 * field and a control, and those fields are the baseline that OnNavigatedFrom compares against
 * when the page is left. The server and passcode boxes show grey prompt text when empty, and the
 * focus handlers swap that prompt in and out, so every read of those boxes must treat the prompt
 * as empty. Pressing Enter in the server box checks that the text is an IP address, then probes
 * the server over HTTP in the background and reports the outcome in a message box.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using System.IO;
using System.Net;
using System.Windows.Media;

namespace LANDAVEL
{
    public partial class Settings : PhoneApplicationPage
    {
        public Settings()
        {
            InitializeComponent();

            _defdirectory = (Application.Current as App).settings.DefaultDirectory;
            _wifi = (Application.Current as App).settings.WifiChecked;
            // Upload mode maps to the list picker as false to index 0 and true to index 1, and
            // OnNavigatedFrom maps it back the same way.
            _upindex = ((Application.Current as App).settings.uploadOverWrite) ? 1 : 0;
            _syncserver = (Application.Current as App).settings.SyncServer;
            // A stored prompt text counts as no server, so the box below gets the grey prompt
            // instead of showing the prompt as an address.
            if (!string.IsNullOrEmpty(_syncserver) && _syncserver.Equals("Enter ip address here"))
            {
                _syncserver = string.Empty;
            }
            txSyncServer.Text = _syncserver;
            if (string.IsNullOrEmpty(txSyncServer.Text))
            {
                txSyncServer.Text = "Enter ip address here";
                txSyncServer.Foreground = (Brush)Application.Current.Resources["PhoneTextBoxReadOnlyBrush"];
            }
            tbDefaulDirectory.Text = _defdirectory;
            cbWifi.IsChecked = _wifi;
            lpUploadMode.SelectedIndex = _upindex;

            _pass = (Application.Current as App).settings.SyncPassword;
            // The passcode box upper-cases its text on every change, prompt included, so the
            // prompt may have been stored in capitals; the comparison therefore ignores case.
            if (_pass.Equals("Enter passcode here", StringComparison.OrdinalIgnoreCase))
            {
                _pass = string.Empty;
            }
            txSyncPass.Text = _pass;
            if (string.IsNullOrEmpty(txSyncPass.Text))
            {
                txSyncPass.Text = "Enter passcode here";
                txSyncPass.Foreground = (Brush)Application.Current.Resources["PhoneTextBoxReadOnlyBrush"];
            }
        }

        protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
        {
            // The "pcsettings" entry is a one-shot flag in application state; removing it limits
            // the accent colouring to the first arrival after the flag was set.
            if (PhoneApplicationService.Current.State.ContainsKey("pcsettings"))
            {
                PhoneApplicationService.Current.State.Remove("pcsettings");
                txSyncServer.Foreground = (Brush)Application.Current.Resources["PhoneAccentBrush"];
                txSyncPass.Foreground = (Brush)Application.Current.Resources["PhoneAccentBrush"];
            }
        }

        /// <summary>
        /// Save writes the directory and the Wi-Fi option, creates the download folder and goes
        /// back. Going back also runs OnNavigatedFrom with _cancel still false, which stores the
        /// passcode, server and upload mode as well.
        /// </summary>
        private void OnSaveButton_Click(object sender, EventArgs e)
        {
            if (!string.IsNullOrEmpty(tbDefaulDirectory.Text))
            {
                (Application.Current as App).settings.DefaultDirectory = tbDefaulDirectory.Text;
                (Application.Current as App).settings.WifiChecked = cbWifi.IsChecked.Value;
                Helper.CreateDirectory((Application.Current as App).downloader.GetSaveDir(tbDefaulDirectory.Text));
                NavigationService.GoBack();
            }
            else
            {
                MessageBox.Show("Please set directory name", "Error", MessageBoxButton.OK);
            }
        }

        private void OnCancel_Click(object sender, EventArgs e)
        {
            _cancel = true;
            NavigationService.GoBack();
        }

        protected override void OnNavigatedFrom(System.Windows.Navigation.NavigationEventArgs e)
        {
            // Leaving by Save or the Back key stores the page; leaving by Cancel stores nothing.
            if (_cancel) return;
            // The directory is stored only when it is non-empty and differs from the loaded one,
            // ignoring case. For example, loaded "Downloads" and typed "downloads" writes nothing
            // and creates no folder.
            if (!(string.IsNullOrEmpty(tbDefaulDirectory.Text))
                && !(_defdirectory.Equals(tbDefaulDirectory.Text, StringComparison.OrdinalIgnoreCase)))
            {
                (Application.Current as App).settings.DefaultDirectory = tbDefaulDirectory.Text;
                Helper.CreateDirectory((Application.Current as App).downloader.GetSaveDir(tbDefaulDirectory.Text));
            }

            (Application.Current as App).settings.SyncPassword = Passcode;

            if (_wifi != cbWifi.IsChecked.Value)
            {
                (Application.Current as App).settings.WifiChecked = cbWifi.IsChecked.Value;
            }
            // The prompt text is never saved as a server; any other text is stored, including an
            // address that was never probed.
            if (!(txSyncServer.Text.Equals("Enter ip address here")))
            {
                (Application.Current as App).settings.SyncServer = txSyncServer.Text;
            }
            // The uploader's overwrite mode is updated together with the setting, and only when
            // the picker moved from its loaded index.
            if (lpUploadMode.SelectedIndex != _upindex)
            {
                if (lpUploadMode.SelectedIndex == 0)
                {
                    (Application.Current as App).settings.uploadOverWrite = false;
                    (Application.Current as App).Uploader.SetOverWrite(false);
                }
                else
                {
                    (Application.Current as App).settings.uploadOverWrite = true;
                    (Application.Current as App).Uploader.SetOverWrite(true);
                }
            }
        }
        /// <summary>
        /// These hold the values loaded in the constructor and are the baseline for the change
        /// checks made when the page is left.
        /// </summary>
        private string _defdirectory;
        private bool _wifi;
        private int _upindex;
        private string _pass = string.Empty;
        private string _syncserver;
        /// <summary>
        /// Set only by the Cancel button, so OnNavigatedFrom skips saving for that exit.
        /// </summary>
        private bool _cancel;

        /// <summary>The passcode typed, or empty while the box shows its prompt.</summary>
        private string Passcode
        {
            get { return txSyncPass.Text.Equals("Enter passcode here", StringComparison.OrdinalIgnoreCase) ? string.Empty : txSyncPass.Text; }
        }

        private void OnUsePassword_Click(object sender, RoutedEventArgs e)
        {
            txSyncPass.IsEnabled = (sender as CheckBox).IsChecked.Value;
        }

        private void CheckSyncServer(string srv, string key)
        {
            if (string.IsNullOrEmpty(srv))
            {
                return;
            }
            // The timestamp makes each probe URL distinct, and the key is escaped so that any
            // character in it survives in the query.
            HttpWebRequest wreq = (HttpWebRequest)WebRequest.Create(new Uri(string.Format("http://{0}:5080/?rand={1}{2}", srv, Helper.TimeStamp(), (string.IsNullOrEmpty(key)) ? string.Empty : "&key=" + Uri.EscapeDataString(key))));
            wreq.Method = "GET";
            // The callback runs off the UI thread; the request is passed as AsyncState so the
            // callback can end the call.
            wreq.BeginGetResponse(a =>
            {
                bool err = false;
                System.Net.HttpStatusCode code = System.Net.HttpStatusCode.OK;
                try
                {
                    HttpWebRequest wr = (HttpWebRequest)a.AsyncState;
                    HttpWebResponse resp = (HttpWebResponse)wr.EndGetResponse(a);
                    string str = string.Empty;
                    using (StreamReader reader = new StreamReader(resp.GetResponseStream()))
                    {
                        str = reader.ReadToEnd();
                    }
                    if (!(string.IsNullOrEmpty(str)))
                    {
                        err = false;
                    }
                }
                catch (WebException we)
                {
                    // Any WebException counts as failure. When the server did answer, its status
                    // code is kept to tell a wrong passcode from a wrong address, and the error
                    // response is closed.
                    err = true;
                    if (we.Response != null)
                    {
                        code = ((HttpWebResponse)we.Response).StatusCode;
                        we.Response.Close();
                    }
                }
                // The result is reported only after a further half-second pause on this background
                // thread.
                System.Threading.Thread.Sleep(500);
                // The message box and the Uploader update run on the dispatcher. Success records
                // srv as the uploader's sync server, 403 Forbidden reads as a bad passcode, and
                // every other failure reads as a bad address.
                Deployment.Current.Dispatcher.BeginInvoke(() =>
                {
                    string res = string.Empty;
                    if (!err)
                    {
                        res = "Connected";
                        (Application.Current as App).Uploader.SyncServer = srv;
                    }
                    else
                    {
                        if (code == HttpStatusCode.Forbidden)
                        {
                            res = "Invalid Passcode";
                        }
                        else
                        {
                            res = "Invalid Address";
                        }
                    }
                    MessageBox.Show(res);
                });
            }, wreq);
        }

        public bool IsAddressValid(string addrString)
        {
            System.Net.IPAddress address;
            return System.Net.IPAddress.TryParse(addrString, out address);
        }

        /// <summary>
        /// Enter moves focus to the page before the check. The probe runs only for text that parses
        /// as an IP address, and it sends the current passcode, or an empty one while the prompt
        /// shows.
        /// </summary>
        private void txSyncServer_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                this.Focus();
                if (IsAddressValid(txSyncServer.Text))
                {
                    CheckSyncServer(txSyncServer.Text, Passcode);
                }
                else
                {
                    MessageBox.Show("Invalid IP Address");
                }
            }
        }

        /// <summary>
        /// A connected session is handed to the uploader and an Unknown status clears it; any other
        /// status leaves the uploader's session unchanged.
        /// </summary>
        private void signInBtn_SessionChanged(object sender, Microsoft.Live.Controls.LiveConnectSessionChangedEventArgs e)
        {
            var app = Application.Current as App;
            if (e.Session != null && e.Status == Microsoft.Live.LiveConnectSessionStatus.Connected)
            {
                app.Uploader.Session = e.Session;
            }
            else
            {
                if (e.Status == Microsoft.Live.LiveConnectSessionStatus.Unknown)
                {
                    app.Uploader.Session = null;
                }
            }
        }

        /// <summary>
        /// Upper-cases the passcode as it is typed and then restores the caret position saved
        /// before the Text assignment.
        /// </summary>
        private void txSyncPass_TextChanged(object sender, TextChangedEventArgs e)
        {
            int pos = (sender as TextBox).SelectionStart;
            (sender as TextBox).Text = (sender as TextBox).Text.ToUpper();
            (sender as TextBox).SelectionStart = pos;
        }

        /// <summary>
        /// On entry the prompt gives way to an empty box in the caret colour; on exit an empty box
        /// gets the grey prompt back.
        /// </summary>
        private void txSyncServer_GotFocus(object sender, RoutedEventArgs e)
        {
            if (txSyncServer.Text.Equals("Enter ip address here"))
            {
                txSyncServer.Text = string.Empty;
                txSyncServer.Foreground = (Brush)Application.Current.Resources["PhoneTextCaretBrush"];
            }
        }

        private void txSyncServer_LostFocus(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(txSyncServer.Text))
            {
                txSyncServer.Text = "Enter ip address here";
                txSyncServer.Foreground = (Brush)Application.Current.Resources["PhoneTextBoxReadOnlyBrush"];
            }
        }

        private void txSyncPass_GotFocus(object sender, RoutedEventArgs e)
        {
            if (txSyncPass.Text.Equals("Enter passcode here", StringComparison.OrdinalIgnoreCase))
            {
                txSyncPass.Text = string.Empty;
                txSyncPass.Foreground = (Brush)Application.Current.Resources["PhoneTextCaretBrush"];
            }
        }

        private void txSyncPass_LostFocus(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(txSyncPass.Text))
            {
                txSyncPass.Text = "Enter passcode here";
                txSyncPass.Foreground = (Brush)Application.Current.Resources["PhoneTextBoxReadOnlyBrush"];
            }
        }
    }
}
