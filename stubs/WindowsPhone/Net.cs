// Stand-in for the phone's networking: System.Net.WebClient of Windows Phone (events raised on the
// caller's UI thread, OpenWriteAsync with WriteStreamClosed), System.Net.HttpUtility, and
// Microsoft.Phone.Net.NetworkInformation.NetworkInterface (what this machine has). PhoneNet sends
// the hosts of the web services the app names to PHONE_WEB_SERVICES when that is set.
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace System.Windows
{
    public static class PhoneNet
    {
        public static readonly string[] Hosts =
        {
            "gdata.youtube.com", "www.youtube.com", "youtube.com", "m.youtube.com", "i.ytimg.com", "i.ytimg.example", "r1.googlevideo.example", "google.com", "www.google.com",
            "accounts.google.com", "suggestqueries.google.com", "api.dropbox.com", "www.dropbox.com", "api-content.dropbox.com",
            "apis.live.net", "www.reports.example",
        };
        static bool done;
        static string Target { get { var t = Environment.GetEnvironmentVariable("PHONE_WEB_SERVICES"); return string.IsNullOrEmpty(t) ? null : t.TrimEnd('/'); } }

        /// <summary>Registers the service hosts with WebRequest when PHONE_WEB_SERVICES is set.</summary>
        public static void Reroute()
        {
            lock (Hosts)
            {
                if (done || Target == null) return;
                done = true;
                var c = new Creator();
                foreach (var h in Hosts) { WebRequest.RegisterPrefix("http://" + h + "/", c); WebRequest.RegisterPrefix("https://" + h + "/", c); }
            }
        }
        /// <summary>The address a request for u goes to: the stand-in's for a service host, else u.</summary>
        public static Uri Map(Uri u)
        {
            var t = Target;
            if (t == null || u == null || !u.IsAbsoluteUri || !Hosts.Contains(u.Host, StringComparer.OrdinalIgnoreCase)) return u;
            return new Uri(t + u.PathAndQuery);
        }
        /// <summary>An HttpWebRequest for u, sent to Map(u) with u's Host kept.</summary>
        public static HttpWebRequest Request(Uri u)
        {
            var m = Map(u);
            var r = (HttpWebRequest)WebRequest.CreateDefault(m);
            if (m != u) r.Headers["Host"] = u.Authority;
            return r;
        }
        class Creator : IWebRequestCreate { public WebRequest Create(Uri uri) { return Request(uri); } }
    }
}

namespace System.Net
{
    public class WebClient
    {
        public WebHeaderCollection Headers { get; set; } = new WebHeaderCollection();
        public event DownloadStringCompletedEventHandler DownloadStringCompleted;
        public event UploadStringCompletedEventHandler UploadStringCompleted;
        public event OpenWriteCompletedEventHandler OpenWriteCompleted;
        public event UploadProgressChangedEventHandler UploadProgressChanged;
        public event WriteStreamClosedEventHandler WriteStreamClosed;

