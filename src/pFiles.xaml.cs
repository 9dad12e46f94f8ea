/*
 * Code-behind for a phone page that browses the app's isolated storage through a StorageManager
 * whose Items feed the list box, and lets the user open, rename, cut, paste, delete and create
 * entries. Images open in an overlay viewer that swaps in its own application bar and steps
 * through the list's image entries. Selected files are gathered into the shared selected list and
 * handed to the app's Uploader, with a route id per target. The page checks the PC receiver on
 * every visit and updates the menu item it owns. Any navigation or folder change must end in
 * AfterBrowse so the title and the up-level menu and paste button stay in step.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using System.Windows.Media.Animation;
using System.IO.IsolatedStorage;
using System.IO;
using System.Linq;
using System.Net;
using Microsoft.Phone.Tasks;
using Microsoft.Xna.Framework.Media;

namespace LANDAVEL
{
    public partial class pFiles : PhoneApplicationPage
    {
        #region Globals

        /// <summary>
        /// Prefix put in front of CurrentDirectory whenever a path is pushed onto ForwardStack.
        /// </summary>
        private const string root = @"shared\transfers";
        /// <summary>
        /// Upload size limit in bytes: 2 * 1024 * 1024 * 25 = 52,428,800. Checks use a strict
        /// less-than, so a file of exactly this size is rejected.
        /// </summary>
        private const int maxsize = 2 * 1024 * 1024 * 25; // 50Mb
        private string _filepath = string.Empty;
        /// <summary>
        /// Path of the image shown in the viewer. Set on open and by GetImageFile while stepping,
        /// read when saving to the media library, and cleared when the viewer closes.
        /// </summary>
        private string _imageFile = string.Empty;
        /// <summary>
        /// Toggle state for select-all. It is reset to false after browsing and after uploads are
        /// queued, so the next press always selects everything.
        /// </summary>
        private bool checkall;


        /// <summary>
        /// Dialog ids for ShowDialog. They are also stored in iBox.IntTag, where DLG_IMGVIEW marks
        /// a rename and DLG_INPUT marks a new directory for OnInputBoxDismissed.
        /// </summary>
        private const int DLG_IMGVIEW = 0;
        private const int DLG_INPUT = 1;
        private const int DLG_MKDIR = 2;

        StorageManager isoBrowser = new StorageManager();
        /// <summary>
        /// Application bar that replaces MainBar while the image viewer is open. Its menu items are
        /// added in the constructor.
        /// </summary>
        ApplicationBar BarLib = new ApplicationBar
        {
            Mode = ApplicationBarMode.Minimized,
            IsMenuEnabled = true,
            Opacity = 0.7
        };
        /// <summary>
        /// The page's own bar from XAML, kept so it can be put back when the viewer closes and so
        /// CheckSyncServer's callback can reach it even if BarLib is showing.
        /// </summary>
        ApplicationBar MainBar;
        MediaPlayerLauncher player = new MediaPlayerLauncher();
        /// <summary>
        /// Paths for the forward button, newest at index 0. Going up inserts here, going forward
        /// takes from the front, and opening a folder directly clears it.
        /// </summary>
        List<string> ForwardStack = new List<string>();
        /// <summary>
        /// Pending uploads as TempItem pairs: stag is the file path and itag the route id (0, 1 or
        /// 2, set by the upload handlers). Items stay here when a handler navigates away for
        /// sign-in, so OnNavigatedTo can queue them on return.
        /// </summary>
        List<TempItem> selected = new List<TempItem>();

        #endregion Globals


        #region Ctor

        public pFiles()
        {
            InitializeComponent();
            // Binds the list directly to the browser's collection, so later Refresh and delete
            // calls on isoBrowser show up in the list without rebinding.
            lbFiles.ItemsSource = isoBrowser.Items;
            // Must run after InitializeComponent, because the XAML bar only exists from then on.
            MainBar = (ApplicationBar)ApplicationBar;
            ApplicationBarMenuItem saveImageToLibrary = new ApplicationBarMenuItem
            {
                Text = "save to media library"
            };

            ApplicationBarMenuItem deleteImage = new ApplicationBarMenuItem
            {
                Text = "delete"
            };
            saveImageToLibrary.Click += new EventHandler(OnSaveLibrary_Click);
            deleteImage.Click += new EventHandler(OnDeleteImage_Click);

            BarLib.MenuItems.Add(saveImageToLibrary);
            BarLib.MenuItems.Add(deleteImage);

            // Lets the viewer ask this page for the next or previous image; GetImageFile searches
            // lbFiles.Items from the viewer's index.
            ImageView.GetNextFile = new Controls.StorageImageView.OnGetImageFile(GetImageFile);
            // Sets the title and bar state for the starting directory; it indexes MenuItems[2] and
            // Buttons[2] of the XAML bar.
            AfterBrowse();
        }
        #endregion Ctor



        /// <summary>
        /// Saves the viewed image only if a path is set and the file still exists. PNG files are
        /// rejected with a message. For other formats a confirmation appears only when
        /// Helper.ImageToMediaLibrary returns true.
        /// </summary>
        private void OnSaveLibrary_Click(object sender, EventArgs e)
        {
            if (!string.IsNullOrEmpty(_imageFile) && Helper.FileExists(_imageFile))
            {
                string _ext = Path.GetExtension(_imageFile);
                if (!_ext.Equals(".png", StringComparison.OrdinalIgnoreCase))
                {
                    if (Helper.ImageToMediaLibrary(_imageFile)) MessageBox.Show(string.Format("{0} saved", Path.GetFileName(_imageFile)));
                }
                else
                {
                    MessageBox.Show("Invalid image format");
                }

            }

        }
        #region Overrides


        /// <summary>
        /// Closes whatever overlay is open and returns the page to browsing. The bar swap and the
        /// clearing of _imageFile happen only if the image viewer was open, while the input box is
        /// always collapsed.
        /// </summary>
        private void HideDialogs()
        {

            if (ImageView.isOpen)
            {
                ApplicationBar = MainBar;
                ImageView.Visibility = Visibility.Collapsed;
                _imageFile = string.Empty;
                lbFiles.IsHitTestVisible = true;
            }
            iBox.Visibility = Visibility.Collapsed;
            // Clears the text selection and moves focus to the page, so the text box no longer
            // holds focus after the box is hidden.
            iBox.txInput.Select(0, 0);
            Focus();
            // Undoes the hiding done by ShowDialog(DLG_INPUT); it acts on whichever bar is current
            // after the swap above.
            ApplicationBar.IsVisible = true;


        }


        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            HideDialogs();
        }


        /// <summary>
        /// Decides the state of the "send to pc" menu item (index 1). A missing address or the
        /// placeholder text leaves it enabled with a "(configure)" label, which onSyncPC_Click
        /// detects by the parenthesis. Otherwise a GET is sent to port 5080 and the outcome is
        /// applied on the UI thread.
        /// </summary>
        private void CheckSyncServer(string srv)
        {
            if (string.IsNullOrEmpty(srv) || srv.Equals("Enter ip address here"))
            {
                ((ApplicationBarMenuItem)ApplicationBar.MenuItems[1]).Text = "send to pc (configure)";
                ((ApplicationBarMenuItem)ApplicationBar.MenuItems[1]).IsEnabled = true;
                return;
            }
            // The password is copied to the uploader before the probe, so later uploads use the
            // same key that the probe sends.
            string sKey = ((App)Application.Current).settings.SyncPassword;
            ((App)Application.Current).Uploader.SyncKey = sKey;

            // The timestamp makes every probe URL different, and the key is escaped so any
            // characters in it survive the query string. An empty key adds no key parameter at
            // all.
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(new Uri(string.Format("http://{0}:5080/?rand={1}{2}", srv, Helper.TimeStamp(), string.IsNullOrEmpty(sKey) ? string.Empty : "&key=" + Uri.EscapeDataString(sKey))));
            req.Method = "GET";
            // This callback runs off the UI thread, so it only records err and the status code
            // here and leaves all control updates to the dispatcher.
            req.BeginGetResponse(new AsyncCallback((IAsyncResult asynchronousResult) =>
            {
                bool err = false;
                HttpStatusCode code = HttpStatusCode.OK;
                try
                {
                    HttpWebRequest request = (HttpWebRequest)asynchronousResult.AsyncState;
                    HttpWebResponse response = (HttpWebResponse)request.EndGetResponse(asynchronousResult);
                    string json;

                    using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                        json = reader.ReadToEnd();


                    if (!string.IsNullOrEmpty(json))
                        err = false;

                }
                catch (WebException we)
                {
                    err = true;
                    HttpWebResponse errResponse = we.Response as HttpWebResponse;
                    // The status code is kept only when the server actually replied. Errors with
                    // no response, such as a timeout, keep code at OK and so fall into the
                    // disabled branch below.
                    if (errResponse != null) { code = errResponse.StatusCode; errResponse.Close(); }
                }

                // Marshals the menu update back to the UI thread, using MainBar because the
                // viewer's bar may be current.
                Deployment.Current.Dispatcher.BeginInvoke(() =>
                {

                    // On success the address is stored as Uploader.SyncServer, which
                    // onSyncPC_Click requires before queuing PC uploads.
                    if (!err)
                    {

                        (((App)Application.Current).Uploader.SyncServer) = srv;
                        ((ApplicationBarMenuItem)MainBar.MenuItems[1]).Text = "send to pc";
                        ((ApplicationBarMenuItem)MainBar.MenuItems[1]).IsEnabled = true;
                    }
                    else
                    {
                        // Forbidden means the server was reached but refused the key, so the item
                        // stays enabled to lead to configuration. Any other failure disables it.
                        if (code == HttpStatusCode.Forbidden)
                        {
                            ((ApplicationBarMenuItem)MainBar.MenuItems[1]).Text = "send to pc (configure)";
                            ((ApplicationBarMenuItem)MainBar.MenuItems[1]).IsEnabled = true;

                        }
                        else
                        {
                            ((ApplicationBarMenuItem)MainBar.MenuItems[1]).Text = "send to pc";
                            ((ApplicationBarMenuItem)MainBar.MenuItems[1]).IsEnabled = false;
                        }
                    }


                });


            }), req);

        }
        /// <summary>
        /// Runs on every arrival at the page. It refreshes the two upload menu labels, closes
        /// overlays, stops the player and applies an optional "u" query directory. If the state
        /// holds an "upload" flag, it also queues the files kept in selected. Exceptions are
        /// reported only when the app's sendreport is on.
        /// </summary>
        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            try
            {
                base.OnNavigatedTo(e);
                ((ApplicationBarMenuItem)ApplicationBar.MenuItems[1]).IsEnabled = false;
                // The PC item is disabled first, then re-enabled by CheckSyncServer once the probe
                // or the configure branch decides.
                CheckSyncServer(((App)Application.Current).settings.SyncServer);
                if (((App)Application.Current).Uploader.Session == null)
                {
                    ((ApplicationBarMenuItem)ApplicationBar.MenuItems[0]).Text = "send to skydrive (sign in)";

                }
                else
                {
                    ((ApplicationBarMenuItem)ApplicationBar.MenuItems[0]).Text = "send to skydrive (50mb max.)";
                }

                HideDialogs();
                if (player != null) player.Controls = MediaPlaybackControls.Stop;

                string _u = string.Empty;
                if (NavigationContext.QueryString.TryGetValue("u", out _u))
                {
                    _u = Uri.UnescapeDataString(_u);
                    // The directory arrives URL-escaped in the query string. The key is removed
                    // afterwards so a later return to this page does not jump to it again.
                    isoBrowser.CurrentDirectory = _u;
                    AfterBrowse();
                    NavigationContext.QueryString.Remove("u");
                }
                #region transfer

                // The flag is removed at once so the queue runs only once per arrival. It runs on
                // the selected list that an upload handler filled before navigating to a sign-in
                // page.
                if (PhoneApplicationService.Current.State.ContainsKey("upload"))
                {
                    PhoneApplicationService.Current.State.Remove("upload");
                    MessageBox.Show("Note: We do not recommend to use Browser during Upload process. Mobile Aps are limited in performance. The use of browser might cause Crashes! Please, wait till your uploads are finished.");

                    int _added = 0;
                    if (selected.Count > 0)
                    {

                        foreach (var _t in selected)
                        {
                            if (UploadFile(_t.stag, _t.itag)) _added++;
                        }

                    }

                    selected.Clear();

                    // Clears all checkmarks after queuing, so the same files are not picked again
                    // by accident.
                    if (lbFiles.Items.Count > 0)
                    {
                        foreach (isoFileInfo tfile in lbFiles.Items)
                        {
                            if (tfile.selected) tfile.selected = false;
                        }
                        checkall = false;
                    }
                    if (_added > 0)
                        MessageBox.Show(string.Format("Uploading: {0}", _added));


                }

                #endregion

            }
            catch (Exception x)
            {
                if (((App)Application.Current).sendreport)
                    ((App)Application.Current).Report("pFiles.OnNavigatedTo", x.Message, e.ToString());
            }
        }

        /// <summary>
        /// An entry counts as locked when its lock flag is set or its size text is ". . .". Every
        /// delete, rename, cut and upload path checks this first.
        /// </summary>
        private bool isFileLocked(string s, bool b)
        {
            return b || s.Equals(". . .");

        }


        /// <summary>
        /// Back closes an open overlay first, then moves up one directory. The page is left only
        /// when already at the top.
        /// </summary>
        protected override void OnBackKeyPress(CancelEventArgs args)
        {
            if (ImageView.isOpen || iBox.Visibility == Visibility.Visible)
            {
                HideDialogs();
                ApplicationBar.IsVisible = true;
                args.Cancel = true;
                return;
            }
            if (isoGoBack()) args.Cancel = true;
            else base.OnBackKeyPress(args);
        }

        #endregion

        #region Button Bar
        /// <summary>
        /// Going up pushes the directory being left onto ForwardStack, so barForward_Click can
        /// return to it.
        /// </summary>
        private void barUp_Click(object sender, EventArgs e)
        {
            if (isoBrowser.CanGoBack)
            {
                ForwardStack.Insert(0, root + isoBrowser.CurrentDirectory);
                isoBrowser.GoBack();
                AfterBrowse();
            }

        }
        /// <summary>
        /// Same as barUp_Click but returns whether it moved, so OnBackKeyPress knows whether to
        /// cancel the back navigation.
        /// </summary>
        private bool isoGoBack()
        {
            bool b = false;
            if (isoBrowser.CanGoBack)
            {
                ForwardStack.Insert(0, root + isoBrowser.CurrentDirectory);
                isoBrowser.GoBack();
                AfterBrowse(); b = true;
            }
            return b;
        }
        /// <summary>
        /// Deletes every checked, unlocked entry after a single confirmation. The entries are
        /// gathered first, so no prompt appears when nothing qualifies. Guarded directories of the
        /// app's downloader are skipped without a message, and the browser is refreshed once at the
        /// end, only if something was deleted.
        /// </summary>
        private void onDeleteSelected_Click(object sender, EventArgs e)
        {
            bool _deleted = false;
            if (lbFiles.Items.Count > 0)
            {
                List<isoFileInfo> ifl = new List<isoFileInfo>();

                foreach (isoFileInfo tfile in lbFiles.Items)
                {
                    if (tfile.selected && !isFileLocked(tfile.Size, tfile.isLocked))
                    {
                        ifl.Add(tfile);
                    }
                }
                if (ifl.Count > 0)
                {
                    if (MessageBox.Show("Are you sure to delete selected?", "Confirmation", MessageBoxButton.OKCancel) == MessageBoxResult.OK)
                    {
                        foreach (isoFileInfo tfile in ifl)
                        {
                            if (tfile.selected && !isFileLocked(tfile.Size, tfile.isLocked))
                            {
                                _deleted = true;
                                if (tfile.isFile)
                                    isoBrowser.DeleteFile(tfile.FilePath);
                                else
                                {
                                    if (!((App)Application.Current).downloader.isGuardedDirectory(tfile.FilePath))
                                        isoBrowser.RemoveDirectory(tfile.FilePath);
                                }

                            }
                        }
                        if (_deleted) isoBrowser.Refresh();
                    }
                }
                ifl.Clear();
            }

        }

        #endregion


        #region Dialogs

        /// <summary>
        /// Shows one overlay by id; each case does nothing if that overlay is already visible.
        /// </summary>
        private void ShowDialog(int id)
        {
            switch (id)
            {

                case DLG_IMGVIEW:
                    if (ImageView.Visibility != System.Windows.Visibility.Visible)
                    {
                        // The viewer gets its own bar, and the list stops taking taps so touches
                        // meant for the viewer don't reach the items beneath it.
                        ApplicationBar = BarLib;
                        lbFiles.IsHitTestVisible = false;
                        ImageView.Visibility = Visibility.Visible;
                        // The storyboard is a shared app resource retargeted to the viewer. Its
                        // Completed handler detaches itself, so handlers do not pile up across
                        // openings.
                        Storyboard sb = (Application.Current as App).Resources["SlideUpFadeIn"] as Storyboard;
                        Storyboard.SetTarget(sb, ImageView);
                        sb.Completed += new EventHandler(sb_Completed);
                        sb.Begin();

                    }
                    break;
                case DLG_INPUT:
                    if (iBox.Visibility != Visibility.Visible)
                    {
                        iBox.Visibility = Visibility.Visible;
                        // Preselects the name without its extension so typing replaces only the
                        // stem. For "photo.jpg" the last dot is at 5, so "photo" is selected; a
                        // name with no dot is selected in full.
                        int _index = iBox.txInput.Text.LastIndexOf('.');
                        if (_index != -1)
                            iBox.txInput.Select(0, _index);
                        else
                            iBox.txInput.SelectAll();

                        iBox.txInput.Focus();

                        // The bar is hidden while the input box is up; HideDialogs shows it again.
                        ApplicationBar.IsVisible = false;
                    }
                    break;



            }


        }
        private void sb_Completed(object sender, EventArgs e)
        {
            Storyboard sb = sender as Storyboard;
            sb.Completed -= sb_Completed;
            sb.Stop();
        }

        #endregion

        #region Image

        /// <summary>
        /// Hands the path and the list index to the viewer. The index is where GetImageFile starts
        /// its next search.
        /// </summary>
        private void LoadImageFromIso(string filename, int index)
        {
            ImageView.ImagePath = filename;
            ImageView.ImgIndex = index;


        }


        /// <summary>
        /// Finds the nearest image file after (next) or before the given list index, skipping
        /// directories and non-images. It returns false and leaves index unchanged when none is
        /// found. On success it sets image, updates _imageFile and moves index to the match.
        /// Example: with items [folder, a.jpg, b.txt, c.png], starting at 1, forward skips b.txt
        /// and returns c.png with index 3, while backward reaches only the folder and returns
        /// false.
        /// </summary>
        private bool GetImageFile(bool next, out string image, ref int index)
        {
            bool b = false;
            image = string.Empty;
            int i = index;


            #region forward

            if (next)
            {
                ++i;
                if (i >= lbFiles.Items.Count) return b;

                else
                {
                    for (; i < lbFiles.Items.Count; i++)
                    {
                        if (((isoFileInfo)lbFiles.Items[i]).isFile && Helper.isImage((lbFiles.Items[i] as isoFileInfo).FileName))
                        {
                            image = (lbFiles.Items[i] as isoFileInfo).FilePath;
                            _imageFile = (lbFiles.Items[i] as isoFileInfo).FilePath;
                            index = i;
                            b = true;
                            break;
                        }
                    }

                }
            }

            #endregion

            #region backward
            else
            {
                --i;
                if (i <= -1) return b;
                else
                {
                    for (; i > -1; i--)
                    {
                        if (((isoFileInfo)lbFiles.Items[i]).isFile && Helper.isImage((lbFiles.Items[i] as isoFileInfo).FileName))
                        {
                            image = (lbFiles.Items[i] as isoFileInfo).FilePath;
                            _imageFile = (lbFiles.Items[i] as isoFileInfo).FilePath;
                            index = i;
                            b = true;
                            break;
                        }
                    }


                }
            }
            #endregion

            return b;
        }
        #endregion

        #region EventHandlers

        private void lbFiles_DoubleTap(object sender, System.Windows.Input.GestureEventArgs e)
        {

            #region ImageFile
            // Reacts only to double taps that started on an item's text or image, so taps on other
            // parts of the item template are ignored.
            if (!(e.OriginalSource is TextBlock || e.OriginalSource is Image)) return;

            if (((sender as ListBox).SelectedItem != null))
            {
                var _item = (sender as ListBox).SelectedItem as isoFileInfo;
                if (!isFileLocked(_item.Size, _item.isLocked))
                {
                    if (_item.isFile)
                    {
                        if (Helper.isImage(_item.FileName))
                        {


                            _imageFile = _item.FilePath;


                            // The viewer gets the item's position in the list so it can step to
                            // neighbouring images from there.
                            LoadImageFromIso(_item.FilePath, (sender as ListBox).Items.IndexOf(_item));
                            ShowDialog(DLG_IMGVIEW);
                            return;

                        }
                        else
                            if (!(((App)Application.Current).Uploader.Working) && (Helper.isVideo(_item.FileName) || Helper.isAudio(_item.FileName)))
                            {
                                try
                                {
                                    player.Controls = MediaPlaybackControls.Stop;
                                    player.Media = new Uri(_item.FilePath, UriKind.RelativeOrAbsolute);
                                    player.Show();
                                }
                                catch (Exception x)
                                {
                                    MessageBox.Show(x.Message);
                                }
                            }

                    }
                    else
                        if (!_item.isFile)
                        {
                            // Entering a folder starts a new path, so any forward history is
                            // dropped.
                            ForwardStack.Clear();
                            isoBrowser.CurrentDirectory = _item.FilePath;
                            AfterBrowse();
                            return;

                        }
                }
                else MessageBox.Show("This file is uploading. Please wait.");
            }

            #endregion

        }

        /// <summary>
        /// Deletes the list's selected item after confirmation, using the StorageManager overloads
        /// that take the entry itself rather than its path.
        /// </summary>
        private void onDelete_Click(object sender, EventArgs e)
        {
            if ((lbFiles.SelectedItem != null) && !isFileLocked((lbFiles.SelectedItem as isoFileInfo).Size, (lbFiles.SelectedItem as isoFileInfo).isLocked))
            {
                if (MessageBox.Show(string.Format("Are you sure to delete {0}?", (lbFiles.SelectedItem as isoFileInfo).FileName), "Confirmation", MessageBoxButton.OKCancel) == MessageBoxResult.OK)
                {
                    if ((lbFiles.SelectedItem as isoFileInfo).isFile)
                        isoBrowser.DeleteFile(lbFiles.SelectedItem as isoFileInfo);
                    else
                        isoBrowser.DeleteDirectory(lbFiles.SelectedItem as isoFileInfo);


                }
            }

        }

        /// <summary>
        /// Takes the newest forward entry, removes it, and makes it the current directory.
        /// </summary>
        private void barForward_Click(object sender, EventArgs e)
        {
            if (ForwardStack.Count() > 0)
            {
                string _Path = ForwardStack[0];
                ForwardStack.Remove(ForwardStack[0]);
                isoBrowser.CurrentDirectory = _Path;
                AfterBrowse();
            }
        }
        /// <summary>
        /// Opens the input box for renaming. StrTag keeps the old path, BoolTag whether it is a
        /// file, and IntTag DLG_IMGVIEW sends the result to the rename branch of
        /// OnInputBoxDismissed.
        /// </summary>
        private void OnMenuRename_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if ((sender as MenuItem).DataContext != null)
            {
                var _item = (sender as MenuItem).DataContext as isoFileInfo;
                if (!isFileLocked(_item.Size, _item.isLocked))
                {
                    iBox.tlCaption.Text = "Rename file";
                    iBox.tltext.Text = "file name";
                    iBox.txInput.Text = _item.FileName;
                    iBox.StrTag = _item.FilePath;
                    iBox.BoolTag = _item.isFile;
                    iBox.IntTag = DLG_IMGVIEW;
                    ShowDialog(DLG_INPUT);
                }
            }

        }

        private void OnMenuDelete_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if ((sender as MenuItem).DataContext != null)
            {
                var _item = (sender as MenuItem).DataContext as isoFileInfo;
                if (!isFileLocked(_item.Size, _item.isLocked))
                {
                    if (MessageBox.Show(string.Format("Are you sure to delete {0}?", _item.FileName), "Confirmation", MessageBoxButton.OKCancel) == MessageBoxResult.OK)
                    {
                        if (_item.isFile)
                            isoBrowser.DeleteFile(_item);
                        else
                            isoBrowser.DeleteDirectory(_item);

                    }
                }
            }
        }
        #endregion

        #region Upload

        /// <summary>
        /// Queues one file with the uploader under the given route id and returns whether it was
        /// accepted; callers count only accepted files.
        /// </summary>
        private bool UploadFile(string location, int id)
        {
            return ((App)Application.Current).Uploader.AddTask(location, "", id);
        }

        /// <summary>
        /// Network is required. If the Wi-Fi-only setting is on, Wi-Fi must be available as well;
        /// if it is off, any network will do.
        /// </summary>
        private bool CanStart()
        {
            if (!((App)Application.Current).isNetworkAvailable) return false;
            bool _wchecked = ((App)Application.Current).settings.WifiChecked;
            if (!_wchecked) return true;
            return ((App)Application.Current).isWifiAvailable;

        }
        /// <summary>
        /// Without a session the user is sent to settings before anything is collected. Otherwise
        /// checked, unlocked files under maxsize are collected with route 0. Checked directories
        /// and oversize files only add warning lines, and the remaining files are still queued.
        /// </summary>
        private void onSkyDrive_Click(object sender, EventArgs e)
        {
            if (((App)Application.Current).Uploader.Session == null)
            {
                NavigationService.Navigate(new Uri(@"/Settings.xaml", UriKind.RelativeOrAbsolute));
                return;
            }
            selected.Clear();
            bool _dir = false;
            bool _biggerSize = false;
            if (lbFiles.Items.Count > 0)
            {

                foreach (isoFileInfo tfile in lbFiles.Items)
                {
                    if (tfile.selected && tfile.isFile && !isFileLocked(tfile.Size, tfile.isLocked))
                    {
                        // Files at or above maxsize are left out and only flagged; continue skips
                        // the directory check below, since this entry is a file.
                        if (tfile.iSize < maxsize) selected.Add(new TempItem { stag = tfile.FilePath, itag = 0 });
                        else _biggerSize = true;
                        continue;
                    }

                    if (tfile.selected && !tfile.isFile) _dir = true;
                }
            }
            if (selected.Count > 0)
            {
                string s = _dir ? "You can't upload directory\r\n" : string.Empty;
                s += _biggerSize ? "Some files size more than 50 MB" : string.Empty;
                if (!string.IsNullOrEmpty(s))
                    MessageBox.Show(s);
                if (CanStart())
                {

                    // The session is checked again here; if it is null, the user is sent to
                    // settings while selected keeps the collected files.
                    if (((App)Application.Current).Uploader.Session == null)
                    {
                        NavigationService.Navigate(new Uri(@"/Settings.xaml", UriKind.RelativeOrAbsolute));
                        return;
                    }
                    else
                    {
                        int _added = 0;
                        foreach (var _t in selected)
                        {
                            if (UploadFile(_t.stag, _t.itag)) _added++;
                        }
                        selected.Clear();
                        MessageBox.Show(string.Format("Uploading: {0}", _added));
                        foreach (isoFileInfo tfile in lbFiles.Items)
                        {
                            if (tfile.selected) tfile.selected = false;
                        }
                    }
                }
                else
                {
                    MessageBox.Show("No Network");
                    return;
                }
            }
            else
            {
                MessageBox.Show("Please select file(s)");
            }


        }




        /// <summary>
        /// Called with an uploaded file's path. It clears the progress display, checkmark and lock
        /// on every list entry whose path matches, ignoring case. A size of -1 is replaced by the
        /// uploader's reported size.
        /// </summary>
        private void OnUploadItemComplete(string id)
        {
            if (lbFiles.Items.Count > 0)
            {
                foreach (isoFileInfo tfile in lbFiles.Items)
                {
                    if (tfile.FilePath.Equals(id, StringComparison.OrdinalIgnoreCase))
                    {
                        tfile.Progress = 0;
                        tfile.PgsVisible = Visibility.Collapsed;
                        tfile.selected = false;
                        tfile.isLocked = false;
                        if (tfile.iSize == -1) tfile.iSize = ((App)Application.Current).Uploader.Size;

                    }
                }
            }
        }

        /// <summary>
        /// Marks matching entries as locked while they upload, which blocks delete, rename and cut
        /// through isFileLocked, and shows their progress.
        /// </summary>
        private void OnUploadItemProgress(string id, int progress)
        {
            if (lbFiles.Items.Count > 0)
            {
                foreach (isoFileInfo tfile in lbFiles.Items)
                {
                    if (tfile.FilePath.Equals(id, StringComparison.OrdinalIgnoreCase))
                    {
                        tfile.isLocked = true;
                        tfile.Progress = progress;
                        tfile.PgsVisible = Visibility.Visible;
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// Deletes the image currently in the viewer, then shows a neighbouring image or closes the
        /// viewer if none remains. An index outside the list aborts before any prompt.
        /// </summary>
        private void OnDeleteImage_Click(object sender, EventArgs e)
        {
            if (ImageView.ImgIndex == -1 || (ImageView.ImgIndex >= lbFiles.Items.Count)) return;

            int _fileIndex = ImageView.ImgIndex;
            if (MessageBox.Show(string.Format("Are you sure to delete {0}?", (lbFiles.Items[_fileIndex] as isoFileInfo).FileName), "Confirmation", MessageBoxButton.OKCancel) == MessageBoxResult.OK)
            {
                isoBrowser.DeleteFile((lbFiles.Items[_fileIndex] as isoFileInfo));
                string image;
                // next starts one below the deleted slot because GetImageFile increments before
                // searching, so the forward search begins at _fileIndex. If the deletion removed
                // the entry from the list, that slot now holds the following entry. previous
                // starts at _fileIndex, so the backward search begins at _fileIndex - 1.
                int next = _fileIndex - 1, previous = _fileIndex;
                if (GetImageFile(true, out image, ref next)) { LoadImageFromIso(image, next); return; }
                if (GetImageFile(false, out image, ref previous)) { LoadImageFromIso(image, previous); return; }
                HideDialogs();
            }
        }

        private void onUploading_Click(object sender, EventArgs e)
        {
            NavigationService.Navigate(new Uri(@"/Uploading.xaml", UriKind.RelativeOrAbsolute));
        }

        private void onBrowser_Click(object sender, EventArgs e)
        {
            NavigationService.Navigate(new Uri(@"/BrowserPage.xaml", UriKind.RelativeOrAbsolute));
        }

        /// <summary>
        /// Cuts the checked entries; on failure it asks for a selection and appends the browser's
        /// error text when there is one.
        /// </summary>
        private void onCutSelected_Click(object sender, EventArgs e)
        {
            string _e;
            if (!isoBrowser.Cut(out _e)) MessageBox.Show(string.Format("Please select files{0}", string.IsNullOrEmpty(_e) ? string.Empty : "\r\n" + _e));
        }
        /// <summary>
        /// Pastes only when the browser has something to paste, then syncs the paste button (index
        /// 2) with the new CanPaste.
        /// </summary>
        private void onPaste_Click(object sender, EventArgs e)
        {
            if (isoBrowser.CanPaste && isoBrowser.Paste()) isoBrowser.Refresh();
            (ApplicationBar.Buttons[2] as ApplicationBarIconButton).IsEnabled = isoBrowser.CanPaste;
        }
        /// <summary>
        /// Opens the input box with the default name "folder". IntTag DLG_INPUT sends the result to
        /// the directory-creation branch of OnInputBoxDismissed.
        /// </summary>
        private void onCreateDirectory_Click(object sender, EventArgs e)
        {
            iBox.tlCaption.Text = "Create Directory";
            iBox.tltext.Text = "directory name";
            iBox.txInput.Text = "folder";
            iBox.IntTag = DLG_INPUT;
            ShowDialog(DLG_INPUT);
        }

        /// <summary>
        /// Must follow every directory change. Menu item 2 is enabled only at the top level, where
        /// CanGoBack is false, and the paste button follows CanPaste.
        /// </summary>
        private void AfterBrowse()
        {
            ApplicationTitle.Text = isoBrowser.CurrentDirectory;
            (ApplicationBar.MenuItems[2] as ApplicationBarMenuItem).IsEnabled = !isoBrowser.CanGoBack;
            (ApplicationBar.Buttons[2] as ApplicationBarIconButton).IsEnabled = isoBrowser.CanPaste;
            checkall = false;
        }

        /// <summary>
        /// A cancelled box just closes. Otherwise IntTag chooses between rename and directory
        /// creation. When the name already exists, a message is shown and the box stays open with
        /// focus on the text.
        /// </summary>
        private void OnInputBoxDismissed(object sender, CancelEventArgs e)
        {
            if (e.Cancel)
            {
                HideDialogs();
                return;
            }
            switch (iBox.IntTag)
            {
                case DLG_IMGVIEW:
                    string _newname = iBox.txInput.Text;
                    // The clash check looks in the directory of the old path, so a rename never
                    // moves an entry to another folder.
                    if (!Helper.FileExists(Helper.BuildPath(Path.GetDirectoryName(iBox.StrTag), _newname)))
                    {
                        // Files are renamed directly. Directories are renamed only if the
                        // downloader does not guard them, but the box still closes and the list
                        // refreshes either way.
                        if (iBox.BoolTag)
                            isoBrowser.Rename(iBox.StrTag, _newname);
                        else
                            if (!((App)Application.Current).downloader.isGuardedDirectory(iBox.StrTag))
                                isoBrowser.RenameDirectory(iBox.StrTag, _newname);

                        HideDialogs();
                        isoBrowser.Refresh();
                    }
                    else
                    {
                        MessageBox.Show("File alredy exists");
                        iBox.txInput.Focus();
                    }

                    break;

                case DLG_INPUT:
                    string _dirname = iBox.txInput.Text;
                    if (!isoBrowser.DirectoryExists(_dirname))
                    {
                        isoBrowser.MakeDirectory(_dirname);
                        HideDialogs();
                        isoBrowser.Refresh();
                    }
                    else
                    {
                        MessageBox.Show("Directory alredy exists");
                        iBox.txInput.Focus();
                    }
                    break;
            }
        }

        /// <summary>
        /// Flips checkall and applies it to every entry, so repeated presses alternate between
        /// selecting all and clearing all.
        /// </summary>
        private void onSelectAll_Click(object sender, EventArgs e)
        {
            if (lbFiles.Items.Count > 0)
            {
                checkall = !checkall;
                foreach (isoFileInfo tfile in lbFiles.Items)
                {
                    tfile.selected = checkall;
                }

            }
        }

        /// <summary>
        /// Queues checked, unlocked files with route 1, leaving out files at or above maxsize
        /// without any message. If the uploader has no DropBox token, it navigates to the DropBox
        /// page and keeps selected for the "upload" return path in OnNavigatedTo.
        /// </summary>
        private void onDropBox_Click(object sender, EventArgs e)
        {
            bool _dir = false;
            selected.Clear();
            if (lbFiles.Items.Count > 0)
            {
                foreach (isoFileInfo tfile in lbFiles.Items)
                {
                    if (tfile.selected && tfile.isFile && !isFileLocked(tfile.Size, tfile.isLocked))
                    {
                        if (tfile.iSize < maxsize) selected.Add(new TempItem { stag = tfile.FilePath, itag = 1 });
                        continue;
                    }

                    if (tfile.selected && !tfile.isFile) _dir = true;
                }
            }
            if (selected.Count > 0)
            {
                if (_dir) MessageBox.Show("You can't upload directory");
                if (CanStart())
                {
                    if (((App)Application.Current).Uploader.DropBoxToken == null)
                    {
                        NavigationService.Navigate(new Uri(@"/DropBox.xaml", UriKind.RelativeOrAbsolute));
                        return;
                    }
                    else
                    {
                        int _added = 0;
                        foreach (var _t in selected)
                        {
                            if (UploadFile(_t.stag, _t.itag)) _added++;
                        }
                        selected.Clear();
                        MessageBox.Show(string.Format("Uploading: {0}", _added));
                        foreach (isoFileInfo tfile in lbFiles.Items)
                        {
                            if (tfile.selected) tfile.selected = false;
                        }
                    }
                }
                else
                {
                    MessageBox.Show("No Network");
                    return;
                }
            }
            else
            {
                MessageBox.Show("Please select file(s)");
            }
        }

        /// <summary>
        /// Cuts a single file from its context menu; directories are refused with a message.
        /// </summary>
        private void OnMenuCut_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if ((sender as MenuItem).DataContext != null)
            {
                var _item = (sender as MenuItem).DataContext as isoFileInfo;
                if (!isFileLocked(_item.Size, _item.isLocked))
                {
                    if (_item.isFile)
                        isoBrowser.SingleCut(_item.FilePath);
                    else
                        MessageBox.Show("You can't cut directory");
                }
            }
        }

        /// <summary>
        /// A label containing "(" is the configure state set by CheckSyncServer. In that case it
        /// shows setup instructions and opens settings with the "pcsettings" state flag instead of
        /// uploading.
        /// </summary>
        private void onSyncPC_Click(object sender, EventArgs e)
        {
            if ((sender as ApplicationBarMenuItem).Text.Contains("("))
            {
                if (MessageBox.Show("First you need to install desktop receiver on your PC\r\n\r\n***** http://receiver.example/pc-upload *****\r\n\r\nAfter that, you need to connect your phone to your computer. (It will take just a couple of minutes.)\r\n\r\nPress OK to configure connection", "Confirmation", MessageBoxButton.OK) == MessageBoxResult.OK)
                {
                    PhoneApplicationService.Current.State["pcsettings"] = "1";
                    NavigationService.Navigate(new Uri(@"/Settings.xaml", UriKind.RelativeOrAbsolute));
                }
                return;
            }
            // Collects checked, unlocked files with route 2. Unlike the other upload targets, no
            // size limit is applied here.
            bool _dir = false;
            selected.Clear();
            if (lbFiles.Items.Count > 0)
            {
                foreach (isoFileInfo tfile in lbFiles.Items)
                {
                    if (tfile.selected && tfile.isFile && !isFileLocked(tfile.Size, tfile.isLocked))
                    {
                        selected.Add(new TempItem { stag = tfile.FilePath, itag = 2 });
                        continue;
                    }

                    if (tfile.selected && !tfile.isFile) _dir = true;
                }
            }
            if (selected.Count > 0)
            {
                if (_dir) MessageBox.Show("You can't upload directory");
                if (CanStart())
                {
                    // An empty SyncServer means the last probe did not succeed. The collected
                    // files stay in selected while it navigates away.
                    if (string.IsNullOrEmpty(((App)Application.Current).Uploader.SyncServer))
                    {
                        NavigationService.Navigate(new Uri(@"/DropBox.xaml", UriKind.RelativeOrAbsolute));
                        return;
                    }
                    else
                    {
                        int _added = 0;
                        foreach (var _t in selected)
                        {
                            if (UploadFile(_t.stag, _t.itag)) _added++;
                        }
                        selected.Clear();
                        MessageBox.Show(string.Format("Uploading: {0}", _added));
                        foreach (isoFileInfo tfile in lbFiles.Items)
                        {
                            if (tfile.selected) tfile.selected = false;
                        }
                        checkall = false;
                    }
                }
                else
                {
                    MessageBox.Show("No Network");
                    return;
                }
            }
            else
            {
                MessageBox.Show("Please select file(s)");
            }
        }
    }
}
