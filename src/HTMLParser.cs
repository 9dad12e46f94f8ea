/*
 * Collects media and links from a web page whose address and HTML text it is given. ParseAll scans
 * the page first, then downloads and scans each frame, then downloads each linked style sheet and
 * scans it for url() images. Each download replaces SourceHTML and lsource, the shared text every
 * scanner reads. Found items go into Pictures (images, HTML5 video sources, and audio or video
 * files linked from anchors) and Links (titled ordinary anchors). Pictures is handed out in pages
 * of MaxThumb items through Items, Next, Previous and Refresh, with _page as the cursor those
 * methods share.
 */
using Microsoft.Phone.Net.NetworkInformation;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using Microsoft.Phone.BackgroundTransfer;

namespace LANDAVEL
{
    public class HTMLParser
    {
        /// <summary>
        /// Anchors that are neither audio nor video and have readable text; GetAllLinks fills it
        /// and only Clear empties it.
        /// </summary>
        public ObservableCollection<LinkInfo> Links = new ObservableCollection<LinkInfo>();

        /// <summary>
        /// The image scans in GetAllMedia stop once Pictures reaches MaxPics; anchors and video
        /// tags add entries without that check. MaxThumb is the page size.
        /// </summary>
        private const int MaxPics = 500; // 500
        private const int MaxThumb = 15; // 15

        private ObservableCollection<RemotePicture> Pictures = new ObservableCollection<RemotePicture>();
        private List<string> Frames = new List<string>();
        private List<string> Styles = new List<string>();
  
        /// <summary>
        /// SourceHTML is the text being scanned and lsource is its lower-cased copy. Positions are
        /// found in lsource and then cut from SourceHTML, so every assignment to SourceHTML is
        /// followed by refreshing lsource.
        /// </summary>
        private string SourceHTML;
        private string lsource;
        private string PageLink;
        private string _title = string.Empty;
        private int _page;

        /// <summary>
        /// True once there is more than one page, that is, at 16 or more pictures.
        /// </summary>
        public bool isPaged
        {
            get
            {
                return Pictures.Count > MaxThumb;
            }
        }

        public HTMLParser(string link, string source)
        {
            SourceHTML = source;
            PageLink = link;
            lsource = SourceHTML.ToLower();
        }

        /// <summary>
        /// Order matters: the page itself is parsed first, then every frame, then the style
        /// sheets the page links.
        /// </summary>
        public void ParseAll()
        {
            // The frame loop below overwrites SourceHTML, so the original page is kept here for
            // the style search. That search runs on the text as written, so it only finds "<link "
            // in lower case.
            string page = SourceHTML;
            GetHtml5Video(PageLink);
            GetAllLinks(PageLink);
            GetAllMedia(PageLink);
            
            // Frame search runs on the lower-cased text, so tag names match whatever their case;
            // the address is read from SourceHTML as written.
            if (FindFrames(lsource))
            {
                for (int i = 0; i < Frames.Count; i++)
                {
                    // Each frame is downloaded synchronously; an empty frame address yields "" and
                    // its scans find nothing.
                    SourceHTML = GetSyncString(Frames[i]);
                    lsource = SourceHTML.ToLower();
                    GetHtml5Video(Frames[i]);
                    GetAllLinks(Frames[i]);
                    GetAllMedia(Frames[i]);
                }
            }

            if (FindStyles(page, PageLink))
            {
                for (int i = 0; i < Styles.Count; i++)
                {
                    // Style sheets go only through the media scan, which picks up their url()
                    // images.
                    SourceHTML = GetSyncString(Styles[i]);
                    lsource = SourceHTML.ToLower();
                    GetAllMedia(Styles[i]);
                }
            }
        }

        /// <summary>
        /// Only the results are emptied; Frames, Styles and _page keep their values.
        /// </summary>
        public void Clear()
        {
            Pictures.Clear();
            Links.Clear();
        }

