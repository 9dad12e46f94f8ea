// Stand-in for the Windows Phone WebBrowser control: fetches pages over HTTP (the web services'
// hosts rerouted as the phone stand-in's network says), raises Navigating for each address
// including redirects, then Navigated and LoadCompleted, or NavigationFailed. Scripts are not
// run: only the page title script answers; other scripts fail as a page refusing them would.
using System;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Navigation;

namespace Microsoft.Phone.Controls
{
    public class NavigatingEventArgs : NavigatingCancelEventArgs { }
    public class NotifyEventArgs : EventArgs { public NotifyEventArgs(string value) { Value = value; } public string Value { get; private set; } }

    public class WebBrowser : System.Windows.Controls.Control
    {
        int generation;
        string html = "";
        Uri source;
        public bool IsScriptEnabled { get; set; }
        public Uri Source { get { return source; } set { Navigate(value); } }
        public event EventHandler<NavigatingEventArgs> Navigating;
        public event EventHandler<NavigationEventArgs> Navigated;
        public event LoadCompletedEventHandler LoadCompleted;
        public event NavigationFailedEventHandler NavigationFailed;
        public event EventHandler<NotifyEventArgs> ScriptNotify;

        public void Navigate(Uri uri) { Navigate(uri, null, null); }
        public void Navigate(Uri uri, byte[] postData, string headers)
        {
            int gen = Interlocked.Increment(ref generation);
            var d = Deployment.Current.Dispatcher;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    for (int hop = 0; hop < 10; hop++)
                    {
                        var args = new NavigatingEventArgs { Uri = uri, NavigationMode = NavigationMode.New };
                        if (!d.Invoke(() => { if (gen != generation) return false; if (Navigating != null) Navigating(this, args); return !args.Cancel; })) return;
                        var req = (HttpWebRequest)WebRequest.Create(uri);
                        req.AllowAutoRedirect = false;
                        if (!string.IsNullOrEmpty(headers))
                            foreach (var line in headers.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries))
                            {
                                int c = line.IndexOf(':');
                                if (c > 0) req.Headers[line.Substring(0, c).Trim()] = line.Substring(c + 1).Trim();
                            }
                        if (postData != null)
                        {
                            req.Method = "POST";
                            req.ContentType = "application/x-www-form-urlencoded";
                            using (var s = req.GetRequestStream()) s.Write(postData, 0, postData.Length);
                        }
                        HttpWebResponse resp;
                        try { resp = (HttpWebResponse)req.GetResponse(); }
                        catch (WebException we) when (we.Response != null) { resp = (HttpWebResponse)we.Response; }
                        using (resp)
                        {
                            int code = (int)resp.StatusCode;
                            if (code >= 300 && code < 400 && resp.Headers["Location"] != null)
                            {
                                uri = new Uri(uri, resp.Headers["Location"]);
                                postData = null;
                                continue;
                            }
                            string body;
                            // The body is only kept as text for SaveToString and InvokeScript;
                            // nothing is rendered and no script in the page runs, unlike the
                            // phone's control.
                            using (var r = new StreamReader(resp.GetResponseStream())) body = r.ReadToEnd();
                            d.BeginInvoke(() => Show(gen, uri, body));
                            return;
                        }
                    }
                    throw new WebException("Too many redirects");
                }
                catch (Exception ex)
                {
                    d.BeginInvoke(() =>
                    {
                        if (gen != generation) return;
                        if (NavigationFailed != null) NavigationFailed(this, new NavigationFailedEventArgs { Uri = uri, Exception = ex });
                    });
                }
            });
        }
        void Show(int gen, Uri uri, string body)
        {
            if (gen != generation) return;
            source = uri;
            html = body;
            var e = new NavigationEventArgs(null, uri, NavigationMode.New);
            if (Navigated != null) Navigated(this, e);
            if (LoadCompleted != null) LoadCompleted(this, e);
        }
        public void NavigateToString(string text)
        {
            int gen = Interlocked.Increment(ref generation);
            Deployment.Current.Dispatcher.BeginInvoke(() => Show(gen, null, text));
        }
        public string SaveToString() { return html; }
        /// <summary>
        /// In this stub only an eval of document.title.toString() is answered, and only with
        /// IsScriptEnabled set, by matching the first title element in the saved HTML; every other
        /// call throws, whereas the phone's WebBrowser runs the named script function in the page.
        /// </summary>
        public object InvokeScript(string name, params string[] args)
        {
            if (IsScriptEnabled && name == "eval" && args.Length == 1 && args[0] == "document.title.toString()")
            {
                var m = Regex.Match(html, @"<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                return m.Success ? WebUtility.HtmlDecode(m.Groups[1].Value.Trim()) : "";
            }
            throw new SystemException("An unknown error has occurred. Error: 80020101.");
        }
        /// <summary>A tap on a link of the page, which the page's click script hands on with its href.</summary>
        public void TapLink(string href) { if (ScriptNotify != null) ScriptNotify(this, new NotifyEventArgs(href)); }
    }
}

namespace System.Windows.Navigation
{
    public delegate void LoadCompletedEventHandler(object sender, NavigationEventArgs e);
}
