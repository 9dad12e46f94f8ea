/*
 * Drives the start page: the search box and button send a query through YoutubeClient, the
 * returned YouTubeItem list is bound to ResultsList, and scrolling to the end of the list fetches
 * the page named by NextVideo and appends it. ResultsList.ScrollListen is cleared while a request
 * runs, and VideoSearch will not start while it is cleared. While the page is shown, two buttons
 * mirror the download and upload task counts through callbacks registered on navigation in and
 * removed on navigation out. Other buttons navigate to fixed pages, and a tapped result is handed
 * on through application state. MainPageItem holds string properties for XAML binding.
 */
namespace LANDAVEL
{
    using Microsoft.Phone.Controls;
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Navigation;
    using Microsoft.Phone.Shell;
    using System.Windows.Input;
    using System.ComponentModel;
    using LANDAVEL.Controls;
    using System.Windows.Threading;
    using System.Collections.ObjectModel;
    using System.Threading;

    public partial class MainPage : PhoneApplicationPage
    {
        /// <summary>
        /// Link to the next page of results from the last response; empty means there is nothing
        /// more to page through.
        /// </summary>
        string NextVideo = string.Empty;
        string SelfAuthor = string.Empty;
        string NextAuthor = string.Empty;
        /// <summary>
        /// Collection that paging appends to; a new search replaces it with the collection from the
        /// response and rebinds the list.
        /// </summary>
        ObservableCollection<YouTubeItem> Items = new ObservableCollection<YouTubeItem>();
        private string GoogleAuth = string.Empty;
        // Constructor
        public MainPage()
        {
            InitializeComponent();
            // Blocks the constructing thread for 2.5 seconds before the token is read and the
            // handlers are wired.
            Thread.Sleep(2500);
            // Read once here; every YoutubeClient this page creates is given this same token.
            GoogleAuth = ((App)App.Current).settings.YouTubeToken;

            txSearch.KeyUp += new KeyEventHandler((s, e) =>
            {
                if (e.Key == Key.Enter)
                {
                    // Taking focus off the text box before searching dismisses the on-screen
                    // keyboard on the phone.
                    this.Focus();
                    VideoSearch((s as TextBox).Text);
                }
            });

            this.btnSearch.Click += new RoutedEventHandler((s, e) =>
            {
                VideoSearch(txSearch.Text);
            });

            // Fires when the list reaches its end; it uses the same token and progress bar as a
            // search, but appends results to the bound collection instead of replacing it, then
            // stores the new next-page link.
            this.ResultsList.EndScrolling += new EventHandler((s, e) =>
            {
                if (!string.IsNullOrEmpty(NextVideo))
                {
                    this.xprogress.Show();
                    YoutubeClient client = new YoutubeClient(GoogleAuth);
                    // Cleared for the duration of the request so VideoSearch cannot start a
                    // competing search; the callback sets it back.
                    this.ResultsList.ScrollListen = false;
                    client.RequestComplete = new YoutubeClient.On_RequestComplete((ss) =>
                    {
                        this.xprogress.Hide();
                        foreach (YouTubeItem y in ss.Tubes)
                            Items.Add(y);

                        // An empty or null NextUri on the last page stops further paging, because
                        // the handler checks NextVideo first.
                        NextVideo = ss.NextUri;
                        this.ResultsList.ScrollListen = true;
                    });

                    client.GetResult(NextVideo);
                }
            });

            // Only warns; the handlers are already attached, so searches can still be attempted
            // without a network.
            if (!((App)App.Current).isNetworkAvailable)
                MessageBox.Show("No Network");
        }

