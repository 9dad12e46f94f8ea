/*
 * Runs a tabbed web browser page: each tab is a BrowserTab child of BrowserHost, and only the
 * current tab is visible and wired to the page's navigating, navigated and load-completed
 * callbacks. The address box is an autocomplete box whose drop-down merges history entries with
 * Google suggestions fetched as the user types. Navigation to a downloadable file is caught,
 * either by its path extension before loading or by a HEAD request's content type, and a file name
 * prompt then hands the link to the app's downloader. Overlay dialogs for the file name, a new
 * favorite and the tab list hide the application bar and block address-box selection until
 * dismissed. Tabs are saved to a file when the page is left and restored in the constructor, and
 * restored tabs load their address only when first shown.
 */
using System;
using System.Linq;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Input;
using System.IO;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Microsoft.Xna.Framework.Media;
using System.IO.IsolatedStorage;
using LANDAVEL.Controls;

namespace LANDAVEL
{
    public partial class BrowserPage : PhoneApplicationPage
    {
        /// <summary>
        /// Upper limit on tabs opened from the tab list; the list's add button is hidden once this
        /// many tabs exist.
        /// </summary>
        private const int MaxTabs = 4;
        /// <summary>
        /// Suggestion endpoint; the escaped typed text is appended, and the reply is scanned for
        /// suggestion data attributes.
        /// </summary>
        private const string GoogleQuery = "http://google.com/complete/search?output=toolbar&q=";
        private const string GoogleSearch = " http://www.google.com/search?q=";
        /// <summary>
        /// File in which SaveTabs writes each tab's address and title, read back by LoadTabs when
        /// the page is built.
        /// </summary>
        const string TabFile = "LastTabs.xml";
        /// <summary>
        /// Holds the suggested or typed file name for the save prompt; it is cleared when the
        /// prompt is cancelled.
        /// </summary>
        private string filename;
        /// <summary>
        /// Ids passed to ShowDialog to choose which overlay to open.
        /// </summary>
        private const int ID_INPUTBOX = 10;
        private const int ID_ADDFAVORITESBOX = 2;
        private const int ID_FAVORITESLISTBOX = 3;
        private const int ID_TABLISTBOX = 4;
        /// <summary>
        /// False while an overlay dialog is open, so focusing the address box then does not select
        /// all of its text.
        /// </summary>
        private bool canFocus = true;
        /// <summary>
        /// True while a suggestion request is in flight, so typing does not start a second request;
        /// the completion handlers reset it.
        /// </summary>
        private bool inSuggest = false;
        private bool isManual = false;
        /// <summary>
        /// Tracks whether the address box has focus; the drop-down may only open, and a picked
        /// suggestion only navigates, while it is true.
        /// </summary>
        private bool AddrFocused = false;
        /// <summary>
        /// Set when a suggestion was picked, so closing the drop-down afterwards moves focus off
        /// the address box.
        /// </summary>
        private bool BoxChanged = false;
        /// <summary>
        /// Index into browsers of the visible tab; ShowTab is the only method shown that sets it.
        /// </summary>
        private int currentIndex = 0;
        /// <summary>
        /// Tab controls in display order; each is also a child of BrowserHost, and the two must be
        /// added and removed together.
        /// </summary>
        private ObservableCollection<BrowserTab> browsers;
        /// <summary>
        /// Snapshot of the tabs, built by GetPreviewList for the tab list dialog; DeleteTab removes
        /// by the same index, so its order must match browsers.
        /// </summary>
        private ObservableCollection<BookmarkItem> Pages;
        /// <summary>
        /// Title reported by the last completed load of the current tab; it is cleared on tab
        /// switches and new navigations.
        /// </summary>
        private string docTitle = string.Empty;

        /// <summary>
        /// Inner text box of the address autocomplete box, found once from the visual tree and then
        /// cached.
        /// </summary>
        TextBox textBox;

        /// <summary>
        /// Prefers the title from the last completed load, and falls back to the current tab's own
        /// Title when none is set; it returns an empty string if currentIndex is out of range.
        /// </summary>
        private string DocumentTitle()
        {
            string s = "";
            if (!string.IsNullOrEmpty(docTitle))
                s = docTitle;
            else
                if (currentIndex < browsers.Count)
                    s = browsers[currentIndex].Title;
            return s;
        }

        public BrowserPage()
        {
            InitializeComponent();

            // Before any navigation the nav button shows the forward arrow.
            SetNavImage("/Images/appbar.next.rest.png");

            // Suggestions are filtered by SearchLink, which matches typed text against both link
            // and title.
            tbxAddress.ItemFilter = SearchLink;

            browsers = new ObservableCollection<BrowserTab>();
            Pages = new ObservableCollection<BookmarkItem>();

            tbxAddress.ItemsSource = null;

            // Restored tabs come first; ShowTab(0) then makes the first one current, or creates a
            // blank tab when the file gave none.
            LoadTabs(TabFile);
            ShowTab(0);
            SetTabBtnImage(1);

            // Keeps the tab list overlay as tall as the page; in portrait below 768 it adds 40 to
            // cover the space left by the hidden application bar.
            OrientationChanged += ((object s, OrientationChangedEventArgs e) =>
            {
                iView.Height = base.ActualHeight;
                if (((e.Orientation == PageOrientation.PortraitDown) ||
                    (e.Orientation == PageOrientation.PortraitUp)) &&
                    (iView.Height < 768))
                    iView.Height = iView.Height + 40;
            });
        }