        private bool FindFrames(string source)
        {
            string p = "";
            string l = "";
            int c, sc, i;
            // Works on the lower-cased text passed in, so tags match in any case. The loop resumes
            // after each tag's ">" and stops at the first tag with no closing ">".
            int s = source.IndexOf("<frame ");
            while (s != -1) {
                i = source.IndexOf(">", s + 7);
                if (i != -1) {
                    p = source.Substring(s + 7, i - (s + 7));
                    // Only a double-quoted src is read. For the tag <frame name="m" src="a.htm">,
                    // p is name="m" src="a.htm" and sc is 9. The address then starts at s+7+9+5 in
                    // the original-case text and runs 5 characters, giving "a.htm".
                    sc = p.IndexOf("src=\"");
                    if (sc != -1 && p.IndexOf("\"", sc + 5) != -1) {
                        c = p.IndexOf("\"", sc + 5);
                        l = SourceHTML.Substring(s + 7 + sc + 5, c - (sc + 5));
                        // Entities are decoded before unescaping so "a&amp;b%20c" becomes "a&b c".
                        l = Uri.UnescapeDataString(l.Replace("&amp;", "&"));
                        // Relative addresses are resolved against PageLink.
                        Frames.Add(Helper.GetFullLink(PageLink, l));
                    }
                }
                s = i == -1 ? -1 : source.IndexOf("<frame ", i);
            }
            return Frames.Count > 0;
        }

        private bool FindStyles(string source, string LinkToWork)
        {
            string p = "";
            string l = "";
            int i;
            int s = source.IndexOf("<link ");
            while (s != -1) {
                i = source.IndexOf(">", s + 6);
                if (i != -1) {
                    // Helper.ExtractStr takes the href value starting from the tag. Only values
                    // containing ".css", in any case, become style sheets; each is resolved
                    // against LinkToWork, entity-decoded, trimmed and unescaped.
                    p = Helper.ExtractStr(source, "href=\"", "\"", s);
                    if (p.ToLower().Contains(".css")) {
                        p = Helper.GetFullLink(LinkToWork, p).Replace("&amp;", "&").Trim();
                        l = Uri.UnescapeDataString(p);
                        Styles.Add(l);
                    }
                }
                s = i == -1 ? -1 : source.IndexOf("<link ", i);
            }
            return Styles.Count > 0;
        }

        /// <summary>
        /// Removes at most one entry, the first whose href equals the given one ignoring case; with
        /// no match, Pictures is unchanged.
        /// </summary>
        public void DeleteMedia(string href)
        {
            int d = -1;
            for (int i = 0; i < Pictures.Count; i++)
            {
                if (Pictures[i].href.Equals(href, StringComparison.OrdinalIgnoreCase))
                {
                    d = i;
                    break;
                }
            }

            if (d > -1 && d < Pictures.Count)
            {
                Pictures.RemoveAt(d);
            }
        }

