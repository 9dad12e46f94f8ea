// Stands in for the web services the app names (video data feed, watch pages, streams and thumbnails, Google suggestions,
// search and sign-in, DropBox API v1, SkyDrive/Live REST, bug-report form) and for the receiver program on the user's PC.
// Host names its answers use, which the phone stand-in reroutes here keeping the Host header (ServiceStandIn.Hosts):
// gdata.youtube.com www.youtube.com youtube.com m.youtube.com r1.googlevideo.example i.ytimg.example google.com
// www.google.com accounts.google.com api.dropbox.com www.dropbox.com api-content.dropbox.com apis.live.net www.reports.example
using System.Globalization;
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using StbImageWriteSharp;

namespace LANDAVEL.Services;

static class Program
{
    static void Main(string[] a)
    {
        string Arg(string n, string d) { int i = Array.IndexOf(a, n); return i >= 0 && i + 1 < a.Length ? a[i + 1] : d; }
        var dir = Path.GetFullPath(Arg("--state", Path.Combine(Path.GetTempPath(), "landavel-services")));
        int rp = int.Parse(Arg("--receiver-port", "5080"));
        var url = ServiceStandIn.Start(dir, int.Parse(Arg("--port", "8090")), rp, Arg("--passcode", null));
        Console.WriteLine($"web services listening on {url}\nPC receiver listening on http://127.0.0.1:{rp}\nstate kept in {dir}");
        ServiceStandIn.Wait();
    }
}

// live: a live broadcast, whose feed entry has no duration; commentsOff: comments are turned off, so a post is refused (403).
class V { public string id, title, author, description, published, fmts; public int duration, views, likes, dislikes; public string[] comments; public bool live, commentsOff; }
class Tok { public string s, k, uid; }
class Cm { public string id, author, text, published; }
class St
{
    public Dictionary<string, string> Codes = new(), GTok = new(), LTok = new(), Recv = new();
    public Dictionary<string, Tok> DTok = new();
    public Dictionary<string, List<Cm>> Comments = new();
    public Dictionary<string, Dictionary<string, string>> Ratings = new();
}
record F(string itag, string q, string type, int rate);