        /// <summary>
        /// Makes the tab at index current, creating one new blank tab when index equals the count,
        /// e.g. index 2 with 2 tabs adds a third. The callbacks are moved to the current tab only,
        /// so background tabs cannot change the address box or buttons.
        /// </summary>
        private void ShowTab(int index)
        {
            currentIndex = index;
            if (browsers.Count < index + 1)
            {
                BrowserTab newtab = new BrowserTab();
                browsers.Add(newtab);
                BrowserHost.Children.Add(newtab);
            }

            // The address box shows the tab's stored location, or empty for a blank tab.
            tbxAddress.Text = browsers[currentIndex].Location ?? "";

            // The nav button shows the stop icon while this tab is loading and the refresh icon
            // otherwise.
            if (browsers[currentIndex].Navigating)
                SetNavImage("/Images/appbar.close.rest.png");
            else
                SetNavImage("/Images/appbar.sync.rest.png");

            for (int i = 0; i < browsers.Count(); i++)
            {
                if (browsers[i] != null)
                {
                    if (i == currentIndex)
                    {
                        browsers[i].On_LoadCompleted = Browser_LoadCompleted;
                        browsers[i].On_Navigated = Browser_Navigated;
                        browsers[i].On_Navigating = Browser_Navigating;
                        browsers[i].Visibility = Visibility.Visible;
                    }
                    else
                    {
                        browsers[i].On_LoadCompleted = null;
                        browsers[i].On_Navigated = null;
                        browsers[i].On_Navigating = null;
                        browsers[i].Visibility = Visibility.Collapsed;
                    }
                }
            }

            // A tab restored from the file has a Location but no loaded Source, so it is navigated
            // here the first time it is shown.
            if (browsers[currentIndex].Browser.Source == null && !string.IsNullOrEmpty(browsers[currentIndex].Location))
            {
                browsers[currentIndex].Navigate(browsers[currentIndex].Location);
            }

            // Clearing docTitle makes DocumentTitle use the tab's own title until the next load
            // completes.
            docTitle = string.Empty;
            SetButtonsStatus();
        }

        /// <summary>
        /// Application bar buttons 0 and 3 follow the current tab's back and forward history.
        /// </summary>
        private void SetButtonsStatus()
        {
            (ApplicationBar.Buttons[0] as ApplicationBarIconButton).IsEnabled = browsers[currentIndex].CanGoBack;
            (ApplicationBar.Buttons[3] as ApplicationBarIconButton).IsEnabled = browsers[currentIndex].CanGoForward;
        }

        /// <summary>
        /// Rebuilds Pages with one entry per tab in tab order; a tab with no location is listed as
        /// "blank".
        /// </summary>
        private void GetPreviewList()
        {
            Pages.Clear();
            for (int i = 0; i < browsers.Count; i++)
                Pages.Add(new BookmarkItem(string.IsNullOrEmpty(browsers[i].Location) ? "blank" : browsers[i].Location, browsers[i].Title, 0));
        }

