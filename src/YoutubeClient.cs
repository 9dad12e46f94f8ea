/*
 * Fetches GData video and comment feeds over HTTP and parses them by plain string searching into
 * observable collections. GetResult and GetNext lead to QueryComplete, which fills Tubes through
 * GetYoutubeItems. GetComments leads to CommentsComplete, which fills Comments through
 * GetYoutubeComments. Each parse records the feed's self and next links, and GetNext follows the
 * next link to append another page. Responses arrive on a background callback; RequestComplete
 * fires after a non-empty body is parsed or after any error, but not for an empty body.
 */
using System;
using System.Collections.ObjectModel;
using System.Net;
using System.IO;
using System.Windows.Controls;
using System.Xml.Serialization;
using System.ComponentModel;
using Microsoft.Phone.Controls;
using System.Windows;

using Microsoft.Phone.Shell;

namespace LANDAVEL
{
    /// <summary>
    /// Client for one feed at a time. Parsed results go into Tubes or Comments, and RequestComplete
    /// is raised on the UI dispatcher when a request ends.
    /// </summary>
    public class YoutubeClient
    {
        /// <summary>
        /// These return the same collection instances for the client's whole lifetime, so bindings
        /// keep working across requests.
        /// </summary>
        public ObservableCollection<YouTubeItem> Tubes { get { return Items; } }
        public ObservableCollection<YouTubeCommentItem> Comments { get { return comments; } }

        #region Server links
        public const string YoutubeAPIKey = "YOUR_YOUTUBE_API_KEY";
        public const string YoutubeAPIClient = "YouTubex";
        /// <summary>
        /// Format template where {0} receives the URL-encoded query; BuildSearchLink may append an
        /// orderby parameter.
        /// </summary>
        public const string VideoSearch = "http://gdata.youtube.com/feeds/api/videos?q={0}&format=6&max-results=15&v=2";
        /// <summary>
        /// {0} is a video id.
        /// </summary>
        private const string RelatedSearch = "http://gdata.youtube.com/feeds/api/videos/{0}/related";
        private const string MostRecent = "http://gdata.youtube.com/feeds/api/standardfeeds/most_recent";
        private const string MostViewed = "http://gdata.youtube.com/feeds/api/standardfeeds/most_viewed";
        private const string TopRated = "http://gdata.youtube.com/feeds/api/standardfeeds/top_rated";
        #endregion

        public delegate void On_RequestComplete(YoutubeClient client);
        /// <summary>
        /// Single delegate field invoked with this client; when it is null, nobody is notified.
        /// </summary>
        public On_RequestComplete RequestComplete;

        public string SelfUri { get; internal set; }
        /// <summary>
        /// Empty when the last parsed feed had no next link; GetNext then does nothing.
        /// </summary>
        public string NextUri { get; internal set; }
        /// <summary>
        /// Only the comment parser sets this.
        /// </summary>
        public string TotalResults { get; internal set; }
        private ObservableCollection<YouTubeItem> Items = new ObservableCollection<YouTubeItem>();
        private ObservableCollection<YouTubeCommentItem> comments = new ObservableCollection<YouTubeCommentItem>();
        string Auth = string.Empty;
        public YoutubeClient(string auth)
        {
            Auth = auth;
        }