public static class ServiceStandIn
{
    public static readonly string[] Hosts = { "gdata.youtube.com", "www.youtube.com", "youtube.com", "m.youtube.com", "r1.googlevideo.example", "i.ytimg.example", "google.com", "www.google.com", "accounts.google.com", "api.dropbox.com", "www.dropbox.com", "api-content.dropbox.com", "apis.live.net", "www.reports.example" };
    public static string AppKey = "YOUR_DROPBOX_APP_KEY", AppSecret = "YOUR_DROPBOX_APP_SECRET";
    static WebApplication app;
    static string dir, pass;
    static int rport;
    static St st;
    static V[] cat;
    static readonly object L = new();
    static readonly JsonSerializerOptions JO = new() { IncludeFields = true, WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    static readonly F[] Fmts = { new("45", "hd720", "video/webm; codecs=\"vp8.0, vorbis\"", 900), new("22", "hd720", "video/mp4; codecs=\"avc1.64001F, mp4a.40.2\"", 1000), new("18", "medium", "video/mp4; codecs=\"avc1.42001E, mp4a.40.2\"", 400), new("43", "medium", "video/webm; codecs=\"vp8.0, vorbis\"", 350), new("5", "small", "video/x-flv", 200), new("36", "small", "video/3gpp; codecs=\"mp4v.20.3, mp4a.40.2\"", 150), new("37", "hd1080", "video/mp4; codecs=\"avc1.640028, mp4a.40.2\"", 2500) };
    static readonly string[] Stops = { "the", "and", "for", "with", "how", "your", "first", "without", "one", "day", "five" };

    public static string Start(string stateDir, int port = 0, int receiverPort = 5080, string passcode = null, string receiverHost = "127.0.0.1")
    {
        dir = Path.GetFullPath(stateDir); Directory.CreateDirectory(dir); pass = passcode; rport = receiverPort;
        var sf = Path.Combine(dir, "state.json");
        st = File.Exists(sf) ? JsonSerializer.Deserialize<St>(File.ReadAllText(sf), JO) : new St();
        using (var s = typeof(ServiceStandIn).Assembly.GetManifestResourceStream("catalog.json")) cat = JsonSerializer.Deserialize<V[]>(s, JO);
        var b = WebApplication.CreateSlimBuilder();
        b.Logging.ClearProviders();
        b.WebHost.ConfigureKestrel(o => { o.Limits.MaxRequestBodySize = null; o.Listen(IPAddress.Loopback, port); o.Listen(IPAddress.Parse(receiverHost), receiverPort); });
        app = b.Build();
        app.Run(Handle);
        app.StartAsync().GetAwaiter().GetResult();
        return app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First(x => !x.EndsWith(":" + rport)).TrimEnd('/');
    }

    internal static void Wait() => app.WaitForShutdownAsync().GetAwaiter().GetResult();
    public static void Stop() { app?.StopAsync().GetAwaiter().GetResult(); app?.DisposeAsync().AsTask().GetAwaiter().GetResult(); app = null; }

    static async Task Handle(HttpContext c)
    {
        var ms = new MemoryStream();
        await c.Request.Body.CopyToAsync(ms);
        IResult r;
        try { lock (L) r = c.Connection.LocalPort == rport ? Receiver(c, ms.ToArray()) : Serve(c, ms.ToArray()); }
        catch (Exception e) { r = Results.Text(e.Message, statusCode: 400); }
        await r.ExecuteAsync(c);
    }

    static IResult Serve(HttpContext c, byte[] body)
    {
        var q = c.Request.Query;
        string p = c.Request.Path.Value, m = c.Request.Method;
        if (p.StartsWith("/v5.0/")) p = p[5..];
        var s = p.Trim('/').Split('/');
        switch (p)
        {
            case "/watch": return Watch(c);
            case "/videoplayback": return Stream(c);
            case "/complete/search": return Suggest(q["q"]);
            case "/search":
                return Results.Content($"<html><head><title>{X(q["q"])} - Google Search</title></head><body><form action='/search'><input name='q' value='{X(q["q"])}'/></form>"
                    + string.Concat(Find(q["q"], null).Select(v => $"<div><a href='http://{H(c, "www.youtube.com")}/watch?v={v.id}'>{X(v.title)}</a><p>{X(v.description)}</p></div>")) + "</body></html>", "text/html; charset=utf-8");
            // Redirects at once with a new code and never shows a consent page or compares
            // client_id and redirect_uri with registered values. Google asks the user first and
            // refuses a redirect_uri that is not registered.
            case "/o/oauth2/auth":
                {
                    string r = q["redirect_uri"], code = Rnd(24);
                    if (string.IsNullOrEmpty(r)) return Results.Text("redirect_uri missing", statusCode: 400);
                    st.Codes[code] = q["client_id"]; Save();
                    return Results.Redirect(r + (r.Contains('?') ? "&" : "?") + "code=" + code);
                }
            case "/o/oauth2/token":
                {
                    string code = Form(body).GetValueOrDefault("code");
                    // Only the code is checked, and it works once. Google's token endpoint also
                    // checks client_id, client_secret and redirect_uri.
                    if (m != "POST" || code == null || !st.Codes.Remove(code)) return Results.Text("{\n  \"error\" : \"invalid_grant\"\n}", "application/json", statusCode: 400);
                    var t = "ya29." + Rnd(32); st.GTok[t] = "Google user " + (st.GTok.Count + 1); Save();
                    // The token never expires in this stub, though expires_in says 3600. Google's
                    // access tokens stop working after that time.
                    return Results.Text($"{{\n  \"access_token\" : \"{t}\",\n  \"token_type\" : \"Bearer\",\n  \"expires_in\" : 3600\n}}", "application/json");
                }
            case "/live/token":
                {
                    var u = new string(((string)q["user"] ?? "").Where(char.IsLetterOrDigit).ToArray());
                    if (u == "") u = "user";
                    var t = "EwA" + Rnd(32); st.LTok[t] = u; Save();
                    return Results.Json(new { access_token = t, token_type = "bearer", expires_in = 3600, user_id = u }, JO);
                }
            case "/1/oauth/request_token": return OAuth(c, false) == null ? Deny(c, 401, "bad signature") : Pair("req", null);
            // Approves at once and takes the account name from a user query parameter. Dropbox
            // shows the user a sign-in and approval page before redirecting.
            case "/1/oauth/authorize":
                {
                    string t = q["oauth_token"], cb = q["oauth_callback"];
                    if (t == null || !st.DTok.TryGetValue(t, out var k) || k.k != "req") return Deny(c, 401, "unknown token");
                    k.k = "ok"; k.uid = new string(((string)q["user"] ?? "user").Where(char.IsLetterOrDigit).ToArray()); Save();
                    return string.IsNullOrEmpty(cb) ? Results.Content("<html><body>Access approved.</body></html>", "text/html") : Results.Redirect(cb + (cb.Contains('?') ? "&" : "?") + "oauth_token=" + t);
                }
            case "/1/oauth/access_token":
                {
                    var k = OAuth(c, true);
                    if (k == null || k.k != "ok") return Deny(c, 401, "bad signature or token");
                    st.DTok.Remove(q["oauth_token"]);
                    return Pair("acc", k.uid);
                }
            case "/suite/contact2/report.php":
                {
                    if (m != "POST") return Results.StatusCode(405);
                    var f = Form(body);
                    File.AppendAllText(Path.Combine(dir, "reports.txt"), $"--- {DateTime.UtcNow:u}\nemail: {f.GetValueOrDefault("email")}\ntype: {f.GetValueOrDefault("type")}\nsubj: {f.GetValueOrDefault("subj")}\n{f.GetValueOrDefault("text")}\n");
                    return Results.Content("<html><body>Thank you, your report was sent.</body></html>", "text/html");
                }
        }
        if (p.StartsWith("/feeds/api/videos")) return Feeds(c, s, body);
        if (s[0] == "vi" && s.Length == 3) return Thumb(s[1], s[2]);
        if (p.StartsWith("/1/files_put/")) return FilesPut(c, p[13..], body);
        if (s.Length > 1 && (s[0].Equals("me", StringComparison.OrdinalIgnoreCase) || s[0].StartsWith("folder."))) return Live(c, s, body);
        return Results.NotFound();
    }

    // Video data feed
    static IResult Feeds(HttpContext c, string[] s, byte[] body)
    {
        var q = c.Request.Query;
        if (s.Length == 3) return Page(c, Find(q["q"], q["orderby"]), v => Entry(c, v), "Videos matching: " + q["q"]);
        var v = Vid(s[3]);
        // A single-video entry at /feeds/api/videos/{id} gets 404 here. The YouTube data API
        // answered that path with the video's entry.
        if (v == null || s.Length != 5) return Results.NotFound();
        if (s[4] == "related")
        {
            var tw = Words(v.title).Where(x => x.Length > 2 && !Stops.Contains(x)).ToArray();
            return Page(c, cat.Where(x => x != v && Words(x.title).Intersect(tw).Any()).OrderByDescending(x => Words(x.title).Intersect(tw).Count()).ToList(), x => Entry(c, x), "Videos related to " + v.title);
        }
        var seed = (v.comments ?? []).Select((x, i) => new Cm { id = "s" + i, author = x.Split('|')[0], text = x.Split('|')[1], published = DateTime.Parse(v.published, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal).AddDays(i + 1).ToString("yyyy-MM-ddTHH:mm:ss.000Z") });
        if (!st.Comments.TryGetValue(v.id, out var mine)) mine = new();
        string g = c.Request.Host.Value;
        string CE(Cm x) => $"<entry><id>http://{g}/feeds/api/videos/{v.id}/comments/{x.id}</id><published>{x.published}</published><updated>{x.published}</updated><title>{X(x.text.Length > 20 ? x.text[..20] : x.text)}</title><content>{X(x.text)}</content><author><name>{X(x.author)}</name><uri>http://{g}/feeds/api/users/{Uri.EscapeDataString(x.author)}</uri></author></entry>";
        if (c.Request.Method != "POST")
            return s[4] == "comments" ? Page(c, mine.AsEnumerable().Reverse().Concat(seed.Reverse()).ToList(), CE, "Comments on " + v.title) : Results.NotFound();
        var t = Bearer(c);
        // A write here needs only a known bearer token. The YouTube data API also required a
        // developer key in the X-GData-Key header.
        if (t == null || !st.GTok.TryGetValue(t, out var user)) return Deny(c, 401, "token invalid");
        var e = XDocument.Parse(Encoding.UTF8.GetString(body)).Root.Descendants();
        if (s[4] == "ratings")
        {
            string val = e.FirstOrDefault(x => x.Name.LocalName == "rating")?.Attribute("value")?.Value;
            if (val != "like" && val != "dislike") return Results.Text("rating value must be like or dislike", statusCode: 400);
            if (!st.Ratings.TryGetValue(v.id, out var rs)) st.Ratings[v.id] = rs = new();
            rs[user] = val; Save();
            return Xml(Ns("entry") + $"<id>http://{g}/feeds/api/videos/{v.id}/ratings/{Hx(user)[..12]}</id><author><name>{X(user)}</name></author><yt:rating value='{val}'/></entry>", 201);
        }
        if (s[4] != "comments") return Results.NotFound();
        if (v.commentsOff) return Deny(c, 403, "Forbidden");
        string text = e.FirstOrDefault(x => x.Name.LocalName == "content")?.Value;
        if (string.IsNullOrWhiteSpace(text)) return Results.Text("empty comment", statusCode: 400);
        var cm = new Cm { id = Rnd(12), author = user, text = text, published = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.000Z") };
        mine.Add(cm); st.Comments[v.id] = mine; Save();
        return Xml(CE(cm).Replace("<entry>", Ns("entry")), 201);
    }

    static IResult Page<T>(HttpContext c, List<T> all, Func<T, string> f, string title)
    {
        var q = c.Request.Query;
        int s0 = Math.Max(1, Int(q["start-index"], 1)), n = Math.Clamp(Int(q["max-results"], 25), 1, 50);
        string U(int i) => X($"http://{c.Request.Host}{c.Request.Path}?" + string.Join("&", q.Where(k => k.Key != "start-index").Select(k => k.Key + "=" + Uri.EscapeDataString(k.Value)).Append("start-index=" + i)));
        return Xml(Ns("feed") + $"<id>http://{c.Request.Host}{c.Request.Path}</id><updated>{DateTime.UtcNow:yyyy-MM-ddTHH:mm:ss.000Z}</updated><title>{X(title)}</title><link rel='self' type='application/atom+xml' href='{U(s0)}'/>"
            + (s0 - 1 + n < all.Count ? $"<link rel='next' type='application/atom+xml' href='{U(s0 + n)}'/>" : "")
            + $"<author><name>YouTube</name><uri>http://www.youtube.com/</uri></author><openSearch:totalResults>{all.Count}</openSearch:totalResults><openSearch:startIndex>{s0}</openSearch:startIndex><openSearch:itemsPerPage>{n}</openSearch:itemsPerPage>"
            + string.Concat(all.Skip(s0 - 1).Take(n).Select(f)) + "</feed>");
    }

    static string Ns(string el) => $"<{el} xmlns='http://www.w3.org/2005/Atom' xmlns:media='http://search.yahoo.com/mrss/' xmlns:openSearch='http://a9.com/-/spec/opensearch/1.1/' xmlns:gd='http://schemas.google.com/g/2005' xmlns:yt='http://gdata.youtube.com/schemas/2007'>";
    static IResult Xml(string x, int code = 200) => Results.Text("<?xml version='1.0' encoding='UTF-8'?>" + x, "application/atom+xml; charset=UTF-8", Encoding.UTF8, code);

    static string Entry(HttpContext c, V v)
    {
        var rs = st.Ratings.GetValueOrDefault(v.id)?.Values ?? (IEnumerable<string>)[];
        int l = v.likes + rs.Count(x => x == "like"), d = v.dislikes + rs.Count(x => x == "dislike");
        string y = H(c, "www.youtube.com"), i = H(c, "i.ytimg.example"), g = c.Request.Host.Value, a = X(v.author);
        return $"<entry><id>tag:youtube.com,2008:video:{v.id}</id><published>{v.published}</published><updated>{v.published}</updated><title>{X(v.title)}</title>"
            + $"<link rel='alternate' type='text/html' href='http://{y}/watch?v={v.id}'/><author><name>{a}</name><uri>http://{g}/feeds/api/users/{a}</uri></author>"
            + $"<media:group><media:description type='plain'>{X(v.description)}</media:description><media:thumbnail url='http://{i}/vi/{v.id}/default.jpg' height='90' width='120'/>"
            + $"<media:thumbnail url='http://{i}/vi/{v.id}/hqdefault.jpg' height='360' width='480'/>{(v.live ? "" : $"<yt:duration seconds='{v.duration}'/>")}<yt:videoid>{v.id}</yt:videoid></media:group>"
            + (l + d > 0 ? $"<gd:rating average='{(1 + 4.0 * l / (l + d)).ToString("0.##", CultureInfo.InvariantCulture)}' max='5' min='1' numRaters='{l + d}' rel='http://schemas.google.com/g/2005#overall'/>" : "")
            + $"<yt:statistics favoriteCount='0' viewCount='{v.views}'/><yt:rating numDislikes='{d}' numLikes='{l}'/></entry>";
    }

    // Watch pages, streams, thumbnails
    static IResult Watch(HttpContext c)
    {
        var v = Vid(c.Request.Query["v"]);
        if (v == null) return Results.Content("<html><head><title>YouTube</title></head><body>This video is unavailable.</body></html>", "text/html", null, 404);
        string r = H(c, "r1.googlevideo.example"), i = H(c, "i.ytimg.example");
        var map = string.Join(",", Fmts.Where(f => v.fmts == null || v.fmts.Split(',').Contains(f.itag)).Select(f => $"url={Uri.EscapeDataString($"http://{r}/videoplayback?id={v.id}&itag={f.itag}")}\\u0026sig={Sig(v.id, f.itag)}\\u0026type={Uri.EscapeDataString(f.type)}\\u0026quality={f.q}\\u0026itag={f.itag}"));
        return Results.Content($"<!DOCTYPE html><html><head><title>{X(v.title)} - YouTube</title></head><body><h1>{X(v.title)}</h1><p>{X(v.author)}</p><img src='http://{i}/vi/{v.id}/hqdefault.jpg'/><p>{X(v.description)}</p>"
            + $"<script>var ytplayer = {{\"args\": {{\"video_id\": \"{v.id}\", \"url_encoded_fmt_stream_map\": \"{map}\"}}}};</script></body></html>", "text/html; charset=utf-8");
    }

    static IResult Stream(HttpContext c)
    {
        var q = c.Request.Query;
        var v = Vid(q["id"]);
        var f = Fmts.FirstOrDefault(x => x.itag == q["itag"]);
        if (v == null || f == null) return Results.NotFound();
        if (q["signature"] != Sig(v.id, f.itag)) return Results.StatusCode(403);
        var b = new byte[v.duration * f.rate];
        ulong z = BitConverter.ToUInt64(SHA1.HashData(Encoding.UTF8.GetBytes(v.id + "/" + f.itag))) | 1;
        for (int i = 0; i < b.Length; i++) { z ^= z << 13; z ^= z >> 7; z ^= z << 17; b[i] = (byte)z; }
        var mp4 = f.type.StartsWith("video/mp4");
        // The body is pseudo-random bytes seeded from id and itag, with only an ftyp box and an
        // mdat size in front, so it is not playable media. FLV and WebM formats get the same mp4
        // or 3gp ftyp header instead of their own container.
        Encoding.ASCII.GetBytes(mp4 ? "\0\0\0\u0018ftypmp42\0\0\0\0isommp42" : "\0\0\0\u0018ftyp3gp4\0\0\0\03gp43gp6").CopyTo(b, 0);
        BitConverter.GetBytes(IPAddress.HostToNetworkOrder(b.Length - 24)).CopyTo(b, 24);
        Encoding.ASCII.GetBytes("mdat").CopyTo(b, 28);
        return Results.Bytes(b, f.type.Split(';')[0], enableRangeProcessing: true);
    }

    static IResult Thumb(string id, string name)
    {
        var v = Vid(id);
        if (v == null || name != "default.jpg" && name != "hqdefault.jpg") return Results.NotFound();
        // The thumbnail is a colour gradient made from a hash of the id, not a frame of the video.
        int w = name[0] == 'd' ? 120 : 480, h = w * 3 / 4;
        var k = SHA1.HashData(Encoding.UTF8.GetBytes(id));
        var px = new byte[w * h * 3];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                for (int j = 0; j < 3; j++)
                    px[(y * w + x) * 3 + j] = (byte)((k[j] * (w - x) + k[j + 3] * x) / w * (2 * h - y) / (2 * h));
        var ms = new MemoryStream();
        new ImageWriter().WriteJpg(px, w, h, ColorComponents.RedGreenBlue, ms, 85);
        return Results.Bytes(ms.ToArray(), "image/jpeg");
    }

    static string Sig(string id, string itag) => Hx("sig/" + id + "/" + itag)[..32].ToUpperInvariant();

    // Google suggestions
    static IResult Suggest(string q)
    {
        q = (q ?? "").TrimStart();
        int sp = q.LastIndexOf(' ');
        string head = q[..(sp + 1)], last = q[(sp + 1)..].ToLowerInvariant();
        var list = last == "" ? [] : cat.SelectMany(v => Words(v.title + " " + v.description)).Where(w => w.StartsWith(last) && w.Length > 2).Distinct().Order().Take(9).Select(w => head + w).ToList();
        if (q != "" && !q.Contains(' ')) list.Add(q + ".com");
        return Results.Text("<?xml version=\"1.0\"?><toplevel>" + string.Concat(list.Select(x => $"<CompleteSuggestion><suggestion data=\"{X(x)}\"/></CompleteSuggestion>")) + "</toplevel>", "text/xml; charset=utf-8");
    }

    // DropBox
    static IResult Pair(string kind, string uid)
    {
        string t = Rnd(16), s = Rnd(16);
        st.DTok[t] = new Tok { s = s, k = kind, uid = uid }; Save();
        return Results.Text($"oauth_token_secret={s}&oauth_token={t}");
    }

    static Tok OAuth(HttpContext c, bool token)
    {
        var q = c.Request.Query;
        Tok k = null;
        // OAuth parameters are read only from the query string in this stub. Dropbox API v1 also
        // accepted them in an Authorization header.
        if (q["oauth_consumer_key"] != AppKey || token && (q["oauth_token"].Count == 0 || !st.DTok.TryGetValue(q["oauth_token"], out k))) return null;
        var raw = c.Features.Get<IHttpRequestFeature>().RawTarget.Split('?', 2);
        static string E(string x) => Uri.EscapeDataString(x);
        static string D(string x) => Uri.UnescapeDataString(x.Replace('+', ' '));
        var ps = (raw.Length > 1 ? raw[1] : "").Split('&', StringSplitOptions.RemoveEmptyEntries).Select(x => x.Split('=', 2)).Where(x => x[0] != "oauth_signature")
            .Select(x => (n: E(D(x[0])), v: E(D(x.Length > 1 ? x[1] : "")))).OrderBy(x => x.n, StringComparer.Ordinal).ThenBy(x => x.v, StringComparer.Ordinal);
        var norm = string.Join("&", ps.Select(x => x.n + "=" + x.v));
        var hp = c.Request.Host;
        string ho = (hp.Port is null or 80 or 443 ? hp.Host : hp.Value).ToLowerInvariant();
        using var mac = new HMACSHA1(Encoding.ASCII.GetBytes(E(AppSecret) + "&" + E(k?.s ?? "")));
        foreach (var sc in new[] { "https", "http" })
            if (Convert.ToBase64String(mac.ComputeHash(Encoding.ASCII.GetBytes($"{c.Request.Method.ToUpperInvariant()}&{E($"{sc}://{ho}{raw[0]}")}&{E(norm)}"))) == q["oauth_signature"])
                return k ?? new Tok();
        return null;
    }

    static IResult FilesPut(HttpContext c, string rel, byte[] body)
    {
        var k = OAuth(c, true);
        if (k == null || k.k != "acc") return Deny(c, 401, "bad signature or token");
        // Any first path segment is accepted as the root here. Dropbox API v1 accepted only fixed
        // root names such as dropbox and sandbox.
        var root = Path.Combine(dir, "dropbox", k.uid, rel.Split('/')[0]);
        var f = Safe(Path.Combine(dir, "dropbox", k.uid, rel));
        if (f == null || !f.StartsWith(root + "/")) return Results.Text("bad path", statusCode: 400);
        if (c.Request.Query["overwrite"] == "false") f = Unique(f);
        Directory.CreateDirectory(Path.GetDirectoryName(f));
        File.WriteAllBytes(f, body);
        return Results.Json(new { bytes = body.Length, size = body.Length + " bytes", path = "/" + Path.GetRelativePath(root, f), root = Path.GetFileName(root), is_dir = false, rev = Hx(f)[..10], modified = DateTime.UtcNow.ToString("r") }, JO);
    }

    // SkyDrive (Live REST)
    static IResult Live(HttpContext c, string[] s, byte[] body)
    {
        var t = Bearer(c);
        if (t == null || !st.LTok.TryGetValue(t, out var u)) return LErr(401, "request_token_invalid", "The access token isn't valid.");
        string root = Path.Combine(dir, "skydrive", u), d = root, m = c.Request.Method, o = c.Request.Query["overwrite"];
        Directory.CreateDirectory(root);
        int i = 2;
        if (!s[1].Equals("skydrive", StringComparison.OrdinalIgnoreCase))
        {
            i = 1;
            // Folder ids are looked up only among the direct subfolders of the user's root, so a
            // nested folder cannot be addressed. Live REST accepts the id of any folder.
            d = Directory.GetDirectories(root).FirstOrDefault(x => Id(u, x) == s[0]);
            if (d == null) return LErr(404, "resource_not_found", $"The resource '{s[0]}' doesn't exist.");
        }
        if (s.Length == i && m == "POST")
        {
            var f = Safe(Path.Combine(d, JsonDocument.Parse(body).RootElement.GetProperty("name").GetString()));
            if (f == null || f == d) return LErr(400, "request_body_invalid", "The name isn't valid.");
            if (Path.Exists(f)) return LErr(400, "resource_already_exists", "The resource couldn't be created because it already exists.");
            Directory.CreateDirectory(f);
            return Results.Json(Item(u, f), JO, null, 201);
        }
        if (s.Length == i + 1 && s[i] == "files" && m == "GET")
            return Results.Json(new { data = Directory.GetFileSystemEntries(d).Order().Select(x => Item(u, x)) }, JO);
        if (s.Length == i + 2 && s[i] == "files" && m == "PUT")
        {
            var f = Safe(Path.Combine(d, s[i + 1]));
            if (f == null || Directory.Exists(f)) return LErr(400, "request_url_invalid", "The file name isn't valid.");
            if (File.Exists(f) && o == "false") return LErr(400, "resource_already_exists", "The resource couldn't be created because it already exists.");
            if (o == "choosenewname") f = Unique(f);
            File.WriteAllBytes(f, body);
            return Results.Json(new { id = Id(u, f), name = Path.GetFileName(f), size = body.Length }, JO, null, 201);
        }
        return LErr(400, "request_url_invalid", "The URL contains the path '" + c.Request.Path + "', which isn't supported.");
    }

    static string Id(string u, string x) => (Directory.Exists(x) ? "folder." : "file.") + Hx(u + "/" + Path.GetRelativePath(Path.Combine(dir, "skydrive", u), x))[..16];
    static object Item(string u, string x) => new { id = Id(u, x), name = Path.GetFileName(x), type = Directory.Exists(x) ? "folder" : "file", size = Directory.Exists(x) ? 0 : new FileInfo(x).Length, updated_time = File.GetLastWriteTimeUtc(x).ToString("yyyy-MM-ddTHH:mm:ss+0000") };
    static IResult LErr(int code, string e, string msg) => Results.Json(new { error = new { code = e, message = msg } }, JO, null, code);

    // PC receiver
    static IResult Receiver(HttpContext c, byte[] body)
    {
        var q = c.Request.Query;
        if (pass != null && q["key"] != pass) return Results.Text("wrong passcode", statusCode: 403);
        var rd = Path.Combine(dir, "receiver");
        Directory.CreateDirectory(rd);
        var p = c.Request.Path.Value;
        if (p == "/") return Results.Json(new { receiver = "ready", files = Directory.GetFiles(rd).Length });
        if (!p.StartsWith("/upload/") || c.Request.Method != "POST") return Results.NotFound();
        string n = Path.GetFileName(p[8..]), id = null;
        if (n == "") return Results.Text("no file name", statusCode: 400);
        long at = long.TryParse(q["start"], out var a) ? a : 0;
        if (!st.Recv.TryGetValue(n, out var name))
        {
            name = Path.GetFileName(q["mode"] == "rename" ? Unique(Path.Combine(rd, n)) : n);
            st.Recv[id = Rnd(12)] = name; Save();
        }
        using (var fs = new FileStream(Path.Combine(rd, name), id != null && at == 0 ? FileMode.Create : FileMode.OpenOrCreate))
        {
            fs.Position = at;
            fs.Write(body);
        }
        return Results.Text(id != null ? "id=" + id : "ok");
    }

    // helpers
    static List<V> Find(string q, string o)
    {
        var w = Words(q);
        bool Has(string t, string x) => Words(t).Any(y => y.StartsWith(x));
        return cat.Where(v => w.All(x => Has(v.title + " " + v.description, x)))
            .OrderByDescending(v => o == "published" ? DateTime.Parse(v.published, CultureInfo.InvariantCulture).Ticks : o == "viewCount" ? v.views : w.Count(x => Has(v.title, x))).ToList();
    }
    static string[] Words(string s) => Regex.Split((s ?? "").ToLowerInvariant(), @"[^\p{L}\p{N}]+").Where(x => x != "").ToArray();
    static V Vid(string id) => cat.FirstOrDefault(v => v.id == id);
    static string H(HttpContext c, string real) => Hosts.Contains(c.Request.Host.Host.ToLowerInvariant()) ? real : c.Request.Host.Value;
    static string X(string s) => SecurityElement.Escape(s ?? "");
    static int Int(string s, int d) => int.TryParse(s, out var i) ? i : d;
    static string Rnd(int n) => Convert.ToHexString(RandomNumberGenerator.GetBytes(n / 2)).ToLowerInvariant();
    static string Hx(string s) => Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(s))).ToLowerInvariant();
    static Dictionary<string, string> Form(byte[] b) => QueryHelpers.ParseQuery(Encoding.UTF8.GetString(b)).ToDictionary(x => x.Key, x => (string)x.Value);
    static string Bearer(HttpContext c) { string a = c.Request.Headers.Authorization; return a != null && a.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) && a.Length > 7 ? a[7..].Trim() : c.Request.Query["access_token"]; }
    static IResult Deny(HttpContext c, int code, string why) { c.Features.Get<IHttpResponseFeature>().ReasonPhrase = why; return Results.Text(why, statusCode: code); }
    static string Safe(string f) { f = Path.GetFullPath(f); return f.StartsWith(dir + "/") ? f : null; }
    static string Unique(string f)
    {
        string d = Path.GetDirectoryName(f), n = Path.GetFileNameWithoutExtension(f), e = Path.GetExtension(f), r = f;
        for (int i = 1; Path.Exists(r); i++) r = Path.Combine(d, $"{n} ({i}){e}");
        return r;
    }
    static void Save() => File.WriteAllText(Path.Combine(dir, "state.json"), JsonSerializer.Serialize(st, JO));
}