        /// <summary>
        /// Filter for the address box: an item matches when its link or title contains the typed
        /// text, ignoring case; a null item never matches.
        /// </summary>
        private bool SearchLink(string search, object value)
        {
            if (value != null)
            {
                string strSearch = search.ToLower();
                if ((((value as BookmarkItem).Link.ToLower().Contains(strSearch)) 
                    ||
                    ((value as BookmarkItem).Title.ToLower().Contains(strSearch))
                    ))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Opens one overlay by id unless it is already visible. Any overlay that opens hides the
        /// application bar and sets canFocus to false; the dismiss handlers and OnBackKeyPress undo
        /// both.
        /// </summary>
        private void ShowDialog(int id)
        {
            bool bShow = false;
            switch (id)
            {
                case ID_INPUTBOX:
                    if (iBox.Visibility != Visibility.Visible)
                    {
                        iBox.Visibility = Visibility.Visible;
                        iBox.txInput.SelectAll();
                        bShow = true;
                    }
                    break;
                // The favorites editor slides in using the app's shared SlideUpFadeIn storyboard,
                // retargeted to this control.
                case ID_ADDFAVORITESBOX:
                    if (favEdit.Visibility != Visibility.Visible)
                        {
                        favEdit.Visibility = Visibility.Visible;
                        Storyboard sb = (Application.Current as App).Resources["SlideUpFadeIn"] as Storyboard;
                        bShow = true;
                        Storyboard.SetTarget(sb, favEdit);
                        // A handler is added on each showing of the shared storyboard resource;
                        // sb_Completed removes it again.
                        sb.Completed += new EventHandler(sb_Completed);
                        sb.Begin();
                        }
                    break;
                // The tab list is filled from a fresh snapshot, and IntTag is set to -1 so that
                // dismissing without a choice switches nothing.
                case ID_TABLISTBOX:
                    if (iView.Visibility != Visibility.Visible)
                        {
                        GetPreviewList();
                        iView.btnAdd.Visibility = (Pages.Count < MaxTabs) ? Visibility.Visible : Visibility.Collapsed;
                        iView.lbTabs.ItemsSource = Pages;
                        iView.IntTag = -1;
                        iView.Height = this.ActualHeight;
                        // In portrait the overlay gets 72 more than the page height to cover the
                        // hidden application bar.
                        if ((base.Orientation == PageOrientation.PortraitDown) || (base.Orientation == PageOrientation.PortraitUp))
                            iView.Height = iView.Height + 72;
                        iView.Visibility = Visibility.Visible;
                        bShow = true;
                        Storyboard sb = (Application.Current as App).Resources["SlideUpFadeIn"] as Storyboard;
                        Storyboard.SetTarget(sb, iView);
                        sb.Completed += new EventHandler(sb_Completed);
                        sb.Begin();
                    }
                    break;
            }

            if (bShow)
            {
                canFocus = false;
                ApplicationBar.IsVisible = false;
            }
        }

        /// <summary>
        /// Runs when a dialog's slide-in ends: it detaches itself from the shared storyboard and
        /// stops it, then puts the cursor in the favorite's title with its text selected. Failures
        /// are reported only when the app's sendreport flag is on.
        /// </summary>
        void sb_Completed(object sender, EventArgs e)
        {
            try
            {
                Storyboard sb = sender as Storyboard;
                sb.Completed -= sb_Completed;
                sb.Stop();
            }
            catch (Exception exp)
            {
                if ((Application.Current as App).sendreport)
                    (Application.Current as App).Report("BrowserPage.sb_Completed", exp.Message, e.ToString());
            }

            if (favEdit.Visibility == Visibility.Visible)
                {
                favEdit.tbTitle.SelectAll();
                favEdit.tbTitle.Focus();
                }
        }

        /// <summary>
        /// Collapses all three overlays without restoring the application bar or canFocus; callers
        /// do that themselves.
        /// </summary>
        private void HideDialogs()
        {
            try
            {
                if (iView != null)
                {
                    iView.Visibility = Visibility.Collapsed;
                }
                if (favEdit != null)
                {
                    favEdit.Visibility = Visibility.Collapsed;
                }
                if (iBox != null)
                {
                    iBox.Visibility = Visibility.Collapsed;
                }
            }
            catch (Exception exp)
            {
                if ((Application.Current as App).sendreport)
                    (Application.Current as App).Report("BrowserPage.HideDialogs", exp.Message, "");
            }
        }

        /// <summary>
        /// Leaving the page saves the open tabs, so they are restored the next time the page is
        /// built.
        /// </summary>
        protected override void OnNavigatedFrom(System.Windows.Navigation.NavigationEventArgs e)
        {
            HideDialogs();
            SaveTabs(TabFile);
        }

        protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
        {
            try
            {
                base.OnNavigatedTo(e);
                HideDialogs();

                // The update key is removed from the shared state without being read.
                if (PhoneApplicationService.Current.State.ContainsKey("update"))
                    PhoneApplicationService.Current.State.Remove("update");

                // A link left in the shared state under "bookmark" is opened once in the current
                // tab, and removed first so that a later return does not open it again.
                if (PhoneApplicationService.Current.State.ContainsKey("bookmark"))
                {
                    string link = (PhoneApplicationService.Current.State["bookmark"]).ToString();
                    PhoneApplicationService.Current.State.Remove("bookmark");
                    DoNavigate(link);
                }

                if (ApplicationBar != null && ApplicationBar.IsVisible == false)
                    ApplicationBar.IsVisible = true;

                // The tab button icon is refreshed to match the current tab count.
                SetTabBtnImage(browsers.Count);
            }
            catch (Exception exp)
            {
                if ((Application.Current as App).sendreport)
                    (Application.Current as App).Report("BrowserPage.OnNavigatedTo", exp.Message, e.ToString());
            }
        }

        /// <summary>
        /// With an overlay open, Back only closes it and stays on the page. Otherwise, unless
        /// BrowseBack handles it, every tab is stopped and the back navigation goes ahead.
        /// </summary>
        protected override void OnBackKeyPress(System.ComponentModel.CancelEventArgs args)
        {
            if ((iView.Visibility == Visibility.Visible) ||
                 (favEdit.Visibility == Visibility.Visible) ||
                 (iBox.Visibility == Visibility.Visible))
            {
                args.Cancel = true;
                HideDialogs();
                this.ApplicationBar.IsVisible = true;
                canFocus = true;
            }
            else
            {
                    if (BrowseBack())
                        args.Cancel = true;
                    else

                        for (int i = 0; i < browsers.Count(); i++)
                            if (browsers[i] != null)
                                browsers[i].Stop();
            }
        }

        /// <summary>
        /// Handles the file name prompt. On accept, the typed name is made unique in the
        /// downloader's default save folder and a download task is queued for the link held in
        /// StrTag. Either way the prompt closes and the application bar comes back.
        /// </summary>
        private void OnInputBoxDismissed(object sender, CancelEventArgs args)
        {
            canFocus = true;
            bool bHide = false;
            if (args.Cancel == true)
            {
                filename = "";
                bHide = true;
            }
            else
            {
                bHide = true;
                filename = (sender as InputBox).txInput.Text;
                string file = Helper.GetUniqueFileName((App.Current as App).downloader.GetDefSaveDir(), filename, Helper.GetFileExt(filename));
                (Application.Current as App).downloader.AddTask((sender as InputBox).StrTag, file);
            }

            if (bHide)
            {
                iBox.Visibility = Visibility.Collapsed;
                this.ApplicationBar.IsVisible = true;
            }
        }

        /// <summary>
        /// Closes the favorites editor and, unless it was cancelled, stores the edited link and
        /// title through the downloader's BookmarkAdd.
        /// </summary>
        private void OnAddFavoritesBoxDismissed(object sender, CancelEventArgs args)
        {
            favEdit.Visibility = Visibility.Collapsed;
            canFocus = true;
            if (args.Cancel == false)
            {
                (Application.Current as App).downloader.BookmarkAdd((sender as BookmarksEdit).tbLink.Text, (sender as BookmarksEdit).tbTitle.Text);
            }
            this.ApplicationBar.IsVisible = true;
        }

        private void OnFavoritesBoxDismissed(object sender, CancelEventArgs args)
        {
            canFocus = true;
            this.ApplicationBar.IsVisible = true;
        }

        /// <summary>
        /// Removes the tab at index from the host, browsers and Pages together, then picks a new
        /// current tab. It returns true when no entries are left, so the caller closes the tab
        /// list. An index out of range changes nothing and returns false.
        /// </summary>
        private bool DeleteTab(int index)
        {
            bool bHideDialog = false;
            
            if ((index > -1) && (index < browsers.Count))
            {
                BrowserHost.Children.Remove(browsers[index]);
                browsers.Remove(browsers[index]);
                Pages.RemoveAt(index);
                bHideDialog = (Pages.Count == 0);

                // The current tab keeps its place: e.g. deleting index 0 while 2 was current makes
                // 1 current. If the current tab or an earlier one is removed, the index steps back
                // one and is clamped to the valid range. With no tabs left it is 0, and ShowTab(0)
                // creates a new blank tab.
                int i = (index > currentIndex) ? currentIndex : currentIndex - 1;
                i = (i < browsers.Count) ? i : browsers.Count - 1;
                i = (i > -1) ? i : 0;
                ShowTab(i);
            }

            return bHideDialog;
        }

        /// <summary>
        /// IntTag holds the tab list's result: on cancel it is the tab to delete, and the list
        /// stays open to show what remains. Otherwise -100 means open a new tab, -1 means no
        /// choice, and any other value is the tab index to show.
        /// </summary>
        private void OnTabsDialogDismissed(object sender, CancelEventArgs args)
        {
            bool bClose = false, bNextTab = false;

            if (args.Cancel == true)
            {
                bClose = DeleteTab(iView.IntTag);
                this.Focus();
            }
            else
            {
                bClose = true;
                Pages.Clear();

                if (iView.IntTag == -100)
                {
                    // A new tab is created only below MaxTabs; it gets focus in the address box
                    // once the list closes.
                    if (browsers.Count < MaxTabs)
                    {
                        ShowTab(browsers.Count);
                        bNextTab = true;
                    }
                }
                else
                    if(iView.IntTag != -1)
                        ShowTab(iView.IntTag);
            }

            if (bClose)
            {
                iView.Visibility = Visibility.Collapsed;
                this.canFocus = true;
                this.ApplicationBar.IsVisible = true;
                if (bNextTab)
                    tbxAddress.Focus();
            }
            else
            {
                // With the list still open after a delete, the add button reappears once the count
                // falls below MaxTabs.
                iView.btnAdd.Visibility = (Pages.Count < MaxTabs) ? Visibility.Visible : Visibility.Collapsed;
            }
            
            SetTabBtnImage(browsers.Count);
        }

        private void SetNavImage(string image)
        {
            ImageBrush ic = new System.Windows.Media.ImageBrush();
            System.Uri resourceUri = new System.Uri(image, UriKind.RelativeOrAbsolute);
            ic.ImageSource = new
            System.Windows.Media.Imaging.BitmapImage(resourceUri);
            ic.Stretch = System.Windows.Media.Stretch.None;
            btnNavigate.Content = ic;            
        }

        /// <summary>
        /// Picks the tab button icon by tab count, e.g. 3 tabs gives "/Images/appbar.page.3.png".
        /// </summary>
        private void SetTabBtnImage(int count)
        {
            string strImage = string.Format("/Images/appbar.page.{0}.png", count);
            ImageBrush ic = new System.Windows.Media.ImageBrush();
            System.Uri resourceUri = new System.Uri(strImage, UriKind.RelativeOrAbsolute);
            ic.ImageSource = new
            System.Windows.Media.Imaging.BitmapImage(resourceUri);
            ic.Stretch = System.Windows.Media.Stretch.None;
            btnAdvanced.Content = ic;
        }

        private bool DomainIsSupported(string dom)
        {
            return false;
        }

        /// <summary>
        /// Opens the save prompt with the file name from the path, keeping the full link in StrTag
        /// for OnInputBoxDismissed; it does nothing if the prompt is already open.
        /// </summary>
        private void TaskHandler(string link, string path)
        {
            if (iBox.Visibility != Visibility.Visible)
            {
                filename = Path.GetFileName(path);
                iBox.tlCaption.Text = "Save file";
                iBox.tltext.Text = "file name";
                iBox.txInput.Text = filename;
                iBox.StrTag = link;
                ShowDialog(ID_INPUTBOX);
            }
        }

        /// <summary>
        /// Sends a HEAD request, without following redirects, to learn the address's content type
        /// while the page loads. A non-text type stops the tab on the UI thread and opens the save
        /// prompt. Any request failure is ignored.
        /// </summary>
        private void GetContentType(Uri u)
        {
            if (u.AbsoluteUri.Contains("://") == false) return;
            HttpWebRequest myReq
            = (HttpWebRequest)HttpWebRequest.Create(u);
            myReq.Method = "HEAD";
            myReq.AllowAutoRedirect = false;
            myReq.BeginGetResponse(new AsyncCallback((IAsyncResult result) =>
                    {
                        HttpWebRequest req = (HttpWebRequest)result.AsyncState;
                        try
                        {
                            // This callback runs off the UI thread, so all control access below
                            // goes through the dispatcher.
                            HttpWebResponse response = (HttpWebResponse)req.EndGetResponse(result);
                            string contentType = response.ContentType;
                            response.Close();
                            if (!String.IsNullOrEmpty(contentType))
                                if (!contentType.StartsWith("text/", StringComparison.OrdinalIgnoreCase))
                                    {
                                    Deployment.Current.Dispatcher.BeginInvoke(() =>
                                        {
                                        DoStop();
                                        // The suggested name is the major type plus the mapped
                                        // extension, e.g. "application/pdf" mapped to ".pdf" gives
                                        // "application.pdf"; with no mapped extension no prompt is
                                        // shown.
                                        string strExt = Helper.GetExtByContentType(contentType);
                                        if (!string.IsNullOrEmpty(strExt))
                                            {
                                            string[] Parameters = contentType.Split('/');                                            
                                            string path = Parameters[0] + strExt;
                                            if (iBox.Visibility != Visibility.Visible)
                                                {
                                                iBox.tlCaption.Text = "Save file";
                                                iBox.tltext.Text = "file name";
                                                iBox.txInput.Text = path;
                                                iBox.StrTag = u.AbsoluteUri;
                                                ShowDialog(ID_INPUTBOX);
                                                }
                                            }

                                        }
                                    );
                                }
                        }
                        catch
                        {
                        }
                    }
                ), myReq);
        }

        /// <summary>
        /// Callback from the current tab before it loads u; returning true tells the tab that the
        /// page handled the address itself.
        /// </summary>
        private bool Browser_Navigating(Uri u)
        {
            bool retVal = false;

            // The stop icon shows a load has started.
            SetNavImage("/Images/appbar.close.rest.png");
            string strExt = Helper.GetFileExt(u.AbsolutePath);
            // A path whose extension counts as downloadable is reported as handled so the tab does
            // not load it, the nav button shows idle and the file name prompt opens instead. Any
            // other address is still loaded while a HEAD request checks its content type.
            if ((string.IsNullOrWhiteSpace(strExt) == false) && (Helper.isDownloadable(u.AbsolutePath) == true))
            {
                retVal = true;
                SetNavImage("/Images/appbar.sync.rest.png");
                TaskHandler(u.AbsoluteUri, u.AbsolutePath);
            }
            if (!retVal)
                GetContentType(u);

            return retVal;
        }

        /// <summary>
        /// Shows the tab's final address, closes any open suggestions, and refreshes the back and
        /// forward buttons.
        /// </summary>
        private void Browser_Navigated(string location)
        {
            tbxAddress.Text = location;
            tbxAddress.IsDropDownOpen = false;
            SetButtonsStatus();
        }

        /// <summary>
        /// After a load finishes, the page source cached in the downloader is cleared, the nav
        /// button goes back to refresh, and the address and title are added to history.
        /// </summary>
        private void Browser_LoadCompleted(string location, string title)
        {
            (Application.Current as App).downloader.PageSource = "";
            SetNavImage("/Images/appbar.sync.rest.png");
            docTitle = title;
            (Application.Current as App).downloader.HistoryAdd(location, title);
        }

        private void DoNavigate(string href)
        {
            tbxAddress.IsDropDownOpen = false;
            tbxAddress.ItemsSource = null;
            this.Focus();
            string str = href.Trim();
            if (!string.IsNullOrWhiteSpace(str))
            {
                if (!str.Contains("://"))
                    str = "http://" + str;

                tbxAddress.Text = str;
                if ((currentIndex > -1) && (currentIndex < browsers.Count()) && (browsers[currentIndex] != null) && (browsers[currentIndex].Navigate(str)))
                {
                    docTitle = string.Empty;
                    SetNavImage("/Images/appbar.close.rest.png");
                }
            }
        }

        private void DoStop()
        {
            // The icon changes only when the tab's Stop reports it stopped something.
            if ((currentIndex > -1) && (currentIndex < browsers.Count()) && (browsers[currentIndex].Stop()))
                SetNavImage("/Images/appbar.sync.rest.png");
        }

        private void onbtnNavClick(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrWhiteSpace(tbxAddress.Text) && tbxAddress.Text.Length > 0 &&
                (currentIndex > -1) && (currentIndex < browsers.Count()))
            {
                string url = tbxAddress.Text;
                if (!url.Contains("://"))
                {
                    url = "http://" + url;
                    tbxAddress.Text = url;
                }
                browsers[currentIndex].StopOrStart(url);
            }
        }

        private void bar_browser_Click(object sender, EventArgs e)
        {
                NavigationService.Navigate(new Uri("/MainPage.xaml", UriKind.RelativeOrAbsolute));
        }
        
        /// <summary>
        /// Hands the loaded page's source and address to the downloader and app, then opens the
        /// pGetAll page. This happens only when the tab is idle and the source is not empty; a
        /// loading tab gets a wait message instead.
        /// </summary>
        private void bar_getall_Click(object sender, EventArgs e)
        {
            if ((currentIndex > -1) && (currentIndex < browsers.Count()))
            {
                    if (!browsers[currentIndex].Navigating)
                    {
                        (Application.Current as App).downloader.PageSource = browsers[currentIndex].Source;
                        if (!string.IsNullOrEmpty((Application.Current as App).downloader.PageSource))
                        {
                            (Application.Current as App).LastNavigatedURL = browsers[currentIndex].Location;
                            NavigationService.Navigate(new Uri("/pGetAll.xaml", UriKind.RelativeOrAbsolute));
                        }
                    }
                    else
                    {
                        MessageBox.Show("Please wait while loading");
                    }
            }
            
        }


        private bool BrowseBack()
        {
            return false;
        }

        /// <summary>
        /// Back and forward use the address the tab returns, and an empty result leaves the address
        /// box unchanged.
        /// </summary>
        private void bar_goBack_Click(object sender, EventArgs e)
        {
            if ((currentIndex > -1) && (currentIndex < browsers.Count()))
            {
                string url = browsers[currentIndex].goBack();
                if (!string.IsNullOrEmpty(url))
                    tbxAddress.Text = url;
            }
        }

        private void bar_goForward_Click(object sender, EventArgs e)
        {
            if ((currentIndex > -1) && (currentIndex < browsers.Count()))
            {
                string url = browsers[currentIndex].GoForward();
                if (!string.IsNullOrEmpty(url))
                    tbxAddress.Text = url;
            }
        }

        private void onAddFavorites_Click(object sender, EventArgs e)
        {
            string link = tbxAddress.Text.ToLower().Contains("%2f") ? 
                System.Uri.UnescapeDataString(tbxAddress.Text) : tbxAddress.Text;
            link = tbxAddress.Text;

            // The favorites editor opens with the address box text and the current document title.
            favEdit.tbLink.Text = link;
            favEdit.tbTitle.Text = DocumentTitle();

            ShowDialog(ID_ADDFAVORITESBOX);
        }

        private void onFavorites_Click(object sender, EventArgs e)
        {
            NavigationService.Navigate(new Uri("/Favorites.xaml", UriKind.RelativeOrAbsolute));
        }

        /// <summary>
        /// Selects all of the address when the box gains focus, so typing replaces it. This is
        /// skipped while an overlay is open or the box is empty.
        /// </summary>
        private void tbxAddress_GotFocus(object sender, RoutedEventArgs e)
        {
            AddrFocused = true;
            if (canFocus && !string.IsNullOrEmpty(tbxAddress.Text))
            {
                if (textBox == null)
                {
                    try
                    {
                        // The inner text box is taken two levels down the autocomplete box's
                        // visual tree; a failure is reported and retried on the next focus.
                        textBox = VisualTreeHelper.GetChild(VisualTreeHelper.GetChild(tbxAddress, 0), 0) as TextBox;
                    }
                    catch (Exception exp)
                    {
                        textBox = null;
                        if ((Application.Current as App).sendreport)
                            (Application.Current as App).Report("BrowserPage.tbxAddress_GotFocus", exp.Message, e.ToString());
                    }
                }
                if (textBox != null)
                    textBox.SelectAll();
            }
        }

        private void onHistory_Click(object sender, EventArgs e)
        {
            NavigationService.Navigate(new Uri("/History.xaml", UriKind.RelativeOrAbsolute));
        }

        /// <summary>
        /// Typing two or more non-blank characters starts a suggestion request, unless one is
        /// already pending.
        /// </summary>
        private void tbxAddress_TextChanged(object sender, RoutedEventArgs e)
        {
            if (!inSuggest && 
                !string.IsNullOrWhiteSpace(tbxAddress.Text) && 
                (tbxAddress.Text.Length > 1))
            {
                inSuggest = MakeGoogleSuggest(tbxAddress.Text);
                isManual = false;
            }
        }

        private void ParseGoogleSuggestion(string source)
        {
            int pos1, pos2;
            string str, item;
            pos1 = source.IndexOf("<suggestion data=\"");
            str = string.Empty;
            while (pos1 != -1)
                {
                pos2 = source.IndexOf("\"", pos1+18);
                if (pos2 != -1)
                    item = source.Substring(pos1 + 18, pos2 - pos1 - 18);
                pos1 = source.IndexOf("<suggestion data=\"", pos2);
                }
        }

        /// <summary>
        /// Starts an asynchronous suggestion download for kw, after clearing the current drop-down.
        /// It returns true only when the request was started; text that already has a scheme gets
        /// no suggestions.
        /// </summary>
        bool MakeGoogleSuggest(string kw)
        {
            bool retVal;

            tbxAddress.IsDropDownOpen = false;
            tbxAddress.ItemsSource = null;

            if (!string.IsNullOrEmpty(kw) && (kw.Contains("://") == false))
            {
                try
                {
                    WebClient wc = new WebClient();
                    wc.DownloadStringCompleted += GoogleQueryCompleted;
                    wc.DownloadStringAsync(new Uri(GoogleQuery + System.Uri.EscapeDataString(kw)));
                    retVal = true;
                }
                catch (Exception exp)
                {
                    if ((Application.Current as App).sendreport)
                        (Application.Current as App).Report("BrowserPage.MakeGoogleSuggest", exp.Message, "");
                    retVal = false;
                }
            }
            else
                return false;
            return retVal;
        }

        /// <summary>
        /// Completion callback for a raw web request: it reads the whole reply and passes any
        /// non-empty text to GoogleQueryCompleted on the UI thread. On error it clears the
        /// suggestions and reopens requests.
        /// </summary>
        void WebComplete(IAsyncResult result)
        {
            try
            {
                HttpWebRequest req = (HttpWebRequest)result.AsyncState;
                HttpWebResponse myResponse = (HttpWebResponse)req.EndGetResponse(result);
                string Result;
                using (StreamReader reader = new StreamReader(myResponse.GetResponseStream()))
                {
                    Result = reader.ReadToEnd();
                }
                if (!String.IsNullOrEmpty(Result))
                {
                    Deployment.Current.Dispatcher.BeginInvoke(() => GoogleQueryCompleted(Result));
                }
            }
            catch (Exception exp)
            {
                Deployment.Current.Dispatcher.BeginInvoke(() => 
                    {
                        tbxAddress.ItemsSource = null;
                        inSuggest = false;
                        if ((Application.Current as App).sendreport)
                            (Application.Current as App).Report("BrowserPage.WebComplete", exp.Message, "");

                    });
            }
        }

        /// <summary>
        /// Builds the drop-down from history items followed by parsed suggestions. Each suggestion
        /// is the text between a `&lt;suggestion data="` marker (18 characters) and the next quote.
        /// Domain-like text becomes an http link, and anything else becomes a search link.
        /// </summary>
        private void GoogleQueryCompleted(string source)
        {
            ObservableCollection<BookmarkItem> items;
            int pos1, pos2;
            string str = string.Empty, decStr = string.Empty;

            tbxAddress.ItemsSource = null;
            items = new ObservableCollection<BookmarkItem>();

            if (!string.IsNullOrEmpty(source))
            {
                if (((App.Current as App).downloader.history != null) && ((App.Current as App).downloader.history.ListItems.Count > 0))
                {
                    foreach (BookmarkItem item in (App.Current as App).downloader.history.ListItems)
                        items.Add(item);
                }
                try
                {
                    // E.g. for `<suggestion data="abc"/>` the text starts 18 past the marker, ends
                    // at the next quote, and gives "abc". A missing closing quote makes the next
                    // IndexOf throw; the catch reports it, and items already gathered are still
                    // shown.
                    pos1 = source.IndexOf("<suggestion data=\"");
                    while (pos1 != -1)
                    {
                        str = string.Empty;
                        decStr = string.Empty;
                        pos2 = source.IndexOf("\"", pos1 + 18);
                        if (pos2 != -1)
                        {
                            str = source.Substring(pos1 + 18, pos2 - pos1 - 18);
                            if (this.isDomainName(str.ToLower()) == true)
                            {
                                decStr = str.ToLower();
                                if (!decStr.Contains("://"))
                                    decStr = "http://" + decStr;
                                items.Add(new BookmarkItem(decStr, Helper.DecodeChars(str), -1));
                            }
                            else
                            {
                                items.Add(new BookmarkItem(GoogleSearch + System.Uri.EscapeDataString(str), Helper.DecodeChars(str), -1));
                            }
                        }
                        pos1 = source.IndexOf("<suggestion data=\"", pos2);
                    }
                }
                catch (Exception exp)
                {
                    if ((App.Current as App).sendreport)
                        (App.Current as App).Report("BrowserPage.GoogleQueryCompleted", exp.Message, "0");
                }
            }
            if (items.Count > 0)
            {
                try
                {
                    tbxAddress.ItemsSource = items;
                    tbxAddress.IsDropDownOpen = true;
                }
                catch (Exception exp)
                {
                    if ((App.Current as App).sendreport)
                        (App.Current as App).Report("BrowserPage.GoogleQueryCompleted", exp.Message, "1");
                }
            }
            // Cleared after every reply, even a failed one, so the next keystroke can request
            // again.
            inSuggest = false;
        }

        /// <summary>
        /// Same parsing as the string overload, for the WebClient download. It also counts any
        /// suggestion that contains "://" as a link, and only lower-cases and prefixes the text of
        /// domain-like entries.
        /// </summary>
        private void GoogleQueryCompleted(object sender, DownloadStringCompletedEventArgs e)
        {
            ObservableCollection<BookmarkItem> items;

            tbxAddress.ItemsSource = null;
            items = new ObservableCollection<BookmarkItem>();
            // A failed or empty download still clears the list and resets inSuggest below.
            if (e.Error == null && e.Result != null)
            {
                if (((App.Current as App).downloader.history != null) && ((App.Current as App).downloader.history.ListItems.Count > 0))
                {
                    foreach (BookmarkItem item in (App.Current as App).downloader.history.ListItems)
                        items.Add(item);
                }
                try
                {
                    string str = string.Empty, source = e.Result, decStr = string.Empty;
                    int pos1, pos2;
                    pos1 = source.IndexOf("<suggestion data=\"");
                    while (pos1 != -1)
                    {
                        pos2 = source.IndexOf("\"", pos1 + 18);
                        if (pos2 != -1)
                        {
                            str = source.Substring(pos1 + 18, pos2 - pos1 - 18);
                            if ((str.IndexOf("://") != -1) || (this.isDomainName(str.ToLower()) == true))
                            {
                                decStr = str.ToLower();
                                if (!decStr.Contains("://"))
                                    decStr = "http://" + decStr;
                                items.Add(new BookmarkItem(decStr, Helper.DecodeChars(str), -1));
                            }
                            else
                            {
                                items.Add(new BookmarkItem(GoogleSearch + System.Uri.EscapeDataString(str), Helper.DecodeChars(str), -1));
                            }
                        }
                        pos1 = source.IndexOf("<suggestion data=\"", pos2);
                    }
                }
                catch (Exception exp)
                {
                    if ((App.Current as App).sendreport)
                        (App.Current as App).Report("BrowserPage.GoogleQueryCompleted", exp.Message, e.ToString());

                }
            }
            if (items.Count > 0)
            {
                try
                {
                    tbxAddress.ItemsSource = items;
                    tbxAddress.IsDropDownOpen = true;
                }
                catch (Exception exp)
                {
                    if ((App.Current as App).sendreport)
                        (App.Current as App).Report("BrowserPage.GoogleQueryCompleted", exp.Message, e.ToString());
                }
            }
            inSuggest = false;
        }

        private void onLostFocus(object sender, RoutedEventArgs e)
        {
            AddrFocused = false;
        }

        /// <summary>
        /// Blocks the drop-down from opening while the address box is unfocused, e.g. when
        /// suggestions arrive after the user has moved away.
        /// </summary>
        private void OnDropDownOpening(object sender, Microsoft.Phone.Controls.RoutedPropertyChangingEventArgs<bool> e)
        {
            if (!AddrFocused)
                e.Cancel = true;
        }

        /// <summary>
        /// Treats text as a domain when the part before the first '/' has no space or backslash and
        /// its extension, as given by Helper.GetFileExt, appears in the fixed list. For example,
        /// "news.example.com/x" is cut to "news.example.com" and is checked by its extension.
        /// </summary>
        private bool isDomainName(string s)
        {
            bool ret = false;
            int pos = s.IndexOf('/');
            if (pos != -1)
                s = s.Substring(0, pos);
            if (s.IndexOfAny(new char[] { ' ', '\\' }) == -1)
            {
                string ext = Helper.GetFileExt(s);
                if ((!string.IsNullOrEmpty(ext)) && (".com,.net,.ru,.info,.by,.xxx,.gov".Contains(ext.ToLower())))
                    ret = true;
            }
            return ret;
        }

        public static void DismissSip()           
            {
            DependencyObject obj = System.Windows.Input.FocusManager.GetFocusedElement() as DependencyObject;
            if (obj != null)
            {
                if ((obj is TextBox || obj is PasswordBox) || (obj is AutoCompleteBox))
                {
                    MessageBox.Show(obj.ToString());
                }
            }
        }

        /// <summary>
        /// Picking a suggestion while the address box has focus opens its link, and marks the
        /// drop-down so closing it moves focus away.
        /// </summary>
        private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if ((e.AddedItems.Count > 0) && (AddrFocused == true))
            {
                BoxChanged = true;
                DoNavigate((e.AddedItems[0] as BookmarkItem).Link.Trim());
            }
        }