        /// <summary>
        /// Constructs youtube video search link
        /// </summary>
        /// <param name="o">Default: Relevance</param>
        /// <returns></returns>
        public string BuildSearchLink(string Link, string Query, eYoutubeOrder o = eYoutubeOrder.Relevance)
        {
            // Link must have one {0} slot. Any order other than Published or ViewCount adds
            // nothing. Example: VideoSearch with "cats dogs" and ViewCount yields
            // ...q=cats+dogs&format=6&max-results=15&v=2&orderby=viewCount.
            string e = string.Empty;
            switch (o)
            {
                case eYoutubeOrder.Published:
                    e = "&orderby=published";
                    break;
                case eYoutubeOrder.ViewCount:
                    e = "&orderby=viewCount";
                    break;
            }
            return string.Format(Link, HttpUtility.UrlEncode(Query)) + e; 
        }
        /// <summary>
        /// Formates timestamp
        /// </summary>
        /// <param name="ASecTime"></param>
        /// <returns></returns>
        public string FormatTime(int ASecTime)
        {
            // Produces hh:mm:ss, or mm:ss when hours are zero; every part is padded to two digits.
            // Example: 3725 gives h=1, m=2, s=5, so 01:02:05, while 65 gives 01:05.
            int h = ASecTime / (60 * 60);
            int m = (ASecTime % (60 * 60)) / 60;
            int s = (ASecTime % 60); //seconds remainder
            string hrstr = h == 0 ? "" : h >= 10 ? h.ToString() + ":" : "0" + h.ToString() + ":"; //Highest
            string mnstr = m >= 10 ? m.ToString() + ":" : "0" + m.ToString() + ":";
            string scstr = s >= 10 ? s.ToString() : "0" + s.ToString();
            return string.Format("{0}{1}{2}", hrstr, mnstr, scstr);
        }
        /// <summary>
        /// Extracts text between start and stop indexes.
        /// </summary>
        /// <param name="text"></param>
        /// <param name="sfrom"></param>
        /// <param name="sto"></param>
        /// <param name="start"></param>
        /// <returns></returns>
        public static string ExtractBtw(string text, string sfrom, string sto, int start = 0)
        {
            // Returns the text after the first sfrom found at or after start and before the next
            // sto after it; returns an empty string if either marker is missing. Example: text
            // a<b>c</b> with markers <b> and </b> finds <b> at 1 and </b> at 5, so it returns c.
            string res = "";
            int i = text.IndexOf(sfrom, start);
            if (i != -1)
            {
                int i2 = text.IndexOf(sto, i + sfrom.Length);
                if (i2 != -1)
                {
                    res = text.Substring(i + sfrom.Length, i2 - (i + sfrom.Length));
                }
            }
            return res;
        }

        /// <summary>
        /// vid may be a full URL or a bare video id, which is expanded into the comments feed URL.
        /// Existing comments are cleared before the request is sent.
        /// </summary>
        public void GetComments(string vid)
        {
            comments.Clear();
            string url = vid.Contains("://") ? vid : string.Format("http://gdata.youtube.com/feeds/api/videos/{0}/comments", vid);

            //Create a network request to the API URL.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(new System.Uri(url));
            request.Method = "GET";

            //Call the URL asychronously.
            request.BeginGetResponse(new AsyncCallback(CommentsComplete), request);
        }

        /// <summary>
        /// Tubes is cleared immediately, so the list stays empty while the new page loads.
        /// </summary>
        public void GetResult(string queryurl)
        {
            Items.Clear();
            //Create a network request to the API URL.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(new System.Uri(queryurl));
            request.Method = "GET";

            //Call the URL asychronously.
            request.BeginGetResponse(new AsyncCallback(QueryComplete), request);
        }

        /// <summary>
        /// Unlike GetResult, this does not clear Tubes, so the next page is appended to the current
        /// one.
        /// </summary>
        public void GetNext()
        {
            if (!string.IsNullOrEmpty(NextUri))
            {
                //Create a network request to the API URL.
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(new System.Uri(NextUri));
                request.Method = "GET";

                //Call the URL asychronously.
                request.BeginGetResponse(new AsyncCallback(QueryComplete), request);
            }
        }

        /// <summary>
        /// Runs on the network callback thread. An error from the request or from the parser is
        /// caught and still triggers RequestComplete. An empty body triggers nothing.
        /// </summary>
        void CommentsComplete(IAsyncResult asynchronousResult)
        {
            //The network request is done and the comments are available.
            string str = string.Empty;
            try
            {
                //Retrieve the request from the async state
                HttpWebRequest request = (HttpWebRequest)asynchronousResult.AsyncState;

                HttpWebResponse response = (HttpWebResponse)request.EndGetResponse(asynchronousResult);
                using (Stream streamResult = response.GetResponseStream())
                using (StreamReader streamReader = new StreamReader(streamResult))
                    str = streamReader.ReadToEnd();

                if (!string.IsNullOrEmpty(str))
                {
                    GetYoutubeComments(str);
                    Deployment.Current.Dispatcher.BeginInvoke(() =>
                    {
                        if (RequestComplete != null)
                            RequestComplete(this);
                    });
                }

            }
            catch //connection has been closed.
            {
                Deployment.Current.Dispatcher.BeginInvoke(() =>
                {
                    if (RequestComplete != null)
                        RequestComplete(this);
                });
            }
        }