        private void VideoSearch(string query)
        {
            // Empty queries are ignored, as is any search made while a request is still in
            // progress.
            if (!string.IsNullOrEmpty(query) && this.ResultsList.ScrollListen)
            {
                this.xprogress.Show();
                YoutubeClient client = new YoutubeClient(GoogleAuth);
                this.ResultsList.ScrollListen = false;
                client.RequestComplete = new YoutubeClient.On_RequestComplete((s) =>
                {
                    this.xprogress.Hide();
                    // A new search replaces the collection rather than appending, and the list is
                    // rebound to it on the next step so paging appends to the collection now on
                    // screen.
                    Items = s.Tubes;
                    NextVideo = s.NextUri;
                    this.ResultsList.ItemsSource = Items;
                    this.ResultsList.ScrollListen = true;
                    try
                    {
                        // New results start at the top; any exception from finding or scrolling
                        // the inner viewer is swallowed so the results stay shown.
                        ScrollViewer v = CustomListBox.FindChildOfType<ScrollViewer>(this.ResultsList);
                        if (v != null) v.ScrollToVerticalOffset(0);
                    }
                    catch { }
                });

                // The feed template, query and relevance order go to BuildSearchLink; the template
                // asks for 15 results per page.
                client.GetResult(client.BuildSearchLink("http://gdata.youtube.com/feeds/api/videos?q={0}&format=6&max-results=15&v=2", query, eYoutubeOrder.Relevance));
            }
        }

        /// <summary>
        /// Download completion callback: a count of 2 shows 'downloading (2)' in the button Tag,
        /// while 0 or a negative count restores the plain label.
        /// </summary>
        private void OnDownloaded(int count)
        {
            if (count > 0)
                this.btnDownloading.Tag = string.Format("downloading ({0})", count);
            else
                this.btnDownloading.Tag = "downloading";
        }
        /// <summary>
        /// Same labelling as OnDownloaded for the upload button, e.g. 1 gives 'uploading (1)'.
        /// </summary>
        private void OnUploaded(int count)
        {
            if (count > 0)
                this.btnUploading.Tag = string.Format("uploading ({0})", count);
            else
                this.btnUploading.Tag = "uploading";
        }
        protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
        {
            try
            {
                base.OnNavigatedTo(e);
                // Re-enables searching on return, since the busy flag may still be cleared from a
                // request left when the page was navigated away from.
                this.ResultsList.ScrollListen = true;
                this.xprogress.Hide();
                // Seeds both labels from the current task counts with the same format the
                // callbacks use, so they are correct before any completion arrives.
                int count = ((App)App.Current).downloader.TasksCount;
                if (count > 0)
                    this.btnDownloading.Tag = string.Format("downloading ({0})", count);
                else
                    this.btnDownloading.Tag = "downloading";

                count = ((App)App.Current).Uploader.TasksCount;
                if (count > 0)
                    this.btnUploading.Tag = string.Format("uploading ({0})", count);
                else
                    this.btnUploading.Tag = "uploading";


                // The callbacks are assigned, not added, replacing whatever was registered before;
                // OnNavigatedFrom clears them again.
                if (((App)App.Current).downloader != null)
                    ((App)App.Current).downloader.DownloadComplete = new Downloader.OnDownloadComplete(OnDownloaded);

                if (((App)App.Current).Uploader != null)
                    ((App)App.Current).Uploader.UploadComplete = new UploadHelper.OnUploadComplete(OnUploaded);
            }
            catch (Exception ex)
            {
                // Errors anywhere in this setup are caught; they are reported with the method
                // name, message and navigation arguments only when sendreport is on, otherwise
                // dropped.
                if (((App)App.Current).sendreport)
                    ((App)App.Current).Report("MainPage.OnNavigatedTo", ex.Message, e.ToString());
            }
        }

        protected override void OnNavigatedFrom(System.Windows.Navigation.NavigationEventArgs e)
        {
            // Detaching both callbacks stops the helpers from updating this page's buttons once it
            // is left.
            if (((App)App.Current).downloader != null)
                ((App)App.Current).downloader.DownloadComplete = null;
            if (((App)App.Current).Uploader != null)
                ((App)App.Current).Uploader.UploadComplete = null;
        }

        protected override void OnBackKeyPress(CancelEventArgs args)
        {
            // OK aborts downloads and lets the back navigation go ahead; Cancel sets args.Cancel
            // so the page stays.
            if (MessageBox.Show("Exit GetThemAll?", "Notice", MessageBoxButton.OKCancel) == MessageBoxResult.OK)
                ((App)App.Current).downloader.AbortDownload();
            else
                args.Cancel = true;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            this.NavigationService.Navigate(new Uri("/BrowserPage.xaml", UriKind.Relative));
        }


