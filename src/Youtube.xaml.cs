/*
 * A page that shows one video: its details and thumbnail, a picker of playable streams read from
 * the video's web page, a paged comment list, and a paged list of related videos, plus
 * like/dislike and comment posting. OnNavigatedTo takes a YouTubeItem from PhoneApplicationService
 * state, and UpdateValues fills the bound properties and starts GetPage (fetch, then
 * GetVideoLinks, then lpVideos) and GetComments. Paging state lives in NextVideo and NextComment,
 * and vote state in _like, _dislike and voted. A vote or comment that needs a token stores its
 * arguments in State and navigates away. When the page is shown again with "token" in State,
 * OnNavigatedTo replays that vote or comment.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Controls;
using System.Net;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Text.RegularExpressions;
using Microsoft.Phone.Tasks;
using System.Text;
using Microsoft.Phone.Shell;
using System.ComponentModel;
using System.Collections.Generic;
using System.Collections.ObjectModel;


namespace LANDAVEL
{
    public partial class Youtube : PhoneApplicationPage, INotifyPropertyChanged
    {
        /// <summary>
        /// The string fields start as empty rather than null because several setters below call
        /// Equals on the old value.
        /// </summary>
        private string _thumb = string.Empty;
        private string _title = string.Empty;
        private string _duration = string.Empty;
        private string _author = string.Empty;
        private string _videoID = string.Empty;
        private string _desc = string.Empty;
        private double _rating = 0.01;
        private string _totalview = string.Empty;
        private string _totalcomments;
        /// <summary>
        /// Continuation URI for the related-videos list. Empty means there are no more pages, so
        /// EndScrolling does nothing.
        /// </summary>
        private string NextVideo = string.Empty;
        /// <summary>
        /// Continuation URI for comments. The scroll handler in OnScrollLoaded loads it when the
        /// viewer reaches the bottom.
        /// </summary>
        private string NextComment = string.Empty;
        /// <summary>
        /// Id of the video shown now. Vote, Comment, the related search and the stored ratings are
        /// all keyed on it.
        /// </summary>
        private string VID = string.Empty;
        /// <summary>
        /// Web page address of the current video; GetPage scrapes its stream list.
        /// </summary>
        private string altlink = string.Empty;
        private SolidColorBrush Green = new SolidColorBrush(Colors.Green);
        private SolidColorBrush Red = new SolidColorBrush(Colors.Red);

        /// <summary>
        /// Plain background for both vote buttons, taken from the theme, so a highlight can be
        /// removed again.
        /// </summary>
        private SolidColorBrush DefBrush = (App.Current.Resources["PhoneInactiveBrush"] as SolidColorBrush);
        /// <summary>
        /// Backing list for ResultsList. VideoSearch swaps in a new instance, and EndScrolling
        /// appends to whichever instance is current.
        /// </summary>
        private ObservableCollection<YouTubeItem> Items = new ObservableCollection<YouTubeItem>();
        private ObservableCollection<YouTubeCommentItem> ocComments = new ObservableCollection<YouTubeCommentItem>();
        private MediaPlayerLauncher Player = new MediaPlayerLauncher();
        /// <summary>
        /// Thumbnail loader. Setting UriSource in UpdateValues starts a background download, and
        /// the ImageOpened handler crops the result.
        /// </summary>
        private BitmapImage BmpCache = new BitmapImage() { CreateOptions = BitmapCreateOptions.BackgroundCreation };
        public Youtube()
        {
            InitializeComponent();
            // Bindings in the XAML read the bindable properties of this page.
            DataContext = this;
            // An empty Auth means no token. OnSetRateClick and OnAddComment_Click then go to the
            // token page instead of calling the service.
            SID = LSID = Auth = string.Empty;
            // When the related list scrolls to its end and a next page exists, fetch it and append
            // it. ScrollListen is turned off for the duration of the request, so further
            // end-of-scroll events do not start duplicate fetches; the callback turns it back on.
            ResultsList.EndScrolling += (s, e) =>
                {
                    if (!string.IsNullOrEmpty(NextVideo))
                    {
                        xprogress.Show();
                        YoutubeClient client = new YoutubeClient(Auth);
                        ResultsList.ScrollListen = false;
                        client.RequestComplete = (ss) =>
                        {
                            foreach (var tube in ss.Tubes)
                                Items.Add(tube);
                            // The reply's NextUri replaces the old one, so the next scroll fetches
                            // the following page. An empty value ends paging.
                            NextVideo = ss.NextUri;
                            xprogress.Hide();
                            ResultsList.ScrollListen = true;
                        };
                        client.GetResult(NextVideo);
                    }
                };
            
            YRating.StarSize = 21;
            // The visual states of ScViewer exist only after its template is applied, so they are
            // hooked from Loaded.
            ScViewer.Loaded += new RoutedEventHandler(OnScrollLoaded);
                // Cropping needs pixel access, so the decoded thumbnail is copied into a
                // WriteableBitmap. ClipImage then trims 5 pixels from the left and right and 50
                // from the top and bottom.
                BmpCache.ImageOpened += (s, e) =>
                {
                    WriteableBitmap bmp_src = new WriteableBitmap(s as BitmapImage);
                    
                    imgThumb.Source = ClipImage(bmp_src, 5, 50);
                };
                // A failed download leaves no image rather than the previous video's thumbnail.
                BmpCache.ImageFailed += (s, e) => imgThumb.Source = null;

           
        }

        private string SID, LSID, Auth;
        /// <summary>
        /// Vote counts for the current video. UpdateValues and UpdateRatings set voted to 1 after a
        /// like, -1 after a dislike and 0 when there is no vote.
        /// </summary>
        private int _like, _dislike;
            private int voted;
        public event PropertyChangedEventHandler PropertyChanged;
            /// <summary>
            /// Like the other setters, it raises PropertyChanged only when the value really
            /// changes, so repeated assignments from UpdateValues do not refresh the bindings.
            /// </summary>
            public string VideoTitle
        {
            get { return _title; }
            set
            {
                if (!_title.Equals(value))
                {
                    _title = value;
                    OnPropertyChanged("VideoTitle");
                }
            }
        }
        /// <summary>
        /// It compares with != rather than Equals, so a null old value is accepted here.
        /// </summary>
        public String TotalView
        {
            get { return _totalview; }
            set
            {
                if (_totalview != value)
                {
                    _totalview = value;
                    OnPropertyChanged("TotalView");
                }
            }
        }
        public double Rating
        {
            get { return _rating; }
            set
            {
                if (_rating != value)
                {
                    _rating = value;
                    OnPropertyChanged("Rating");
                }
            }
        }

        public string TotalComments
        {
            get { return _totalcomments; }
            set
            {
                if (_totalcomments != value)
                {
                    _totalcomments = value;
                    OnPropertyChanged("TotalComments");
                }
            }
        }

        public String Description
        {
            get { return _desc; }
            set
            {
                if (!_desc.Equals(value))
                {
                    _desc = value;
                    OnPropertyChanged("Description");
                }
            }
        }
        public String Duration
        {
            get { return _duration; }
            set
            {
                if (!_duration.Equals(value))
                {
                    _duration = value;
                    OnPropertyChanged("Duration");
                }
            }
        }
        public String Author
        {
            get { return _author; }
            set
            {
                if (!_author.Equals(value))
                {
                    _author = value;
                    OnPropertyChanged("Author");
                }
            }
        }
        public String ThumbUrl
        {
            get { return _thumb; }
            set
            {
                if (!_thumb.Equals(value))
                {
                    _thumb = value;
                    OnPropertyChanged("ThumbUrl");
                }
            }
        }
        /// <summary>
        /// Nothing is raised while no binding has subscribed.
        /// </summary>
        protected virtual void OnPropertyChanged(string propChanged)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propChanged));
        }
        /// <summary>
        /// Makes item the current video: copies its fields into the bound properties, starts the
        /// stream-page and comment loads (both asynchronous), and then settles the vote display
        /// from stored or feed counts.
        /// </summary>
        private void UpdateValues(YouTubeItem item)
        {
            ThumbUrl = item.LargeThumb;
            // Assigning UriSource starts the thumbnail download that the ImageOpened handler in
            // the constructor completes.
            BmpCache.UriSource = new Uri(item.LargeThumb, UriKind.Absolute);
            VideoTitle = item.Title;
            Author = item.Author;
            Duration = item.Duration;
            altlink = item.AltUrl;
            // GetPage returns at once; lpVideos stays disabled until QueryComplete fills it.
            GetPage(altlink);
            // The first comment page is requested with the video id and clears the old comments
            // (clear defaults to true).
            GetComments(item.VideoId);
            VID = item.VideoId;
            Description = item.Description;
            Rating = item.Rating;
            YRating.Value = item.Rating;
            TotalView = item.ViewCount;
            // The show/hide toggle is hidden when the video has no description.
            tlToggleDesc.Visibility = string.IsNullOrEmpty(_desc) ? Visibility.Collapsed : System.Windows.Visibility.Visible;
                

            // Votes cast earlier are stored in App.Ratings. When there is a stored entry, its
            // counts and vote replace the ones from the feed, and the matching button is
            // highlighted; the other button, and both without a stored entry, are plain.
            if (!(App.Current as App).Ratings.GetItem(VID, ref _like, ref _dislike, ref voted))
            {
                // Feed counts arrive as strings; missing or non-numeric values count as 0.
                if (!int.TryParse(item.numLikes, out _like)) _like = 0;
                if (!int.TryParse(item.numDislikes, out _dislike)) _dislike = 0;
                voted = 0;
                btnLike.Background = btnDislike.Background = DefBrush;
            }
            else
            {
                btnLike.Background = btnDislike.Background = DefBrush;
                if (voted == 1)
                    btnLike.Background = Green;
                else if (voted == -1)
                    btnDislike.Background = Red;
            }
            // A count of zero is shown as blank text rather than "0".
            tlLiked.Text = _like > 0 ? _like.ToString() : "";
            tlDisLiked.Text = _dislike > 0 ? _dislike.ToString() : "";
        }
        /// <summary>
        /// The page is entered in one of three ways: with a new item in State, or on return with
        /// "token" after a vote or comment needed a token, or with neither. Vote and Comment build
        /// their headers from Auth before they return, so a replay uses the token from State. The
        /// saved settings token then overwrites Auth. Any exception during this setup is swallowed.
        /// </summary>
        protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
        {
            try
            {
                base.OnNavigatedTo(e);
                playing = false;
                if (PhoneApplicationService.Current.State.ContainsKey("item"))
                {
                    var item = PhoneApplicationService.Current.State["item"] as YouTubeItem;
                    // The item is removed so that it is not shown again on a later navigation.
                    PhoneApplicationService.Current.State.Remove("item");
                    UpdateValues(item);
                }
                else if (PhoneApplicationService.Current.State.ContainsKey("token"))
                {

                    Auth = PhoneApplicationService.Current.State["token"] as string;
                    if (PhoneApplicationService.Current.State.ContainsKey("VideoID"))
                    {
                        VID = PhoneApplicationService.Current.State["VideoID"] as string;
                        if (PhoneApplicationService.Current.State.ContainsKey("Rating"))
                        {
                            Vote(VID, PhoneApplicationService.Current.State["Rating"] as string);
                        }
                        else if (PhoneApplicationService.Current.State.ContainsKey("Comment"))
                        {
                            string comment = PhoneApplicationService.Current.State["Comment"] as string;
                            // "0" is the marker OnAddComment_Click stores when no text was written
                            // yet, so the dialog opens instead of a post.
                            if (comment.Equals("0"))
                                ShowDialog(1);
                            else
                                Comment(VID, comment);
                        }

                    }
                }
                Auth = (Application.Current as App).settings.YouTubeToken;
                // Clearing State stops a stored vote or comment from being replayed on the next
                // navigation.
                PhoneApplicationService.Current.State.Clear();
            }
            catch { }
        }

        /// <summary>
        /// Shows progress and locks the picker while the page downloads; QueryComplete undoes both.
        /// </summary>
        public void GetPage(string link)
        {
            progress.Visibility = Visibility.Visible;
            lpVideos.IsEnabled = false;
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(new Uri(link));
            req.Method = "GET";
            req.BeginGetResponse(QueryComplete, req);
        }

        /// <summary>
        /// Runs as the HttpWebRequest callback, so the parsed list is handed to the dispatcher
        /// before any control is touched. If the body is empty or the request throws, only the
        /// progress indicator is hidden, and lpVideos stays disabled for this video.
        /// </summary>
        private void QueryComplete(IAsyncResult a)
        {
            try
            {
                HttpWebRequest req = (HttpWebRequest)a.AsyncState;
                HttpWebResponse response = (HttpWebResponse)req.EndGetResponse(a);

                string src = string.Empty;

                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                    src = reader.ReadToEnd();
                if (!string.IsNullOrEmpty(src))
                {
                    var Videos = GetVideoLinks(src);
                    Deployment.Current.Dispatcher.BeginInvoke(() =>
                        {
                            progress.Visibility = Visibility.Collapsed;
                            lpVideos.ItemsSource = Videos;
                            // -1 marks "no such stream found".
                            int _3gpp = -1, _mp4 = -1, _720 = -1;
                            if (Videos.Count > 0)
                            {
                                // Preselection order: the first MP4 stream whose type has "720",
                                // otherwise the last MP4, otherwise the last 3GPP. For example,
                                // with types "WEBM, MEDIUM", "MP4, HD 720", "3GPP, LOW" the loop
                                // stops at index 1. With "3GPP, LOW", "MP4, MEDIUM", "MP4, LOW" it
                                // selects index 2.
                                for (int i = 0; i < Videos.Count; i++)
                                {
                                    // Type strings look like "MP4, HD 720", as built by
                                    // GetVideoLinks. Entries from its fallback branch carry the
                                    // itag as their type and never match here.
                                    if (Videos[i].type.Contains("MP4"))
                                    {
                                        _mp4 = i;
                                        if (Videos[i].type.Contains("720"))
                                        {
                                            _720 = i;
                                            break;
                                        }
                                    }
                                    else if (Videos[i].type.Contains("3GPP"))
                                        _3gpp = i;
                                }
                            }
                            if (_720 != -1)
                                lpVideos.SelectedIndex = _720;
                            else if (_mp4 != -1)
                                lpVideos.SelectedIndex = _mp4;
                            else if (_3gpp != -1)
                                lpVideos.SelectedIndex = _3gpp;
                            lpVideos.IsEnabled = true;
                        });

                }
                else
                {
                    Deployment.Current.Dispatcher.BeginInvoke(() =>
                    {
                        progress.Visibility = Visibility.Collapsed;
                    });
                }
                
            }
            catch
            {
                Deployment.Current.Dispatcher.BeginInvoke(() =>
                {
                    progress.Visibility = Visibility.Collapsed;
                });
            }
        }
        /// <summary>
        /// Returns the text between the first sfrom at or after start and the next sto after it, or
        /// "" if either is missing. For example, with text "a[x,y]b", sfrom "[" and sto "]": i is
        /// 1, j is 5, and the result is Substring(2, 3), "x,y". The search for sto starts past
        /// sfrom, so equal markers work.
        /// </summary>
        public static string ExtractBtw(string text, string sfrom, string sto, int start = 0)
        {
            string source = "";
            var i = text.IndexOf(sfrom, start);
            if (i != -1)
            {
                var j = text.IndexOf(sto, i + sfrom.Length);
                if (j != -1)
                    source = text.Substring(i + sfrom.Length, j - i - sfrom.Length);
            }
            return source;
        }
        private bool isMpegVideo(string itag)
        {
            return true;
        }
        /// <summary>
        /// t is ignored; any stream whose quality mentions 1080 (for example "HD 1080") is left out
        /// of the list.
        /// </summary>
        private bool isValidVideo(string t, string q)
        {
            
            bool res = q.Contains("1080");
            return !res;
        }
        private List<YoutubeVideo> GetVideoLinks(string src)
        {
            List<YoutubeVideo> v = new List<YoutubeVideo> { };
            string type = "url_encoded_fmt_stream_map";
            string itag = string.Empty,
            url = string.Empty,
            signature = string.Empty,
            quality = string.Empty,
            ttype = string.Empty;
            int s = src.IndexOf(type);
            int e;
            if (s != -1)
            {
                // The value is taken from the quote that follows the key up to the next quote.
                s = src.IndexOf("\"", s + type.Length + 2);
                e = src.IndexOf("\"", s + 10);
                if (e != -1)
                {
                    var videos = src.Substring(s + 1, e - s - 1);
                    if (e != -1)
                    {

                        // Each comma-separated entry describes one stream.
                        var streams = videos.Split(new char[] { ',' });
                        foreach (string stream in streams)
                        {
                            url = System.Uri.UnescapeDataString(Helper.TryGetSubstr(stream, "url=", "\\u0026"));
                            itag = Helper.TryGetSubstr(stream, "itag=", "\\u0026");
                            signature = Helper.TryGetSubstr(stream, "sig=", "\\u0026");
                            // "x-" is removed from the MIME type, which is then narrowed to the
                            // subtype between "/" and ";".
                            ttype = System.Uri.UnescapeDataString(Helper.TryGetSubstr(stream, "type=", "\\u0026").Replace("x-", string.Empty));
                            if (!string.IsNullOrEmpty(ttype))
                            {
                                ttype = Helper.TryGetSubstr(ttype, "/", ";");
                            }
                            quality = Helper.TryGetSubstr(stream, "quality=", "\\u0026");
                            if (!string.IsNullOrEmpty(quality))
                            {
                                // Quality words are made readable. For example, type "mp4" with
                                // quality "hd720" becomes "HD 720" and then, upper-cased, the
                                // entry type "MP4, HD 720". "small" becomes low and "large"
                                // becomes high.
                                quality = quality.Replace("hd", "HD ").Replace("small", "low").Replace("large", "high");
                            }
                            // A stream is listed only when it has both a url and a signature.
                            if (!string.IsNullOrEmpty(url) && !string.IsNullOrEmpty(signature) && isValidVideo(ttype, quality))
                            {
                                // The signature is appended as a query parameter to form the
                                // playable URL.
                                YoutubeVideo video = new YoutubeVideo { Url = url + "&signature=" + signature, type = string.Format("{0}, {1}", ttype.ToUpper(), quality.ToUpper() )};
                                if (!v.Contains(video))
                                    v.Add(video);
                            }
                        }
                    }
                }
            }
            else
            {
                // Fallback layout: the text between the first "[" after the key and the next "]".
                // Backslashes are stripped and u0026 becomes "&", which leaves a list of JSON-like
                // objects.
                s = src.IndexOf("fmt_stream_map");
                if (s != -1)
                {
                    var streamMap = ExtractBtw(src, "[", "]", s);
                            if (!string.IsNullOrEmpty(streamMap))
                            {
                                streamMap = streamMap.Replace("\\", "").Replace("u0026", "&");
                                // Splitting on "}" gives one object per piece. The piece after the
                                // last "}" is empty and is skipped.
                                var streams = streamMap.Split(new char[] { '}' });
                                foreach (string stream in streams)
                                {
                                    if (!string.IsNullOrEmpty(stream))
                                    {
                                        // Fields run from their quoted key to the next comma, with
                                        // quotes removed. Only url and itag end up in the entry.
                                        url = System.Uri.UnescapeDataString(Helper.TryGetSubstr(stream, "url\":", ",")).Trim().Replace("\"", string.Empty);
                                        itag = Helper.TryGetSubstr(stream, "itag\":", ",").Trim().Replace("\"", string.Empty);
                                        ttype = Helper.TryGetSubstr(stream, "type\":", ",").Trim().Replace("\"", string.Empty);
                                        quality = Helper.TryGetSubstr(stream, "quality\":", ",").Trim().Replace("\"", string.Empty);
                                        v.Add(new YoutubeVideo { Url = url, type = itag });
                                    }
                                }
                            }
                
                }
            }
            return v;
        }
        /// <summary>
        /// Runs once because it detaches itself first. It finds the "ScrollStates" visual state
        /// group inside the ScrollViewer template and loads the next comment page each time
        /// scrolling stops at the bottom.
        /// </summary>
        private void OnScrollLoaded(object sender, RoutedEventArgs e)
        {
            (sender as ScrollViewer).Loaded -= new RoutedEventHandler(OnScrollLoaded);
            DependencyObject element = VisualTreeHelper.GetChild(sender as ScrollViewer, 0);
            if (element != null)
            {
                VisualStateGroup states = Controls.CustomListBox.FindVisualState(element as FrameworkElement, "ScrollStates");
                if (states != null)
                    states.CurrentStateChanging += (object s, VisualStateChangedEventArgs ev) =>
                    {
                        if (ev.OldState.Name.Equals("scrolling", StringComparison.OrdinalIgnoreCase) &&
                            ev.NewState.Name.Equals("notscrolling", StringComparison.OrdinalIgnoreCase))
                        {
                            // Both offsets are truncated to int so that a fractional gap does not
                            // keep the end from being detected.
                            bool endScrolling = (int)ScViewer.VerticalOffset >= (int)ScViewer.ScrollableHeight;
                            if (endScrolling)
                            {
                                if (!string.IsNullOrEmpty(NextComment))
                                    GetComments(NextComment, false);
                            }
                        }
                    };
            }
        }
        /// <summary>
        /// Starts a related-video query; the reply replaces Items and becomes the list's source,
        /// and its NextUri enables EndScrolling paging.
        /// </summary>
        private void VideoSearch(string query)
        {
            YoutubeClient client = new YoutubeClient(Auth);
            ResultsList.ScrollListen = false;
            xprogress.Show();
            client.RequestComplete = (s) =>
            {
                xprogress.Hide();
                Items = s.Tubes;
                NextVideo = s.NextUri;
                ResultsList.ItemsSource = Items;
                ResultsList.ScrollListen = true;
            };
            client.GetResult(query);
        }
        /// <summary>
        /// query is either a video id (first page) or the NextComment URI (later pages).
        /// </summary>
        private void GetComments(string query, bool clear = true)
        {
            // cbusy stops a second comment page from being requested while one is in flight, for
            // example when a scroll reaches the end again. It is reset only in the completion
            // callback, so a request that never completes blocks later pages. A load that clears
            // (another video, or a reload after posting) starts anyway, and the reply of the
            // request it replaces is dropped.
            if (!cbusy || clear)
            {
                cbusy = true;
                // cclient always holds the newest client, so the callback can tell whether its
                // reply is still wanted.
                YoutubeClient client = cclient = new YoutubeClient(Auth);
                if (clear)
                    spCpmments.Children.Clear();
                // xprogress is shared with the related list, so it is shown or hidden only when it
                // is not already in that state.
                if (xprogress.Visibility != Visibility.Visible)
                    xprogress.Show();
                client.RequestComplete = (s) =>
                {
                    if (s != cclient)
                        return;
                    if (xprogress.Visibility != Visibility.Collapsed)
                        xprogress.Hide();
                    // An empty NextUri stops further loading on scroll.
                    NextComment = s.NextUri;
                    TotalComments = s.TotalResults;
                    foreach (var comment in s.Comments)
                    {
                        // Each comment is two TextBlocks: the text, then the author in bold gray
                        // with a bottom margin that separates the entries.
                        TextBlock text = new TextBlock
                        {
                            Text = comment.Comment,
                            FontSize = 17,
                            TextWrapping = TextWrapping.Wrap
                        };
                        spCpmments.Children.Add(text);
                        TextBlock author = new TextBlock
                        {
                            Text = comment.Author,
                            FontSize = 17,
                            FontWeight = FontWeights.Bold,
                            Foreground = new SolidColorBrush(Colors.DarkGray),
                            Margin = new Thickness(0, 0, 0, 9)
                        };
                        spCpmments.Children.Add(author);
                    }
                    cbusy = false;
                };
                client.GetComments(query);
            }
        }
        /// <summary>
        /// Only taps on text, an image or a border open a video, so taps on empty parts of an item
        /// do not. The chosen related video becomes the current one. Its page scrolls to the top
        /// and the first pivot is shown again.
        /// </summary>
        private void OnResultTap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            if ((e.OriginalSource is TextBlock) || (e.OriginalSource is Image) || (e.OriginalSource is Border))
                if ((sender as ListBox).SelectedItem != null)
                {
                    YouTubeItem item = (sender as ListBox).SelectedItem as YouTubeItem;
                    if (item != null)
                    {
                        // Items is the list's source, so clearing it empties ResultsList.
                        // OnPivotSelectionCahnged then fetches related videos for the new VID the
                        // next time that pivot is opened.
                        Items.Clear();
                        NextVideo = string.Empty;
                        UpdateValues(item);
                        ScViewer.ScrollToVerticalOffset(0);
                        pivot.SelectedIndex = 0;
                    }
                }
            
        }
        private void OnPivotSelectionCahnged(object sender, SelectionChangedEventArgs e)
        {
            // Related videos are fetched lazily: only on the second pivot, only while the list is
            // empty, and only once a video id is known.
            if (pivot.SelectedIndex == 1 && ResultsList.Items.Count == 0 && !string.IsNullOrEmpty(VID))
                VideoSearch(string.Format("http://gdata.youtube.com/feeds/api/videos/{0}/related?v=2", VID));
        }
        private void OnShowDescTap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            if (tlDesc.Visibility == System.Windows.Visibility.Collapsed)
            {
                tlDesc.Visibility = System.Windows.Visibility.Visible;
                tlToggleDesc.Text = "- hide description";
            }
            else
            {
                tlDesc.Visibility = System.Windows.Visibility.Collapsed;
                tlToggleDesc.Text = "+ show description";
            }
        }
        /// <summary>
        /// Downloads only once streams are parsed and one is selected. The file is saved in the
        /// downloader's YouTube folder under the video title.
        /// </summary>
        private void OnDownload_Click(object sender, RoutedEventArgs e)
        {
            if (lpVideos.IsEnabled && lpVideos.SelectedItem != null)
            {
                string path = (App.Current as App).downloader.GetSaveDir("YouTube");
                Helper.CreateDirectory(path);
                // Characters not allowed in file names are removed; for example, "A/B: C?" becomes
                // "AB C".
                string filename = Regex.Replace(_title, @"[\\/:'*?""<>|]", "", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
                // The extension comes from the stream's type, e.g. ".mp4" for "MP4, HD 720".
                string ext = "." + (lpVideos.SelectedItem as YoutubeVideo).type.Split(',')[0].ToLower();
                string uniqueFileName = Helper.GetUniqueFileName(path, filename + ext, ext);
                // The "Download started" message appears only when the downloader accepts the
                // task.
                if ((App.Current as App).downloader.AddTask((lpVideos.SelectedItem as YoutubeVideo).Url, uniqueFileName))
                    MessageBox.Show("Download started");

            }
        }
        /// <summary>
        /// Used by OnPlay_Click on the lower-cased type. It rejects webm, flv and 1080 streams, so
        /// "webm, medium" fails and "mp4, hd 720" passes.
        /// </summary>
        private bool isValidVideo(string t)
        {
            bool cmp = t.Contains("webm") || t.Contains("flv") || t.Contains("1080");
            return !cmp;
        }
        /// <summary>
        /// Checked before the player is launched; OnNavigatedTo resets it to false.
        /// </summary>
        private bool playing = false;
        private bool cbusy = false;
        /// <summary>
        /// Newest comment request; replies from earlier clients are ignored.
        /// </summary>
        private YoutubeClient cclient;
        private void OnPlay_Click(object sender, RoutedEventArgs e)
        {
            if (lpVideos.IsEnabled && lpVideos.SelectedItem != null)
            {
                if (isValidVideo((lpVideos.SelectedItem as YoutubeVideo).type.ToLower()))
                {
                    if (!playing)
                    {
                        try
                        {
                            // The selected stream's URL is handed to the system media player with
                            // all controls; exceptions from the launch are swallowed.
                            Player.Controls = MediaPlaybackControls.All;
                            Player.Media = new Uri((lpVideos.SelectedItem as YoutubeVideo).Url);
                            Player.Show();
                        }
                        catch { }
                    }
                }
                else
                {
                    MessageBox.Show("Unsupported video format. Please select mp4 or 3gpp video");
                }
            }
        }
        /// <summary>
        /// Crops xOffset pixels from the left and right and yOffset pixels from the top and bottom
        /// by copying rows of the row-major Pixels array. For example, a 480x360 image with 5 and
        /// 50 gives 470x260, and row 0 starts at source index 5 + 50 * 480 = 24005. If the offsets
        /// exceed the size, the source is returned unchanged.
        /// </summary>
        static WriteableBitmap ClipImage(WriteableBitmap source, int xOffset, int yOffset)
        {
            int src_width = source.PixelWidth;
            int target_width = source.PixelWidth - 2 * xOffset;
            int target_height = source.PixelHeight - 2 * yOffset;
            if (target_height < 0 || target_width < 0)
                return source;
            WriteableBitmap target = new WriteableBitmap(target_width, target_height);
            for (int iRow = 0; iRow <= target_height - 1; iRow++)
            {
                int sourcePosition = xOffset + (yOffset + iRow) * src_width;
                int targetPosition = iRow * target_width;
                Array.Copy(source.Pixels, sourcePosition, target.Pixels, targetPosition, target_width);
            }

            return target;
        }
        //UTF8
        private string ToUtf8(string s)
        {
            // Encodes to UTF-8 and turns each byte into one char, so a non-ASCII character becomes
            // several chars. For example, "é" becomes the two chars 0xC3 and 0xA9, while ASCII
            // text is unchanged.
            byte[] utf8Bytes = Encoding.UTF8.GetBytes(s);
            StringBuilder utf8 = new StringBuilder();
            foreach (byte c in utf8Bytes)
            {
                utf8.Append((char)c);
            }
            return utf8.ToString();
        }

        /// <summary>
        /// Applies a vote locally, where "5" means like. A first vote adds one to its count. A
        /// change moves one from the other count: with 10 likes and 3 dislikes after a dislike,
        /// liking gives 11 and 2. OnSetRateClick blocks repeating the same vote, so the second
        /// branch is always a switch. The result is saved in App.Ratings for UpdateValues.
        /// </summary>
        private void UpdateRatings(string v)
        {
            if(voted == 0)
            {
                voted = v.Equals("5") ? 1 : -1;
                if (voted > 0)
                    _like++;
                else
                    _dislike++;
            }
            else
            {
                voted = v.Equals("5") ? 1 : -1;
                _like+=voted;
                _dislike-=voted;
            }

            // Unlike UpdateValues, a zero count is shown here as "0".
            tlLiked.Text = _like.ToString();
            tlDisLiked.Text = _dislike.ToString();
            if (voted == 1)
            {
                btnLike.Background = Green;
                btnDislike.Background = DefBrush;
            }
            else if (voted == -1)
            {
                btnDislike.Background = Red;
                btnLike.Background = DefBrush;
            }
            (App.Current as App).Ratings.SetRating(VID, _like, _dislike, voted);

        }
        /// <summary>
        /// Posts an Atom rating entry ("like" for "5", otherwise "dislike"). On success, and also
        /// on 403 or a 401 whose description starts with "NoLinkedYou", the local counts are
        /// updated. A 401 "token invalid" stores the vote and goes to get a new token. Any other
        /// error leaves the display as it was.
        /// </summary>
        private void Vote(string vid, string vote)
        {
            WebClient client = new WebClient();
            client.Headers["Authorization"] = string.Format("Bearer {0}", Auth);
            client.Headers["X-GData-Key"] = string.Format("key={0}", "YOUR_DEVELOPER_KEY");
            client.Headers["Content-Type"] = "application/atom+xml";
            client.Headers["GData-Version"] = "2.1";
            string entry = string.Format(@"<?xml version=""1.0"" encoding=""UTF-8""?><entry xmlns=""http://www.w3.org/2005/Atom"" xmlns:yt=""http://gdata.youtube.com/schemas/2007""><yt:rating value=""{0}""/></entry>", vote.Equals("5") ? "like" : "dislike");

            client.UploadStringCompleted += new UploadStringCompletedEventHandler((s, e) =>
            {
                
                if (e.Error != null)
                {
                    
                    // Only an error whose type is exactly WebException is examined; other errors
                    // are ignored.
                    if (e.Error.GetType().Name == "WebException")
                    {
                        WebException tw = (WebException)e.Error;
                        HttpWebResponse response = (HttpWebResponse)tw.Response;
                        // Without a response there is no status to act on, so the vote is dropped
                        // silently.
                        if (response == null)
                            return;
                        if (response.StatusCode == HttpStatusCode.Unauthorized)
                        {
                            if (response.StatusDescription.Equals("token invalid", StringComparison.OrdinalIgnoreCase))
                            {
                                PhoneApplicationService.Current.State["Rating"] = vote;
                                PhoneApplicationService.Current.State["VideoID"] = vid;
                                NavigationService.Navigate(new Uri("/DropBox.xaml?service=Google", UriKind.Relative));
                            }
                            else if (response.StatusDescription.StartsWith("NoLinkedYou"))
                            {
                                UpdateRatings(vote);
                            }
                        }
                        else if (response.StatusCode == HttpStatusCode.Forbidden)
                            UpdateRatings(vote);
                    }
                }
                else
                    UpdateRatings(vote);

            });
            client.UploadStringAsync(new Uri(string.Format("https://gdata.youtube.com/feeds/api/videos/{0}/ratings", vid), UriKind.Absolute), "POST", entry);
        }
        /// <summary>
        /// Posts the comment as an Atom entry. On success it shows "Done" and reloads the comments
        /// from the first page, clearing the old ones. A 401 "token invalid" stores the comment and
        /// navigates for a new token; other 401 and 403 replies show the server's reason.
        /// </summary>
        private void Comment(string vid, string comment)
        {
            WebClient client = new WebClient();
            client.Headers["Authorization"] = string.Format("Bearer {0}", Auth);
            client.Headers["X-GData-Key"] = string.Format("key={0}", "YOUR_DEVELOPER_KEY");
            client.Headers["Content-Type"] = "application/atom+xml";
            client.Headers["GData-Version"] = "2.1";

            client.UploadStringCompleted += new UploadStringCompletedEventHandler((s, e) =>
            {
                if (e.Error != null)
                {
                    
                    if (e.Error.GetType().Name == "WebException")
                    {
                        WebException tw = (WebException)e.Error;
                        HttpWebResponse response = (HttpWebResponse)tw.Response;
                        if (response == null)
                            return;
                        if (response.StatusCode == HttpStatusCode.Unauthorized)
                        {
                            if (response.StatusDescription.Equals("token invalid", StringComparison.OrdinalIgnoreCase))
                            {
                                PhoneApplicationService.Current.State["Comment"] = comment;
                                PhoneApplicationService.Current.State["VideoID"] = vid;
                                NavigationService.Navigate(new Uri("/DropBox.xaml?service=Google", UriKind.Relative));
                            }
                            else // "NoLinkedYou..." or any other reason: the comment is not posted
                            {
                                MessageBox.Show("Comment was not posted: " + response.StatusDescription);
                            }
                        }
                        else if (response.StatusCode == HttpStatusCode.Forbidden)
                        { MessageBox.Show("Comment was not posted: " + response.StatusDescription); }
                    }
                }
                else
                {
                    MessageBox.Show("Done");
                    GetComments(vid);
                }

            });
            // The comment is escaped for XML before it is placed in the entry, so characters such
            // as < and & cannot break the entry element.
            client.UploadStringAsync(new Uri(string.Format("https://gdata.youtube.com/feeds/api/videos/{0}/comments", vid), UriKind.Absolute), "POST", string.Format(@"<?xml version=""1.0"" encoding=""UTF-8""?><entry xmlns=""http://www.w3.org/2005/Atom"" xmlns:yt=""http://gdata.youtube.com/schemas/2007""><content>{0}</content></entry>", ToUtf8(System.Security.SecurityElement.Escape(comment))));
        }
        /// <summary>
        /// Posts a comment whose in-reply-to link points at comment cid of video vid, and shows the
        /// server's reply text.
        /// </summary>
        private void ReplyTo(string vid, string cid, string comment)
        {
            WebClient client = new WebClient();
            client.Headers["Authorization"] = string.Format("Bearer {0}", Auth);
            client.Headers["X-GData-Key"] = string.Format("key={0}", "YOUR_DEVELOPER_KEY");
            client.Headers["Content-Type"] = "application/atom+xml";

            client.UploadStringCompleted += new UploadStringCompletedEventHandler((s, e) =>
            {
                string d = e.Result.ToString();
                MessageBox.Show(e.Result);
            });
            client.UploadStringAsync(new Uri(string.Format("http://gdata.youtube.com/feeds/api/videos/{0}/comments", vid), UriKind.Absolute), "POST", string.Format(@"<?xml version=""1.0"" encoding=""UTF-8""?><entry xmlns=""http://www.w3.org/2005/Atom"" xmlns:yt=""http://gdata.youtube.com/schemas/2007""><link rel=""http://gdata.youtube.com/schemas/2007#in-reply-to"" type=""application/atom+xml"" href=""http://gdata.youtube.com/feeds/api/videos/{0}/comments/{1}""/><content>{2}</content></entry>", vid, cid, comment));
        }
        private void OnSetRateClick(object sender, RoutedEventArgs e)
        {
            // The button's Tag is "5" for like; every other value counts as a dislike.
            string vote = (string)(sender as Button).Tag;
            int v = vote.Equals("5") ? 1 : -1;
            // A repeat of the current vote does nothing.
            if (voted - v == 0) return;
            if (!string.IsNullOrEmpty(Auth))
                Vote(VID, vote);
            else
            {
                // Without a token, the vote and video are stored, and OnNavigatedTo replays them
                // once the page is shown again with a token.
                PhoneApplicationService.Current.State["Rating"] = vote;
                PhoneApplicationService.Current.State["VideoID"] = VID;
                NavigationService.Navigate(new Uri("/DropBox.xaml?service=Google", UriKind.Relative));
            }
        }
        /// <summary>
        /// Only id 1, the comment dialog, is handled. It opens only if hidden, with empty text, and
        /// slides in with the shared SlideUpFadeIn storyboard.
        /// </summary>
        private void ShowDialog(int id)
        {
            Storyboard sb = null;
            switch (id)
            {
                case 1:
                    if (dlgComment.Visibility != System.Windows.Visibility.Visible)
                    {
                        dlgComment.txComment.Text = string.Empty;
                        dlgComment.Visibility = System.Windows.Visibility.Visible;
                        sb = (App.Current as App).Resources["SlideUpFadeIn"] as Storyboard;
                        Storyboard.SetTarget(sb, dlgComment);
                        // The storyboard is a shared application resource, so sb_Completed
                        // detaches its handler again.
                        sb.Completed += new EventHandler(sb_Completed);
                        sb.Begin();
                    }
                    break;
            }
        }
        /// <summary>
        /// Stops the storyboard and focuses the comment box so that the keyboard appears. A failure
        /// to detach or stop is reported when reporting is enabled, and the focus still happens.
        /// </summary>
        void sb_Completed(object sender, EventArgs e)
        {
            try
            {
                Storyboard s = sender as Storyboard;
                s.Completed -= sb_Completed;
                s.Stop();
            }
            catch (Exception ex)
            {
                if ((App.Current as App).sendreport)
                    (App.Current as App).Report("BrowserPage.sb_Completed", ex.Message, e.ToString());
            }
            if (dlgComment.Visibility == System.Windows.Visibility.Visible)
                dlgComment.txComment.Focus();
        }
        private void HideDialogs()
        {
            dlgComment.Visibility = System.Windows.Visibility.Collapsed;
        }
        protected override void OnBackKeyPress(CancelEventArgs args)
        {
            // While the comment dialog is open, Back closes it instead of leaving the page.
            if (dlgComment.isOpen)
            {
                args.Cancel = true;
                HideDialogs();
            }
        }
        /// <summary>
        /// A cancelled dismiss only hides the dialog. Otherwise the text is posted when a token
        /// exists; without one the dialog stays as it is.
        /// </summary>
        private void OnCommentDialog_Dismissed(object sender, CancelEventArgs e)
        {
            if (e.Cancel)
            {
                dlgComment.Visibility = Visibility.Collapsed;
                return;
            }
            if (!string.IsNullOrEmpty(Auth))
            {
                dlgComment.Visibility = Visibility.Collapsed;
                Comment(VID, dlgComment.txComment.Text);
            }
        }
        /// <summary>
        /// With a token the dialog opens at once. Without one, the "0" marker and the video id are
        /// stored and the page navigates away for a token. On return, OnNavigatedTo opens the
        /// dialog.
        /// </summary>
        private void OnAddComment_Click(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrEmpty(Auth))
            {
                ShowDialog(1);
            }
            else
            {
                PhoneApplicationService.Current.State["Comment"] = "0";
                PhoneApplicationService.Current.State["VideoID"] = VID;
                NavigationService.Navigate(new Uri("/DropBox.xaml?service=Google", UriKind.Relative));
            }
        }
    }
}