        /// <summary>
        /// Same flow as CommentsComplete, but the body is parsed into Tubes.
        /// </summary>
        void QueryComplete(IAsyncResult asynchronousResult)
        {
            //The network request is done and the youtube video is available.
            string str = string.Empty;
            try
            {
                //Retrieve the request from the async state
                HttpWebRequest request = (HttpWebRequest)asynchronousResult.AsyncState;

                HttpWebResponse response = (HttpWebResponse)request.EndGetResponse(asynchronousResult);
                using (Stream streamResult = response.GetResponseStream())
                using (StreamReader streamReader = new StreamReader(streamResult))
                    str = streamReader.ReadToEnd();

                if (!string.IsNullOrEmpty(str))
                {
                    GetYoutubeItems(str);
                    Deployment.Current.Dispatcher.BeginInvoke(() =>
                    {
                        if (RequestComplete != null)
                            RequestComplete(this);
                    });
                }

            }
            catch //connection has been closed.
            {
                Deployment.Current.Dispatcher.BeginInvoke(() =>
                {
                    if (RequestComplete != null)
                        RequestComplete(this);
                });
            }
        }
        /// <summary>
        /// Parser for Google Video API 2.0
        /// </summary>
        /// <param name="source"></param>
        private bool GetYoutubeItems(string source)
        {
            //build self uri
            int sIndex = source.IndexOf("<link rel='self'");
            // The feed is scanned with IndexOf rather than an XML parser, so the markers must
            // match the feed's single-quoted attributes exactly. Each href is taken up to the
            // closing quote after the link tag, and &amp; is unescaped so the URL can be requested
            // again.
            if (sIndex != -1)
                SelfUri = ExtractBtw(source, "href='", "'", sIndex).Replace("&amp;", "&");
            
            sIndex = source.IndexOf("<link rel='next'");
            if (sIndex != -1)
                NextUri = ExtractBtw(source, "href='", "'", sIndex).Replace("&amp;", "&");
            else
                NextUri = string.Empty;

            //handle each entry
            int i2, t, ti = source.IndexOf("<entry");

            string sbstr = string.Empty;
            string thumbTag = string.Empty;
            string thumbUrl = string.Empty;
            string s = "";
            // Each pass cuts one entry, from <entry up to its </entry, into sbstr so the searches
            // below stay inside it. The next entry is then searched from that closing tag.
            while (ti != -1)
            {
                YouTubeItem item = new YouTubeItem();

                i2 = source.IndexOf("</entry", ti);
                sbstr = source.Substring(ti, i2 - ti);

                //check url
                sIndex = sbstr.IndexOf("<link rel='alternate'");
                if (sIndex != -1)
                    item.AltUrl = ExtractBtw(sbstr, "href='", "'", sIndex).Replace("&amp;", "&");

                //get id
                s = ExtractBtw(sbstr, "<yt:videoid>", "</yt:videoid>", 0);
                // yt:videoid is preferred. Otherwise the id element is used, keeping what follows
                // video:, so an id ending in :video:abc123 gives abc123.
                if (string.IsNullOrEmpty(s))
                {
                    s = ExtractBtw(sbstr, "<id>", "</id>", 0);
                    if (s.IndexOf("video:") != -1)
                        s = s.Substring(s.IndexOf("video:") + 6);
                }
                item.VideoId = s;
                
                //title + some
                item.PubDate = ExtractBtw(sbstr, "<published>", "</published>", 0);
                sIndex = sbstr.IndexOf("<author>");
                if (sIndex != -1)
                {
                    // Name and uri are searched from the author tag onward, which skips any
                    // earlier name element in the entry.
                    item.Author = ExtractBtw(sbstr, "<name>", "</name>", sIndex);
                    item.AuthorUri = ExtractBtw(sbstr, "<uri>", "</uri>", sIndex);
                }
                t = sbstr.IndexOf("<title");
                if (t != -1)
                    item.Title = ExtractBtw(sbstr, ">", "</", t).Replace("&amp;", "&");

                sIndex = sbstr.IndexOf("<media:description");
                if (sIndex != -1)
                    item.Description = ExtractBtw(sbstr, ">", "<", sIndex);

                //thumbnail + duration
                thumbUrl = string.Empty;
                // Walks the media:thumbnail tags, keeping the first with height 90 as NormalThumb
                // and the first with height 360 as LargeThumb. The walk stops once both are set.
                t = sbstr.IndexOf("<media:thumbnail");
                while (t != -1)
                {
                    thumbTag = ExtractBtw(sbstr, "<media:thumbnail", "/>", t);
                    // The url attribute is read up to the next space, and then its quotes are
                    // stripped.
                    thumbUrl = ExtractBtw(sbstr, "url=", " ", t);

                    if (thumbUrl.Contains("'"))
                        thumbUrl = thumbUrl.Replace("'",string.Empty);
                    else if (thumbUrl.Contains("\""))
                        thumbUrl = thumbUrl.Replace("\"", string.Empty);

                    if (thumbTag.Contains("height='90'"))
                    {
                        if (string.IsNullOrEmpty(item.NormalThumb))
                            item.NormalThumb = thumbUrl;
                    }
                    else if (thumbTag.Contains("height='360'"))
                    {
                        if (string.IsNullOrEmpty(item.LargeThumb))
                            item.LargeThumb = thumbUrl;
                    }
                    if (!string.IsNullOrEmpty(item.NormalThumb) && !string.IsNullOrEmpty(item.LargeThumb))
                        break;
                    t = sbstr.IndexOf("<media:thumbnail", t + 1);
                }
                // The duration is looked up from the start of the entry, since the loop above can
                // end at -1; an entry without one gets an empty duration.
                int secTime;
                item.Duration = int.TryParse(ExtractBtw(sbstr, "<yt:duration seconds='", "'", 0), out secTime) ? FormatTime(secTime) : string.Empty;

                //get views and rate
                sIndex = sbstr.IndexOf("<yt:statistics");
                if (sIndex != -1)
                {
                    // The count is grouped in threes, trimmed of the leading spaces the format
                    // leaves, and the spaces become dots. For example, 1234567 becomes 1 234 567
                    // and shows as 1.234.567, while 0 formats to spaces only and ends up empty. A
                    // missing, non-numeric or too-large count also leaves ViewCount empty.
                    try
                    {
                        item.ViewCount = int.Parse(ExtractBtw(sbstr, "viewCount='", "'", sIndex)).ToString("### ### ### ###").Trim().Replace(" ", ".");
                    }
                    catch { item.ViewCount = string.Empty; }
                }

                t = sbstr.IndexOf("<gd:rating");
                if (t != -1)
                {
                    // Rating is average divided by max, capped at 1; for example, average 4.5 with
                    // max 5 gives 0.9. A max of 0 or a missing rating tag gives 0.01.
                    double avg, max;

                    // The invariant culture makes a dot decimal parse on any device locale. A
                    // malformed value throws out to QueryComplete's catch, leaving the items added
                    // so far in place.
                    avg = double.Parse(ExtractBtw(sbstr, "average='", "'", t), System.Globalization.CultureInfo.InvariantCulture);
                    max = double.Parse(ExtractBtw(sbstr, "max='", "'", t), System.Globalization.CultureInfo.InvariantCulture);

                    if (max != 0)
                        avg /= max;
                    else
                        avg = 0.01;

                    if (avg > 1) avg = 1;
                    item.Rating = avg;
                }
                else
                    item.Rating = 0.01;

                //get likes
                sIndex = sbstr.IndexOf("<yt:rating");
                // yt:rating supplies the like and dislike counts, kept as raw text.
                if (sIndex != -1)
                {
                    item.numDislikes = ExtractBtw(sbstr, "numDislikes='", "'", sIndex);
                    item.numLikes = ExtractBtw(sbstr, "numLikes='", "'", sIndex);
                }

                Items.Add(item);
                ti = source.IndexOf("<entry", i2);
            }
            return true;
        }



