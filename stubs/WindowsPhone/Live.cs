// Stand-in for the Live SDK for Windows Phone (Microsoft.Live, Microsoft.Live.Controls): the
// client calls the Live REST API (https://apis.live.net/v5.0/..., sent where PhoneNet.Map says)
// with the session's bearer token and raises its events on the caller's UI thread; the sign-in
// button asks PHONE_WEB_SERVICES/live/token for a token (a random one when that is unset).
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace Microsoft.Live
{
    public enum LiveConnectSessionStatus { Unknown, Connected, NotConnected }
    public enum OverwriteOption { DoNotOverwrite, Overwrite, Rename }

    public class LiveConnectSession
    {
        internal LiveConnectSession(string token) { AccessToken = token; }
        public string AccessToken { get; private set; }
    }

    public class LiveOperationCompletedEventArgs : AsyncCompletedEventArgs
    {
        internal LiveOperationCompletedEventArgs(IDictionary<string, object> result, string raw, Exception e) : base(e, false, null) { Result = result; RawResult = raw; }
        public IDictionary<string, object> Result { get; private set; }
        public string RawResult { get; private set; }
    }

    public class LiveUploadProgressChangedEventArgs : ProgressChangedEventArgs
    {
        internal LiveUploadProgressChangedEventArgs(int percent) : base(percent, null) { }
    }

    public class LiveConnectClient
    {
        internal static readonly HttpClient Http = new HttpClient();
        readonly LiveConnectSession session;
        public LiveConnectClient(LiveConnectSession session) { this.session = session; }
        public event EventHandler<LiveOperationCompletedEventArgs> GetCompleted, PostCompleted, UploadCompleted;
        public event EventHandler<LiveUploadProgressChangedEventArgs> UploadProgressChanged;

        public void GetAsync(string path) { Send(HttpMethod.Get, path, null, () => GetCompleted); }
        public void PostAsync(string path, IDictionary<string, object> body)
        {
            Send(HttpMethod.Post, path, new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"), () => PostCompleted);
        }
        public void UploadAsync(string path, string fileName, Stream inputStream, OverwriteOption option)
        {
            var c = SynchronizationContext.Current;
            var ow = option == OverwriteOption.Overwrite ? "true" : option == OverwriteOption.Rename ? "choosenewname" : "false";
            var content = new UploadContent(inputStream, p => Raise(c, () => { var h = UploadProgressChanged; if (h != null) h(this, new LiveUploadProgressChangedEventArgs(p)); }));
            Send(HttpMethod.Put, path.TrimEnd('/') + "/files/" + Uri.EscapeDataString(fileName) + "?overwrite=" + ow, content, () => UploadCompleted);
        }

        static void Raise(SynchronizationContext c, Action a) { if (c != null) c.Post(_ => a(), null); else a(); }
        void Send(HttpMethod method, string path, HttpContent body, Func<EventHandler<LiveOperationCompletedEventArgs>> handler)
        {
            var c = SynchronizationContext.Current;
            var u = new Uri("https://apis.live.net/v5.0/" + path.TrimStart('/'));
            Task.Run(async () =>
            {
                IDictionary<string, object> res = null; string raw = null; Exception err = null;
                try
                {
                    var m = PhoneNet.Map(u);
                    var rq = new HttpRequestMessage(method, m) { Content = body };
                    if (m != u) rq.Headers.Host = u.Authority;
                    rq.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.AccessToken);
                    using (var rs = await Http.SendAsync(rq))
                    {
                        raw = await rs.Content.ReadAsStringAsync();
                        // A failed call reaches handlers as a WebException holding the status code
                        // and reason phrase, with RawResult still set to the reply body. The Live
                        // SDK reports failures as LiveConnectException instead.
                        if (!rs.IsSuccessStatusCode) throw new WebException(string.Format("{0} {1}", (int)rs.StatusCode, rs.ReasonPhrase));
                        res = Parse(JsonDocument.Parse(raw).RootElement) as IDictionary<string, object>;
                    }
                }
                catch (Exception e) { err = e; res = null; }
                Raise(c, () => { var h = handler(); if (h != null) h(this, new LiveOperationCompletedEventArgs(res, raw, err)); });
            });
        }
        static object Parse(JsonElement e)
        {
            switch (e.ValueKind)
            {
                case JsonValueKind.Object: return e.EnumerateObject().ToDictionary(p => p.Name, p => Parse(p.Value));
                case JsonValueKind.Array: return e.EnumerateArray().Select(Parse).ToList();
                case JsonValueKind.String: return e.GetString();
                case JsonValueKind.Number: int i; long l; return e.TryGetInt32(out i) ? i : e.TryGetInt64(out l) ? (object)l : e.GetDouble();
                case JsonValueKind.True: return true;
                case JsonValueKind.False: return false;
                default: return null;
            }
        }

        class UploadContent : HttpContent
        {
            readonly Stream s; readonly Action<int> progress;
            public UploadContent(Stream s, Action<int> progress) { this.s = s; this.progress = progress; }
            protected override async Task SerializeToStreamAsync(Stream o, TransportContext ctx)
            {
                long total = s.Length - s.Position, sent = 0;
                var b = new byte[65536]; int n;
                while ((n = await s.ReadAsync(b, 0, b.Length)) > 0)
                {
                    await o.WriteAsync(b, 0, n);
                    sent += n;
                    progress(total == 0 ? 100 : (int)(sent * 100 / total));
                }
            }
            protected override bool TryComputeLength(out long length) { length = s.Length - s.Position; return true; }
        }
    }
}