        static void Raise(SynchronizationContext c, Action a) { if (c != null) c.Post(_ => a(), null); else a(); }
        HttpWebRequest Make(Uri u, string method)
        {
            var r = (HttpWebRequest)WebRequest.Create(u);
            r.Method = method;
            foreach (string k in Headers)
            {
                var v = Headers[k];
                switch (k.ToLowerInvariant())
                {
                    case "content-type": r.ContentType = v; break;
                    case "user-agent": r.UserAgent = v; break;
                    case "accept": r.Accept = v; break;
                    case "referer": r.Referer = v; break;
                    default: r.Headers[k] = v; break;
                }
            }
            return r;
        }
        static string Read(WebRequest r)
        {
            using (var resp = r.GetResponse())
            using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8, true))
                return sr.ReadToEnd();
        }
        void Run(Func<string> f, Action<string, Exception> done)
        {
            var c = SynchronizationContext.Current;
            Task.Run(() =>
            {
                string res = null; Exception err = null;
                try { res = f(); } catch (Exception e) { err = e; }
                Raise(c, () => done(res, err));
            });
        }

        public void DownloadStringAsync(Uri address)
        {
            Run(() => Read(Make(address, "GET")), (r, e) => { var h = DownloadStringCompleted; if (h != null) h(this, new DownloadStringCompletedEventArgs(r, e)); });
        }
        public void UploadStringAsync(Uri address, string method, string data)
        {
            Run(() =>
            {
                var r = Make(address, method);
                var b = Encoding.UTF8.GetBytes(data ?? "");
                r.ContentLength = b.Length;
                using (var s = r.GetRequestStream()) s.Write(b, 0, b.Length);
                return Read(r);
            }, (r, e) => { var h = UploadStringCompleted; if (h != null) h(this, new UploadStringCompletedEventArgs(r, e)); });
        }
        /// <summary>Gives a stream to write the body into; closing it sends the request, reports
        /// UploadProgressChanged while sending and WriteStreamClosed when done.</summary>
        public void OpenWriteAsync(Uri address, string method)
        {
            var c = SynchronizationContext.Current;
            var w = new WriteStream(this, address, method, c);
            // OpenWriteCompleted always carries no error and fires before any connection is tried.
            // A bad address or a refused connection therefore shows up only later, in
            // WriteStreamClosed, where the platform's client reports a failure to open the request
            // in OpenWriteCompleted.
            Task.Run(() => Raise(c, () => { var h = OpenWriteCompleted; if (h != null) h(this, new OpenWriteCompletedEventArgs(w)); }));
        }

        class WriteStream : MemoryStream
        {
            readonly WebClient wc; readonly Uri u; readonly string m; readonly SynchronizationContext c; bool sent;
            public WriteStream(WebClient wc, Uri u, string m, SynchronizationContext c) { this.wc = wc; this.u = u; this.m = m; this.c = c; }
            protected override void Dispose(bool disposing)
            {
                if (disposing && !sent) { sent = true; var body = ToArray(); Task.Run(() => wc.Send(u, m, body, c)); }
                base.Dispose(disposing);
            }
        }
        void Send(Uri u, string method, byte[] body, SynchronizationContext c)
        {
            Exception err = null;
            try
            {
                var r = Make(u, method);
                r.ContentLength = body.Length;
                using (var s = r.GetRequestStream())
                {
                    int o = 0;
                    do
                    {
                        int n = Math.Min(65536, body.Length - o);
                        s.Write(body, o, n);
                        o += n;
                        int p = body.Length == 0 ? 100 : (int)(o * 100L / body.Length);
                        Raise(c, () => { var h = UploadProgressChanged; if (h != null) h(this, new UploadProgressChangedEventArgs(p)); });
                    } while (o < body.Length);
                }
                r.GetResponse().Close();
            }
            catch (Exception e) { err = e; }
            Raise(c, () => { var h = WriteStreamClosed; if (h != null) h(this, new WriteStreamClosedEventArgs(err)); });
        }
    }

    public delegate void DownloadStringCompletedEventHandler(object sender, DownloadStringCompletedEventArgs e);
    public delegate void UploadStringCompletedEventHandler(object sender, UploadStringCompletedEventArgs e);
    public delegate void OpenWriteCompletedEventHandler(object sender, OpenWriteCompletedEventArgs e);
    public delegate void UploadProgressChangedEventHandler(object sender, UploadProgressChangedEventArgs e);
    public delegate void WriteStreamClosedEventHandler(object sender, WriteStreamClosedEventArgs e);

    public class DownloadStringCompletedEventArgs : AsyncCompletedEventArgs
    {
        readonly string r;
        internal DownloadStringCompletedEventArgs(string r, Exception e) : base(e, false, null) { this.r = r; }
        public string Result { get { RaiseExceptionIfNecessary(); return r; } }
    }
    public class UploadStringCompletedEventArgs : AsyncCompletedEventArgs
    {
        readonly string r;
        internal UploadStringCompletedEventArgs(string r, Exception e) : base(e, false, null) { this.r = r; }
        public string Result { get { RaiseExceptionIfNecessary(); return r; } }
    }
    public class OpenWriteCompletedEventArgs : AsyncCompletedEventArgs
    {
        readonly Stream r;
        internal OpenWriteCompletedEventArgs(Stream r) : base(null, false, null) { this.r = r; }
        public Stream Result { get { RaiseExceptionIfNecessary(); return r; } }
    }
    /// <summary>
    /// Only ProgressPercentage is carried. The platform class also reports bytes sent and total
    /// bytes to send, which read as zero or are absent here.
    /// </summary>
    public class UploadProgressChangedEventArgs : ProgressChangedEventArgs
    {
        internal UploadProgressChangedEventArgs(int percent) : base(percent, null) { }
    }
    public class WriteStreamClosedEventArgs : EventArgs
    {
        internal WriteStreamClosedEventArgs(Exception e) { Error = e; }
        public Exception Error { get; private set; }
    }

    public static class HttpUtility
    {
        public static string UrlEncode(string url) { return WebUtility.UrlEncode(url); }
    }
}

namespace Microsoft.Phone.Net.NetworkInformation
{
    using Sys = System.Net.NetworkInformation;

    public enum NetworkInterfaceType { None = 0, Unknown = 1, Ethernet = 6, Wireless80211 = 71, MobileBroadbandGsm = 145, MobileBroadbandCdma = 146 }

    public class NetworkInterface
    {
        /// <summary>Wi-Fi if an operational link of this machine is wireless, Ethernet for any other
        /// operational non-loopback link, else None.</summary>
        public static NetworkInterfaceType NetworkInterfaceType
        {
            get
            {
                // MobileBroadbandGsm, MobileBroadbandCdma and Unknown are never returned, whatever
                // links this machine has. A cellular-only phone connection therefore cannot be
                // imitated.
                var up = Sys.NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == Sys.OperationalStatus.Up
                    && n.NetworkInterfaceType != Sys.NetworkInterfaceType.Loopback && n.NetworkInterfaceType != Sys.NetworkInterfaceType.Tunnel).ToList();
                return up.Any(n => n.NetworkInterfaceType == Sys.NetworkInterfaceType.Wireless80211) ? NetworkInterfaceType.Wireless80211
                    : up.Count > 0 ? NetworkInterfaceType.Ethernet : NetworkInterfaceType.None;
            }
        }
    }
}