        /// <summary>
        /// Parses a comments feed the same way GetYoutubeItems parses videos, keeping only entries
        /// whose content text is not empty.
        /// </summary>
        private bool GetYoutubeComments(string source)
        {
            //build self uri
            int sIndex = source.IndexOf("<link rel='self'");
            if (sIndex != -1)
                SelfUri = ExtractBtw(source, "href='", "'", sIndex).Replace("&amp;", "&");

            sIndex = source.IndexOf("<link rel='next'");
            if (sIndex != -1)
                NextUri = ExtractBtw(source, "href='", "'", sIndex).Replace("&amp;", "&");
            else
                NextUri = string.Empty;
            // TotalResults holds the total result count reported by the feed, as text.
            TotalResults = ExtractBtw(source,"<openSearch:totalResults>", "<", 0);


            int i2, ti = source.IndexOf("<entry");

            string sbstr = string.Empty;
            string s = "";
            while (ti != -1)
            {
                i2 = source.IndexOf("</entry", ti);
                sbstr = source.Substring(ti, i2 - ti);

                string pubDate = ExtractBtw(sbstr, "<published>", "</published>", 0);
                string author= string.Empty;
                string authorUri= string.Empty;
                string comment = string.Empty;

                // The comment id is the last path segment of the id element, so an id ending in
                // /comments/xyz gives xyz; an id with no slash is kept whole.
                s = ExtractBtw(sbstr, "<id>", "</id>", 0);
                sIndex = s.LastIndexOf("/");
                if (sIndex != -1 && s.Length > sIndex)
                    s = s.Substring(sIndex + 1);

                sIndex = sbstr.IndexOf("<author>");
                if (sIndex != -1)
                {
                    author = ExtractBtw(sbstr, "<name>", "</name>", sIndex);
                    authorUri = ExtractBtw(sbstr, "<uri>", "</uri>", sIndex);
                }
                sIndex = sbstr.IndexOf("<content");
                if (sIndex != -1)
                {
                    // The comment text runs from the > that closes the content tag to the next <;
                    // it is then trimmed, with &amp; unescaped.
                    comment = ExtractBtw(sbstr, ">", "<", sIndex).Trim().Replace("&amp;", "&");
                }
                if (!string.IsNullOrEmpty(comment))
                    comments.Add(new YouTubeCommentItem() { PubDate = pubDate, Author = author, AuthorUri = authorUri, Comment = comment, ID = s });
                ti = source.IndexOf("<entry", i2);
            }
            return true;
        }