        private void GetAllLinks(string LinkToWork)
        {
            Match linkMatch;
            string l = string.Empty;
            string t = string.Empty;
            string base_url = Helper.GetShortUrl(LinkToWork);

            // Lower-cased full links already handled in this call, so each address is classified
            // once per scanned text; repeats between the page and its frames are not caught here.
            List<string> usedLinks = new List<string>();

            // Group 1 is the href value, quoted or not. Group 2 is the text after the tag's first
            // ">" up to the next "<", at least one character long. If the anchor's content starts
            // with a tag, the group takes that tag: <a href="x"><img alt="y"> gives <img alt="y">,
            // and <a href="x"></a> gives "</a>".
            string regex = "(?i)<\\s*?a\\s+[\\S\\s\\x22\\x27\\x3d]*?href=[\\x22\\x27]?([^\\s\\x22\\x27<>]+)[\\x22\\x27]?.*?>(.+?)<";

            for (linkMatch = Regex.Match(SourceHTML, regex, RegexOptions.IgnoreCase | RegexOptions.Compiled);
                 linkMatch.Success;
                 linkMatch = linkMatch.NextMatch())      
            {
                l = linkMatch.Groups[1].Value;
                t = linkMatch.Groups[2].Value;
                // The empty-anchor case above ends up here and is cleared, as is any javascript
                // address.
                if (t.Contains("</a") || l.Contains("javascript"))
                {
                    t = "";
                }

                // Image content takes its alt, or else its title, as link text. Span content takes
                // what ExtractBtw finds between >" and ". Any other markup leaves no text.
                if (t.Contains("<img "))
                {
                    if (t.Contains("alt=\""))
                    {
                        t = Helper.ExtractBtw(t, "alt=\"", "\"");
                    }
                    else if (t.Contains("title=\""))
                    {
                        t = Helper.ExtractBtw(t, "title=\"", "\"");
                    }
                    else
                    {
                        t = "";
                    }
                }
                else if (t.Contains("<span "))
                {
                    t = Helper.ExtractBtw(t, ">\"", "\"");
                }
                else if (t.Contains("<"))
                {
                    t = "";
                }

                // Resolved against the address being scanned, then entity-decoded and trimmed
                // before the duplicate check.
                l = Helper.GetFullLink(LinkToWork, l).Replace("&amp;", "&").Trim();

                if (usedLinks.IndexOf(l.ToLower()) == -1)
                {
                    usedLinks.Add(l.ToLower());

                    // Video and audio addresses are inserted at the front of Pictures, so they
                    // reach the first page, with later ones ahead of earlier ones. They are kept
                    // even without link text.
                    if (Helper.isVideo(l))
                    {
                        Pictures.Insert(0, new RemotePicture(l, Helper.GetFileNameFromLink(l), RPMediaType.Video));
                    }
                    else if (Helper.isAudio(l))
                    {
                        Pictures.Insert(0, new RemotePicture(l, Helper.GetFileNameFromLink(l), RPMediaType.Audio));
                    }
                    else if (!string.IsNullOrWhiteSpace(t) && !l.Contains("#"))
                    {
                        Links.Add(new LinkInfo(l, t));
                    }
                }
            }

            usedLinks.Clear();
        }