        private void OnDropDownClosed(object sender, System.Windows.RoutedPropertyChangedEventArgs<bool> e)
        {
            if (BoxChanged)
            {
                this.Focus();
                BoxChanged = false;
            }
        }

        /// <summary>
        /// Enter opens the typed address; any other key records in isManual whether it was
        /// something other than Backspace.
        /// </summary>
        private void OnKeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                this.Focus();
                DoNavigate(tbxAddress.Text);
                return;
            }
            isManual = (e.Key != Key.Back) ? true : false;
        }


        /// <summary>
        /// Renders element to a bitmap and writes it as a JPEG at quality 100 and its current size
        /// to the app's isolated storage. The file goes in the downloader's images folder, with
        /// title as the file name; FileMode.Create replaces an existing file of that name.
        /// </summary>
        public static void SaveToMediaLibrary(FrameworkElement element, string title)
            {
            string imageDir = (Application.Current as App).downloader.GetSaveDir("images");
            Helper.CreateDirectory(imageDir);
            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
                {
                using (IsolatedStorageFileStream stream = new IsolatedStorageFileStream(Helper.BuildPath(imageDir, title), FileMode.Create, store))
                    {
                    // Using one possible way of capturing the image. 
                    WriteableBitmap bitmap = new WriteableBitmap(element, null);

                    bitmap.SaveJpeg(stream, (int)element.ActualWidth, (int)element.ActualHeight, 0, 100);
                    }
                }
            }

        /// <summary>
        /// Writes each tab's location and title in tab order, the order LoadTabs restores them in.
        /// </summary>
        private void SaveTabs(string filename)
        {
            Bookmarks bookmarks = new Bookmarks();

            foreach (BrowserTab item in browsers)
                bookmarks.Add(item.Location, item.Title); 

            bookmarks.SaveToFile(filename);
        }

        /// <summary>
        /// Recreates one tab per saved entry with its link and title preset but not loaded, adding
        /// each to browsers and the host. ShowTab later rewires the callbacks so that only the
        /// current tab keeps them.
        /// </summary>
        private void LoadTabs(string filename)
        {
            Bookmarks tabs = new Bookmarks(filename, MaxTabs, false);
            BrowserTab newtab;

            foreach (BookmarkItem item in tabs.ListItems)
            {
                newtab = new BrowserTab();

                newtab.SetDefaultValues(item.Link, item.Title);                
                newtab.On_LoadCompleted = Browser_LoadCompleted;
                newtab.On_Navigated = Browser_Navigated;
                newtab.On_Navigating = Browser_Navigating;
                browsers.Add(newtab);
                BrowserHost.Children.Add(newtab);
            }
        }

        private void onTabs_Click(object sender, RoutedEventArgs e)
        {
            ShowDialog(ID_TABLISTBOX);
        }

        private void onDownloading_Click(object sender, EventArgs e)
        {
            NavigationService.Navigate(new Uri("/Downloading.xaml", UriKind.RelativeOrAbsolute));
        }

        private void onManager_Click(object sender, EventArgs e)
        {
            NavigationService.Navigate(new Uri("/pFiles.xaml", UriKind.RelativeOrAbsolute));
        }

        /// <summary>
        /// Sizes the tab list overlay to the page on rotation, adding 40 in portrait while its
        /// height is below 768.
        /// </summary>
        private void BrowserPage_OrientationChanged(object s, OrientationChangedEventArgs e)
        {
            iView.Height = base.ActualHeight;
            if (((e.Orientation == PageOrientation.PortraitDown) || (e.Orientation == PageOrientation.PortraitUp)) && (iView.Height < 768))
                iView.Height = iView.Height + 40;
        }


    }
}