        /// <summary>
        /// Gets authorization key
        /// </summary>
        /// <param name="user">Google Account Login</param>
        /// <param name="pass">Google Account Password</param>
        /// <returns></returns>
        public static void Authorize(string user, string pass, Action<string> success)
        {
            // Posts the credentials as a form to the Google account login endpoint. On success it
            // passes whatever Helper.TryGetSubstr extracts between Auth= and a newline to success.
            // An error shows a message box, and an empty extract calls nothing.
            WebClient wc = new WebClient();
            wc.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
            // The API key is sent in the X-GData-Key header as key=value.
            wc.Headers["X-GData-Key"] = string.Format("key={0}", YoutubeAPIKey);

            wc.UploadStringCompleted += (s, e) =>
                {
                    if (e.Error == null)
                    {
                        var a = Helper.TryGetSubstr(e.Result, "Auth=", "\n");
                        if (!string.IsNullOrEmpty(a))
                        {
                            if (success != null)
                                success(a);
                        }
                    }
                    else
                    {
                        MessageBox.Show("Incorrect user info");
                    }
                };
            // User and password go through Uri.EscapeDataString so that characters such as & or =
            // stay inside their form fields.
            wc.UploadStringAsync(new Uri("https://www.google.com/accounts/ClientLogin"), "POST", string.Format("accountType=HOSTED_OR_GOOGLE&Email={0}&Passwd={1}&service=youtube&" + "source=YouTubeX", Uri.EscapeDataString(user), Uri.EscapeDataString(pass)));
        }

    }
}