        private void GetHtml5Video(string LinkToWork)
        {
            string p = string.Empty;
            string w = string.Empty;

            string base_url = Helper.GetShortUrl(LinkToWork);

            // Searched in SourceHTML as written, so only lower-case video tags are seen, and only
            // within the block ExtractBtw returns.
            int v = SourceHTML.IndexOf("<video");
            if (v != -1)
            {
                w = Helper.ExtractBtw(SourceHTML, "<video ", "</video");
                if (!string.IsNullOrEmpty(w))
                {
                    int sc = w.IndexOf("src=\"");
                    // Every double-quoted src in that block becomes a Video entry, including those
                    // of nested tags. Each file name is given a ".mp4" extension, and no entry is
                    // checked against earlier ones.
                    while (sc != -1)
                    {
                        int c = w.IndexOf("\"", sc + 5);
                        if (c != -1 && c > sc)
                        {
                            p = w.Substring(sc + 5, c - (sc + 5));
                            p = p.Replace("&amp;", "&").Trim();
                            p = Helper.GetFullLink(LinkToWork, p);
                            Pictures.Add(new RemotePicture(p, Helper.SetFileExt(Helper.GetFileNameFromLink(p), ".mp4"), RPMediaType.Video));
                            // Scanning resumes after the closing quote; a src with no closing
                            // quote ends the loop.
                            sc = w.IndexOf("src=\"", c + 1);
                        }
                        else
                        {
                            sc = -1;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Blocking download of url as text; for a null or empty url it returns "" without making
        /// any request.
        /// </summary>
        public string GetSyncString(string url)
        {
            string result = string.Empty;
            if (string.IsNullOrEmpty(url))
            {
                return result;
            }

            HttpWebRequest myrequest = WebRequest.CreateHttp(url);

            // The using block disposes the response even if reading throws.
            using (System.Net.WebResponse resp = myrequest.GetResponse())
            if (resp != null)
            {
                StringBuilder sb = new StringBuilder(100000);
                BinaryReader br = new BinaryReader(resp.GetResponseStream());
                // Each 1024-byte chunk is decoded on its own with this encoder and appended, so
                // the charset the server declares plays no part.
                System.Text.Encoding enc = new LANDAVEL.Encoders.Windows1251Encoding();

                byte[] buffer = new byte[1024];
                int read = 0;

                while ((read = br.Read(buffer, 0, buffer.Length)) != 0)
                {
                    sb.Append(enc.GetString(buffer, 0, read));
                }

                br.Close();
                result = sb.ToString();
            }

            return result;
        }

        /// <summary>
        /// Two passes over the current text, both bounded by MaxPics: first url(...) references,
        /// then img tags. usedLinks only covers this call.
        /// </summary>
        private void GetAllMedia(string LinkToWork)
        {
            string l = string.Empty;
            string t = string.Empty;
            string cl = string.Empty;

            string base_url = Helper.GetShortUrl(LinkToWork);
            string text = string.Empty;

            List<string> usedLinks = new List<string>();

            //images from css
            int i = lsource.IndexOf("url(");
            int e;
            int sc, c;
            while (i != -1 && Pictures.Count < MaxPics)
            {
                e = lsource.IndexOf(")", i + 4);
                if (e != -1)
                {
                    // The position comes from lsource and the text from SourceHTML, so the address
                    // keeps its case. Quotes are stripped, so url('//h/a.png') yields //h/a.png.
                    l = SourceHTML.Substring(i + 4, e - (i + 4));
                    l = l.Replace("&amp;", "&");
                    l = l.Replace("\"", string.Empty).Replace("'", string.Empty).Trim();
                    
                    if (Helper.isImage(l) || l.ToLower().Contains("ytimg.com"))
                    {
                        // An address is kept only if it passes Helper.isImage or mentions
                        // ytimg.com. It must also contain "//", not be a data: URI, and have no
                        // brace, hash or parenthesis. So //h/a.png passes and is resolved by
                        // GetFullLink, while img/a.png fails the "//" test.
                        if (l.IndexOf("data:") != -1 || l.IndexOf("//") == -1 || l.LastIndexOfAny(new char[] { '{', '}', '#', '(', ')' }) != -1)
                        {
                            l = "";
                        }
                        else
                        {
                            l = Helper.GetFullLink(LinkToWork, l);
                        }
                    }
                    else
                    {
                        l = "";
                    }

                    // Addresses containing "%2F#", and ones already added in this call, are
                    // skipped.
                    if (!string.IsNullOrEmpty(l) && l.IndexOf("%2F#") == -1 && !usedLinks.Contains(l.ToLower()))
                    {
                        usedLinks.Add(l.ToLower());
                        Pictures.Add(new RemotePicture(l, Helper.GetFileNameFromLink(l)));
                    }
                }

                // A url( with no ")" after it ends the pass.
                i = e == -1 ? -1 : lsource.IndexOf("url(", e);
            }
            //end css images

            //images from img tags
            i = lsource.IndexOf("<img ");
            while (i != -1 && Pictures.Count < MaxPics)
            {
                e = lsource.IndexOf(">", i + 5);
                if (e != -1)
                {
                    t = SourceHTML.Substring(i + 5, e - (i + 5));
                    cl = t.ToLower();
                    // Attributes are located in the lower-cased cl but read from t, so SRC in any
                    // case matches; only a double-quoted value is read.
                    sc = cl.IndexOf("src=\"");
                    if (sc != -1)
                    {
                        c = cl.IndexOf("\"", sc + 5);
                        l = c == -1 ? "" : t.Substring(sc + 5, c - (sc + 5));
                        l = l.Replace("&amp;", "&");
                        l = l.Replace("\"", string.Empty).Replace("'", string.Empty).Trim();
                        // On top of the url() rules, an address needs a dot, and .gif and .css
                        // addresses are dropped.
                        if (l.IndexOf(".") == -1 || l.IndexOf("data:") != -1 || l.IndexOf("//") == -1 || l.ToLower().Contains(".gif") || l.ToLower().Contains(".css") || l.LastIndexOfAny(new char[] { '{', '}', '#', '(', ')' }) != -1)
                        {
                            l = "";
                        }
                        else
                        {
                            l = Helper.GetFullLink(LinkToWork, l);
                        }

                        if (l.Length > 0)
                        {
                            text = "";
                            // The caption is the alt text, or the file name from the link when alt
                            // is missing or blank.
                            sc = cl.IndexOf("alt=\"");
                            if (sc != -1)
                            {
                                c = cl.IndexOf("\"", sc + 5);
                                text = c == -1 ? "" : t.Substring(sc + 5, c - (sc + 5));
                            }
                            
                            if (string.IsNullOrWhiteSpace(text))
                            {
                                text = Helper.GetFileNameFromLink(l);
                            }

                            if (!string.IsNullOrEmpty(l) && !usedLinks.Contains(l.ToLower()))
                            {
                                usedLinks.Add(l.ToLower());
                                Pictures.Add(new RemotePicture(l, text));
                            }
                        }
                    }
                }

                // Resumes after the tag's ">"; an img tag with no ">" ends the pass.
                i = e == -1 ? -1 : lsource.IndexOf("<img ", e);
            }
            //end images
        }

        /// <summary>
        /// True when a further non-empty page exists. With 31 pictures, 31/15 = 2, so pages 0 and 1
        /// pass and page 2 fails. With 30, page 1 fails because (1+1)*15 == 30, so no empty third
        /// page is offered.
        /// </summary>
        public bool CanGoForward()
        {
            return (Pictures.Count > MaxThumb &&
            _page < Pictures.Count / MaxThumb &&
            ((_page + 1) * MaxThumb != Pictures.Count));
        }

        public bool CanGoBack()
        {
            return (_page > 0);
        }

        /// <summary>
        /// Builds a new collection holding page index, from index*MaxThumb up to the smaller of the
        /// next page start and Count, calling GetPicture on each item first. With 31 pictures,
        /// index 2 holds only item 30.
        /// </summary>
        public ObservableCollection<RemotePicture> Items(int index)
        {
            ObservableCollection<RemotePicture> ret = new ObservableCollection<RemotePicture>();

            int size = ((index + 1) * MaxThumb < Pictures.Count ? (index + 1) * MaxThumb : Pictures.Count);
            for (int i = (index) * MaxThumb; i < size; i++)
            {
                Pictures[i].GetPicture();
                ret.Add(Pictures[i]);
            }

            return ret;
        }

        /// <summary>
        /// Moves the cursor before loading, so callers check CanGoForward or CanGoBack first.
        /// </summary>
        public ObservableCollection<RemotePicture> Next()
        {
            _page++;
            return Items(_page);
        }

        public ObservableCollection<RemotePicture> Previous()
        {
            _page--;
            return Items(_page);
        }

        public ObservableCollection<RemotePicture> Refresh()
        {
            // Pulls _page back to the last page after removals: 16 pictures allow page 1, while 15
            // give (15-1)/15 = 0. With none, -1/15 truncates to 0, so page 0 returns an empty
            // collection.
            _page = Math.Min(_page, (Pictures.Count - 1) / MaxThumb);
            return Items(_page);
        }

        /// <summary>
        /// Returns "0" when empty and the bare count when everything fits on one page. Otherwise it
        /// gives the count plus the shown range: 31 pictures on page 1 give "31, 16 - 30", and on
        /// page 2 give "31, 31 - 31".
        /// </summary>
        public string GetStringStatus()
        {
            int size = ((_page + 1) * MaxThumb < Pictures.Count ? (_page + 1) * MaxThumb : Pictures.Count);
            string stringstatus = "0";
            if (Pictures.Count > 0)
            {
                if (Pictures.Count > MaxThumb)
                {
                    stringstatus = string.Format("{0}, {1} - {2}", Pictures.Count, _page * MaxThumb + 1, size);
                }
                else
                {
                    stringstatus = string.Format("{0}", Pictures.Count);
                }
            }

            return stringstatus;
        }

        /// <summary>
        /// Removal does not move _page; Refresh brings it back in range.
        /// </summary>
        public void RemovePicture(RemotePicture item)
        {
            if (Pictures.Contains(item))
            {
                Pictures.Remove(item);
            }
        }
    }
}