        private void BtnOptions_Click(object sender, RoutedEventArgs e)
        {
            this.NavigationService.Navigate(new Uri("/Settings.xaml", UriKind.Relative));
        }


        private void BtnHelp_Click_1(object sender, RoutedEventArgs e)
        {
            this.NavigationService.Navigate(new Uri("/Help.xaml", UriKind.Relative));
        }

        private void files_click(object sender, RoutedEventArgs e)
        {
            this.NavigationService.Navigate(new Uri("/pFiles.xaml", UriKind.Relative));
        }


        private void BtnFavorites_Click(object sender, RoutedEventArgs e)
        {
            this.NavigationService.Navigate(new Uri("/Favorites.xaml", UriKind.Relative));
        }

        private void downloading_click(object sender, RoutedEventArgs e)
        {
            this.NavigationService.Navigate(new Uri("/Downloading.xaml", UriKind.Relative));
        }

        private void BtnAbout_Click(object sender, RoutedEventArgs e)
        {
            this.NavigationService.Navigate(new Uri("/About.xaml", UriKind.Relative));
        }

        private void BtnUploading_Click(object sender, RoutedEventArgs e)
        {
            this.NavigationService.Navigate(new Uri("/Uploading.xaml", UriKind.Relative));
        }

        private void BtnFeedBack_Click(object sender, RoutedEventArgs e)
        {
            this.NavigationService.Navigate(new Uri("/FeedBack.xaml", UriKind.Relative));
        }

        private void OnResultTap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            // Only taps that land on a text, image or border element open a result, so taps
            // elsewhere in the item template are ignored.
            if (e.OriginalSource is TextBlock || e.OriginalSource is Image || e.OriginalSource is Border)
            {
                if ((sender as ListBox).SelectedItem != null)
                {
                    YouTubeItem res = (sender as ListBox).SelectedItem as YouTubeItem;
                    if (res != null)
                    {
                        // The selected item is stored under the key 'item' in application state
                        // before navigating to /Youtube.xaml.
                        PhoneApplicationService.Current.State["item"] = res;
                        this.NavigationService.Navigate(new Uri("/Youtube.xaml", UriKind.RelativeOrAbsolute));
                    }
                }
            }
        }
    }

    /// <summary>
    /// Main page item. For data binding from xaml
    /// </summary>
    public class MainPageItem : System.Windows.DependencyObject
    {
        /// <summary>
        /// Caption
        /// </summary>
        public string Caption
        {
            // Values live in the dependency-property store under the matching static property, so
            // XAML bindings see changes; the wrappers add no logic.
            get { return (string)GetValue(CaptionProperty); }
            set { SetValue(CaptionProperty, value); }
        }

        /// <summary>
        /// Image source
        /// </summary>
        public string ImageSrc
        {
            get { return (string)GetValue(ImageSrcProperty); }
            set { SetValue(ImageSrcProperty, value); }
        }

        /// <summary>
        /// Click event name
        /// </summary>
        public string ClickEvent
        {
            get { return (string)GetValue(ClickEventProperty); }
            set { SetValue(ClickEventProperty, value); }
        }

        /// <summary>
        /// URL of panel
        /// </summary>
        public string Href
        {
            get { return (string)GetValue(HrefProperty); }
            set { SetValue(HrefProperty, value); }
        }

        /// <summary>
        /// Caption
        /// </summary>
        public static readonly DependencyProperty CaptionProperty = DependencyProperty.Register("Caption", typeof(string), typeof(MainPageItem), null);

        /// <summary>
        /// Image source
        /// </summary>
        public static readonly DependencyProperty ImageSrcProperty = DependencyProperty.Register("ImageSrc", typeof(string), typeof(MainPageItem), null);

        /// <summary>
        /// Click event name
        /// </summary>
        public static readonly DependencyProperty ClickEventProperty = DependencyProperty.Register("ClickEvent", typeof(string), typeof(MainPageItem), null);

        /// <summary>
        /// URL of panel
        /// </summary>
        public static readonly DependencyProperty HrefProperty = DependencyProperty.Register("Href", typeof(string), typeof(MainPageItem), null);
    }
}