namespace Microsoft.Live.Controls
{

    public class LiveConnectSessionChangedEventArgs : EventArgs
    {
        internal LiveConnectSessionChangedEventArgs(LiveConnectSessionStatus status, LiveConnectSession session) { Status = status; Session = session; }
        public LiveConnectSessionStatus Status { get; private set; }
        public LiveConnectSession Session { get; private set; }
    }

    /// <summary>The Live sign-in button: a press signs in and raises SessionChanged with the session.</summary>
    public class SignInButton : System.Windows.Controls.Button
    {
        public string ClientId { get; set; }
        public string Scopes { get; set; }
        public event EventHandler<LiveConnectSessionChangedEventArgs> SessionChanged;

        /// <summary>
        /// Unlike the Live SDK's button, which opens the Microsoft account sign-in page, a press
        /// here shows no page and asks the user nothing. It raises SessionChanged once per click,
        /// with Connected and a token, or with NotConnected, a null session and no error detail
        /// whenever the token request fails.
        /// </summary>
        protected override void OnClick()
        {
            base.OnClick();
            var c = SynchronizationContext.Current;
            var svc = Environment.GetEnvironmentVariable("PHONE_WEB_SERVICES");
            Task.Run(async () =>
            {
                LiveConnectSessionChangedEventArgs a;
                try
                {
                    string t = Guid.NewGuid().ToString("N");
                    if (!string.IsNullOrEmpty(svc))
                    {
                        var q = "?user=phone&client_id=" + Uri.EscapeDataString(ClientId ?? "") + "&scope=" + Uri.EscapeDataString(Scopes ?? "");
                        using (var rs = await LiveConnectClient.Http.PostAsync(svc.TrimEnd('/') + "/live/token" + q, new StringContent("")))
                        {
                            t = (await rs.Content.ReadAsStringAsync()).Trim();
                            rs.EnsureSuccessStatusCode();
                            // A JSON reply gives its access_token field as the token; any other
                            // reply body is taken as the token text itself, after trimming.
                            if (t.StartsWith("{")) t = JsonDocument.Parse(t).RootElement.GetProperty("access_token").GetString();
                        }
                    }
                    a = new LiveConnectSessionChangedEventArgs(LiveConnectSessionStatus.Connected, new LiveConnectSession(t));
                }
                catch { a = new LiveConnectSessionChangedEventArgs(LiveConnectSessionStatus.NotConnected, null); }
                Action raise = () => { var h = SessionChanged; if (h != null) h(this, a); };
                if (c != null) c.Post(_ => raise(), null); else raise();
            });
        }
    }
}
