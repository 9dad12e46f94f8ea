/*
 * Drives the get-all page end to end against a small HTTP site that is built once for the class.
 * Each UI test opens the page through the browser page's address box and presses "get all". It
 * then checks the media and link lists, paging, filters, folder options, downloads and the picture
 * save dialog. Serve builds the site and its page text, and Picture makes real PNG and JPEG bodies
 * so that sizes and thumbnails can be checked. The last tests call HTMLParser directly to check
 * captions, skipped tags, duplicate handling, the picture cap and paging by fifteen.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using LANDAVEL.Controls;
using Microsoft.Phone.Shell;
using StbImageWriteSharp;
using Xunit;

namespace LANDAVEL.Tests
{
    /// <summary>
    /// Joins the "app" test collection, so xUnit runs these tests one after another with the other
    /// classes of that collection rather than in parallel. The tests that change shared settings
    /// and put them back depend on this.
    /// </summary>
    [Collection("app")]
    public class GetAllTests
    {
        /// <summary>
        /// Injected by xUnit. It gives the app, its frame, the on-disk storage and the log of shown
        /// messages.
        /// </summary>
        readonly AppFixture f;
        public GetAllTests(AppFixture f) { this.f = f; }

        /// <summary>
        /// Base address of the site without a trailing slash. It is computed once, when the class
        /// is first used, and every test shares that one server.
        /// </summary>
        static readonly string B = Serve();
        /// <summary>
        /// Holds back the /slow.html response until it is set, for at most 30 seconds. It is never
        /// reset, so after the load test sets it, later requests for that page answer at once.
        /// </summary>
        static readonly ManualResetEventSlim Slow = new ManualResetEventSlim();

        /// <summary>The site: a page with 32 media (a video and an audio link, an HTML5 video, inline and linked
        /// style sheet pictures, a failing picture, 24 more, one in a frame at a mixed-case address), links of several kinds, and a slow page.</summary>
        static string Serve()
        {
            // Both variables are captured by the handler below. The page text needs the base
            // address, and that address is known only once the server is running, so page is
            // filled in afterwards.
            string b = null, page = null;
            // Both bodies are 400 by 200 and are built once. Every /img/ request gets one of these
            // two arrays.
            var png = Picture(400, 200, false); var jpg = Picture(400, 200, true);
            b = AppFixture.Serve(c =>
            {
                // Routes on the path alone; the query string and method do not matter except for
                // HEAD.
                string p = c.Request.Url.AbsolutePath; byte[] body;
                // The frame page has one absolute picture and a relative link, frame-doc.doc,
                // which must resolve against /frames/. The style sheet uses an unquoted and a
                // double-quoted url(). An /img/ path without "missing" gets the JPEG when it ends
                // in .jpg and the PNG otherwise. Media, file and doc paths get 3000 zero bytes,
                // and anything else is a 404 with an empty body.
                if (p == "/getall.html") body = Encoding.UTF8.GetBytes(page);
                else if (p == "/slow.html") { Slow.Wait(30000); body = Encoding.UTF8.GetBytes("<html><body>slow</body></html>"); }
                else if (p == "/frames/SideBar.html") body = Encoding.UTF8.GetBytes("<img src=\"" + b + "/img/frame1.png\" alt=\"Frame pic\">\n<a href=\"frame-doc.doc\">Frame doc</a>");
                else if (p == "/css/site.css") body = Encoding.UTF8.GetBytes(".a{background:url(" + b + "/img/css1.png)}\n.b{background:url(\"" + b + "/img/css2.jpg\")}");
                else if (p.StartsWith("/img/") && !p.Contains("missing")) body = p.EndsWith(".jpg") ? jpg : png;
                else if (p.StartsWith("/media/") || p.StartsWith("/files/") || p.StartsWith("/docs/")) body = new byte[3000];
                else { c.Response.StatusCode = 404; body = new byte[0]; }
                // The length is set before any bytes are written, and HEAD requests get the length
                // but no body. Exceptions while writing or closing are swallowed.
                try { c.Response.ContentLength64 = body.Length; if (c.Request.HttpMethod != "HEAD") c.Response.OutputStream.Write(body, 0, body.Length); c.Response.Close(); } catch { }
            }).Prefixes.First().TrimEnd('/');
            // Makes 21 pictures named with a two-digit number. Every third one is a JPEG: i = 1
            // gives p01.png with alt "Pic 1", and i = 3 gives p03.jpg. That makes 7 JPEGs and 14
            // PNGs.
            var pics = string.Concat(Enumerable.Range(1, 21).Select(i => string.Format("<img src=\"{0}/img/p{1:00}.{2}\" alt=\"Pic {1}\">\n", b, i, i % 3 == 0 ? "jpg" : "png")));
            // The page yields 32 media, counted in the order the tests expect. First come
            // song.mp3, clip.mp4 and the HTML5 movie.mov, then the inline style picture. Next are
            // missing, gallery, news and plain, then p01 to p21 at places 9 to 29, the frame
            // picture at 30 and the two style sheet pictures at 31 and 32. It also yields 7 links:
            // Paper, Pack, Setup, About, Gallery by alt, News by title, and Frame doc.
            page = "<html><head><title>Get all</title><link rel=\"stylesheet\" href=\"/css/site.css\">\n<style>.top{background:url('" + b + "/img/inline.png')}</style></head><body>\n"
                + "<frameset><frame src=\"/frames/SideBar.html\"></frameset>\n<img src=\"" + b + "/img/missing.png\" alt=\"gone\">\n"
                + "<a href=\"/media/clip.mp4\">Clip</a>\n<a href=\"/media/song.mp3\">Song</a>\n<a href=\"/docs/paper.pdf\">Paper</a>\n"
                + "<a href=\"/files/pack.zip\">Pack</a>\n<a href=\"/files/setup.exe\">Setup</a>\n<a href=\"/about.html\">About</a>\n<a href=\"#top\">Top</a>\n"
                + "<a href=\"/gallery.html\"><img src=\"" + b + "/img/gallery.png\" alt=\"Gallery\"></a>\n<a href=\"/news.html\"><img src=\"" + b + "/img/news.jpg\" title=\"News\"></a>\n"
                + "<a href=\"/plain.html\"><img src=\"" + b + "/img/plain.png\"></a>\n<a href=\"/bold.html\"><b>Bold</b></a>\n"
                + "<video controls><source src=\"/media/movie.mov\" type=\"video/quicktime\"></video>\n" + pics + "</body></html>";
            // The same value becomes B.
            return b;
        }

        /// <summary>
        /// Encodes a w by h RGB picture as JPEG when jpeg is true and as PNG otherwise.
        /// </summary>
        static byte[] Picture(int w, int h, bool jpeg)
        {
            // Three bytes per pixel; 400 by 200 gives 240000 bytes.
            var px = new byte[w * h * 3];
            // A repeating pattern so the encoders get varied content. The cast keeps the low 8
            // bits: i = 3 gives 7, and i = 110 gives 770 / 3 = 256, which becomes 0.
            for (int i = 0; i < px.Length; i++) px[i] = (byte)(i * 7 / 3);
            var m = new MemoryStream();
            // Quality 90 on the encoder's scale.
            if (jpeg) new ImageWriter().WriteJpg(px, w, h, ColorComponents.RedGreenBlue, m, 90);
            else new ImageWriter().WritePng(px, w, h, ColorComponents.RedGreenBlue, m);
            // ToArray returns every byte written, whatever the stream's position.
            return m.ToArray();
        }

        /// <summary>Opens the page in the browser as the user would, then presses "get all" and waits for the lists.</summary>
        pGetAll OpenGetAll(string path = "/getall.html")
        {
            // The get-all path always starts from the browser page, as a user's would.
            var br = f.Open<BrowserPage>("/BrowserPage.xaml");
            // Typing the address and raising Enter key-up submits it the same way the keyboard
            // does.
            f.Ui(() => { br.tbxAddress.Text = B + path; br.tbxAddress.RaiseKeyUp(System.Windows.Input.Key.Enter); });
            // Waits until the visible tab shows the full address and has stopped navigating. "Get
            // all" is refused while a page loads, as GetAllIsRefusedWhileThePageLoads shows.
            f.Wait(() => Tab(br).Location == B + path && !Tab(br).Navigating);
            f.Ui(() => Bar(br, "get all").RaiseClick());
            // The click navigates, so the new page is only read once the frame holds a pGetAll.
            f.Wait(() => f.Frame.CurrentPage is pGetAll);
            var g = (pGetAll)f.Ui(() => f.Frame.CurrentPage);
            // The link total leaving its zero text, together with a visible application bar, marks
            // the lists as filled.
            f.Wait(() => g.tblTotal.Text != "Total Links: 0" && g.ApplicationBar.IsVisible);
            return g;
        }

        /// <summary>
        /// Uses the first visible tab among the host's children. First throws if none is visible.
        /// </summary>
        static BrowserTab Tab(BrowserPage br) { return br.BrowserHost.Children.OfType<BrowserTab>().First(t => t.Visibility == Visibility.Visible); }

        static ApplicationBarMenuItem Bar(Microsoft.Phone.Controls.PhoneApplicationPage p, string text)
        {
            // Searches the buttons before the menu items, matching on their text. First throws
            // when no item has that text, so a missing bar entry fails the test at this point.
            return p.ApplicationBar.Buttons.Cast<ApplicationBarMenuItem>().Concat(p.ApplicationBar.MenuItems.Cast<ApplicationBarMenuItem>()).First(b => b.Text == text);
        }

        /// <summary>
        /// A snapshot of the rows on the current media page. Later paging does not change the
        /// returned array.
        /// </summary>
        static RemotePicture[] Media(pGetAll g) { return g.lbMedia.Items.Cast<RemotePicture>().ToArray(); }

        /// <summary>
        /// Clicks only when the state differs, so the box ends at v through the same click path a
        /// user takes. It does nothing when the box is already v.
        /// </summary>
        static void Set(CheckBox c, bool v) { if (c.IsChecked != v) c.RaiseClick(); }
        /// <summary>
        /// Works for either list. It returns the anchors of selected links, or the file names of
        /// selected media, in list order.
        /// </summary>
        static string[] Selected(System.Collections.IEnumerable items) { return items.Cast<object>().Where(o => o is LinkInfo ? ((LinkInfo)o).selected : ((RemotePicture)o).selected).Select(o => o is LinkInfo ? ((LinkInfo)o).anchor : ((RemotePicture)o).filename).ToArray(); }

        [Fact]
        public void GetAllCollectsMediaAndLinksOfThePageItsFramesAndStyleSheets()
        {
            var g = OpenGetAll();
            f.Ui(() =>
            {
                // Song and Clip are media, Top is only a hash, and the plain and bold links have
                // no caption the parser uses, so 7 of the 13 links remain.
                Assert.Equal("Total Links: 7", g.tblTotal.Text);
                // Page links come in document order, and the frame's link comes after all of them.
                Assert.Equal(new[] { "Paper", "Pack", "Setup", "About", "Gallery", "News", "Frame doc" }, g.lbLinks.Items.Cast<LinkInfo>().Select(l => l.anchor));
                // The relative frame-doc.doc resolves against the frame's own address, not against
                // the page.
                Assert.Equal(B + "/frames/frame-doc.doc", g.lbLinks.Items.Cast<LinkInfo>().Last().href);
                // Shows the first 15 of 32 rows.
                Assert.Equal("Total Media: 32, 1 - 15", g.tblTotalMedia.Text);
                // Audio, video and the HTML5 video come first, then the inline style picture and
                // then the img tags in order. The failing missing.png is still listed.
                Assert.Equal(new[] { "song.mp3", "clip.mp4", "movie.mov", "inline.png", "missing.png", "gallery.png", "news.jpg", "plain.png", "p01.png" }, Media(g).Take(9).Select(m => m.filename));
                // The relative source of the video tag resolves against the page address.
                Assert.Equal(B + "/media/movie.mov", Media(g)[2].href);
                Bar(g, "next").RaiseClick();
                // Rows 16 to 30 end with frame1.png, because p01 to p21 fill places 9 to 29.
                Assert.Equal("frame1.png", Media(g).Last().filename);
                Bar(g, "next").RaiseClick();
                // The third page holds just the two style sheet pictures, from the unquoted and
                // the quoted url() forms.
                Assert.Equal(new[] { B + "/img/css1.png", B + "/img/css2.jpg" }, Media(g).Select(m => m.href));
            });
        }

        [Fact]
        public void GetAllIsRefusedWhileThePageLoads()
        {
            var br = f.Open<BrowserPage>("/BrowserPage.xaml");
            f.Ui(() => { br.tbxAddress.Text = B + "/slow.html"; br.tbxAddress.RaiseKeyUp(System.Windows.Input.Key.Enter); });
            // The server is holding /slow.html on Slow, so the tab stays in its loading state
            // while "get all" is pressed.
            f.Wait(() => Tab(br).Navigating);
            // Marks the message log so that only messages from this click are read.
            int mark = f.Mark();
            f.Ui(() => Bar(br, "get all").RaiseClick());
            // Releases the server so that the navigation can end.
            Slow.Set();
            // Exactly one message is shown, and no navigation to the get-all page follows.
            Assert.Equal(new[] { "Please wait while loading" }, f.ShownSince(mark));
            Assert.Same(br, f.Ui(() => f.Frame.CurrentPage));
            // Lets the load finish so that the next test starts from a settled tab.
            f.Wait(() => !Tab(br).Navigating);
        }

        [Fact]
        public void MoreThanFifteenMediaArePagedByTheBarButtonsOfTheMediaPivot()
        {
            var g = OpenGetAll();
            f.Ui(() =>
            {
                // On the media pivot the bar has four buttons: filter, options, previous and next.
                Assert.Equal(4, g.ApplicationBar.Buttons.Count);
                Bar(g, "previous").RaiseClick();
                // Previous on the first page leaves the range unchanged.
                Assert.Equal("Total Media: 32, 1 - 15", g.tblTotalMedia.Text);
                Bar(g, "next").RaiseClick();
                Assert.Equal("Total Media: 32, 16 - 30", g.tblTotalMedia.Text);
                Assert.Equal(15, g.lbMedia.Items.Count);
                Bar(g, "next").RaiseClick();
                Bar(g, "next").RaiseClick();
                // Two nexts from 16 - 30: the first reaches 31 - 32 and the second stays there.
                Assert.Equal("Total Media: 32, 31 - 32", g.tblTotalMedia.Text);
                Assert.Equal(2, g.lbMedia.Items.Count);
                Bar(g, "previous").RaiseClick();
                Assert.Equal("Total Media: 32, 16 - 30", g.tblTotalMedia.Text);
                // Index 1 is the links pivot, which has no paging buttons.
                g.gaPivot.SelectedIndex = 1;
                Assert.Equal(new[] { "filter", "options" }, g.ApplicationBar.Buttons.Cast<ApplicationBarMenuItem>().Select(b => b.Text));
                g.gaPivot.SelectedIndex = 0;
                // Returning to the media pivot puts previous and next back after the first two
                // buttons.
                Assert.Equal(new[] { "filter", "options", "previous", "next" }, g.ApplicationBar.Buttons.Cast<ApplicationBarMenuItem>().Select(b => b.Text));
            });
        }

        [Fact]
        public void ShownPicturesLoadWithTheirSizeAndAThumbnailAndAFailedOneShowsTheFailImage()
        {
            var g = OpenGetAll();
            // Only the pictures on page one; the audio and video rows are left out.
            var pics = f.Ui(() => Media(g).Where(m => !m.isMedia).ToArray());
            // Pictures load in the background, so the wait lasts until each has a width or has
            // been marked as unable to download.
            f.Wait(() => pics.All(m => m.Width > 0 || !m.CanDownload));
            f.Ui(() =>
            {
                var failed = pics.Single(m => !m.CanDownload);
                Assert.Equal("missing.png", failed.filename);
                // The failed row shows the app's shared fail image.
                Assert.Same(f.App.FailImage, failed.Picture);
                foreach (var m in pics.Where(m => m != failed))
                {
                    // Size text comes from the real 400 by 200 bodies.
                    Assert.Equal("Width: 400px, Height: 200px", m.Size);
                    // The thumbnail is 100 by 50, a quarter of each side.
                    Assert.Equal(new[] { 100, 50 }, new[] { m.Picture.PixelWidth, m.Picture.PixelHeight });
                }
                // Row 0 (song.mp3) shows the audio icon and row 1 (clip.mp4) the video icon
                // instead of a downloaded picture.
                Assert.Same(f.App.AudioImage, Media(g)[0].Picture);
                Assert.Same(f.App.VideoImage, Media(g)[1].Picture);
            });
        }

        [Fact]
        public void FiltersSelectExactlyTheMatchingRowsOfTheShownPivotAndCancelKeepsThem()
        {
            var g = OpenGetAll();
            f.Ui(() =>
            {
                // Opening a filter hides the application bar until the filter is closed.
                Bar(g, "filter").RaiseClick();
                Assert.Equal(Visibility.Visible, g.mediaFilter.Visibility);
                Assert.False(g.ApplicationBar.IsVisible);
                g.mediaFilter.chbVideo.RaiseClick();
                g.mediaFilter.chbAudio.RaiseClick();
                g.mediaFilter.btnOk.RaiseClick();
                // Checking video and audio selects those three rows in list order.
                Assert.Equal(new[] { "song.mp3", "clip.mp4", "movie.mov" }, Selected(g.lbMedia.Items));
                Bar(g, "filter").RaiseClick();
                // Unchecking audio and pressing OK replaces the selection rather than adding to
                // it.
                Set(g.mediaFilter.chbAudio, false);
                g.mediaFilter.btnOk.RaiseClick();
                Assert.Equal(new[] { "clip.mp4", "movie.mov" }, Selected(g.lbMedia.Items));
                Bar(g, "filter").RaiseClick();
                g.mediaFilter.chbImages.RaiseClick();
                // Checking images and then cancelling leaves the selection as it was.
                g.mediaFilter.btnancel.RaiseClick();
                Assert.Equal(Visibility.Collapsed, g.mediaFilter.Visibility);
                Assert.True(g.ApplicationBar.IsVisible);
                Assert.Equal(new[] { "clip.mp4", "movie.mov" }, Selected(g.lbMedia.Items));

                // With the links pivot shown, "filter" opens the links filter instead of the media
                // one.
                g.gaPivot.SelectedIndex = 1;
                Bar(g, "filter").RaiseClick();
                Assert.Equal(Visibility.Visible, g.linksFilter.Visibility);
                g.linksFilter.chbArchives.RaiseClick();
                g.linksFilter.chbDocs.RaiseClick();
                g.linksFilter.btnOk.RaiseClick();
                // Archives and documents select the .pdf, the .zip and the frame's .doc.
                Assert.Equal(new[] { "Paper", "Pack", "Frame doc" }, Selected(g.lbLinks.Items));
                Bar(g, "filter").RaiseClick();
                g.linksFilter.chbAll.RaiseClick();
                g.linksFilter.btnancel.RaiseClick();
                // Cancel after checking "all" keeps the earlier selection.
                Assert.Equal(new[] { "Paper", "Pack", "Frame doc" }, Selected(g.lbLinks.Items));
                Bar(g, "filter").RaiseClick();
                g.linksFilter.chbHtml.RaiseClick();
                g.linksFilter.chbSoftware.RaiseClick();
                g.linksFilter.btnOk.RaiseClick();
                // Only the .exe and the .html rows remain selected, so the earlier Paper, Pack and
                // Frame doc selection has been replaced.
                Assert.Equal(new[] { "Setup", "About", "Gallery", "News" }, Selected(g.lbLinks.Items));
            });
        }

        [Fact]
        public void OptionsSetTheSaveFolderByDomainDateBothOrTypedNameAndKeepTheChoices()
        {
            var g = OpenGetAll();
            // The date part of the folder name is the short date with its slashes replaced by
            // dots, since a slash would split the folder path.
            string date = DateTime.Now.ToShortDateString().Replace("/", ".");
            try
            {
                f.Ui(() =>
                {
                    var o = g.options;
                    Bar(g, "options").RaiseClick();
                    Assert.Equal(Visibility.Visible, o.Visibility);
                    // With only the domain checked, the name is the host of B.
                    Assert.Equal("127.0.0.1", o.txFolderName.Text);
                    Set(o.chbDomain, false); Set(o.chbDate, true);
                    Assert.Equal(date, o.txFolderName.Text);
                    // A generated name cannot be edited.
                    Assert.False(o.txFolderName.IsEnabled);
                    o.btnOk.RaiseClick();
                    // OK writes both check boxes to the app settings.
                    Assert.Equal(new[] { true, false }, new[] { f.App.settings.DateChecked, f.App.settings.DomainChecked });
                    Bar(g, "options").RaiseClick();
                    Assert.Equal(date, o.txFolderName.Text);
                    Set(o.chbDomain, true);
                    // With both checked, the domain and the date are joined by a dash.
                    Assert.Equal("127.0.0.1-" + date, o.txFolderName.Text);
                    o.btnOk.RaiseClick();
                    Assert.True(f.App.settings.DomainChecked && f.App.settings.DateChecked);
                    Bar(g, "options").RaiseClick();
                    Set(o.chbDomain, false); Set(o.chbDate, false);
                    // With neither checked, the box falls back to the default directory and
                    // becomes editable.
                    Assert.Equal(f.App.settings.DefaultDirectory, o.txFolderName.Text);
                    Assert.True(o.txFolderName.IsEnabled);
                    o.txFolderName.Text = "ga-typed";
                    o.btnancel.RaiseClick();
                    // Cancel leaves the stored choices untouched.
                    Assert.True(f.App.settings.DomainChecked && f.App.settings.DateChecked);
                    Bar(g, "options").RaiseClick();
                    // Reopening shows the stored choices again, not the cancelled edits.
                    Assert.Equal("127.0.0.1-" + date, o.txFolderName.Text);
                    Set(o.chbDomain, false); Set(o.chbDate, false);
                    o.txFolderName.Text = "ga-typed";
                    o.btnOk.RaiseClick();
                    Assert.False(f.App.settings.DomainChecked || f.App.settings.DateChecked);
                    Bar(g, "options").RaiseClick();
                    // A typed name saved with both boxes off is shown again when the options
                    // reopen.
                    Assert.Equal("ga-typed", o.txFolderName.Text);
                    o.btnancel.RaiseClick();
                });
            }
            finally { f.Ui(() => { f.App.settings.DomainChecked = true; f.App.settings.DateChecked = false; }); }
        }

        [Fact]
        public void DownloadSelectedQueuesTheSelectedLinksAndMediaIntoTheSaveFolder()
        {
            var g = OpenGetAll();
            // The save folder for domain-only naming.
            string dir = "shared\\transfers\\127.0.0.1";
            Directory.CreateDirectory(f.OnDisk(dir));
            // Puts a file of the same name in place first, so downloading song.mp3 must pick a new
            // name.
            File.WriteAllText(f.OnDisk(dir + "\\song.mp3"), "taken");
            var pics = f.Ui(() => Media(g));
            // Waits until row 4, missing.png, has failed to load.
            f.Wait(() => !pics[4].CanDownload);
            int mark = f.Mark();
            f.Ui(() =>
            {
                pics[0].selected = pics[4].selected = true;
                Bar(g, "download selected").RaiseClick();
                // Only song.mp3 left the list. The failed picture stays, even though it was
                // selected.
                Assert.Equal("Total Media: 31, 1 - 15", g.tblTotalMedia.Text);
                Assert.DoesNotContain(pics[0], Media(g));
                Assert.Contains(pics[4], Media(g));
                Bar(g, "next").RaiseClick();
                Bar(g, "next").RaiseClick();
                // With 31 rows, two nexts reach the last page, which holds a single row.
                Media(g).Single().selected = true;
                Bar(g, "download selected").RaiseClick();
                Assert.Equal("Total Media: 30, 16 - 30", g.tblTotalMedia.Text);
                // Downloading that lone row empties the last page, so the view falls back to rows
                // 16 - 30.
                Assert.Equal(15, Media(g).Length);
                g.gaPivot.SelectedIndex = 1;
                g.lbLinks.Items.Cast<LinkInfo>().First(l => l.anchor == "Pack").selected = true;
                Bar(g, "download selected").RaiseClick();
                // A downloaded link leaves the link list as well.
                Assert.Equal("Total Links: 6", g.tblTotal.Text);
                Assert.DoesNotContain("Pack", g.lbLinks.Items.Cast<LinkInfo>().Select(l => l.anchor));
            });
            // Media and links report their downloads with different wording.
            Assert.Equal(new[] { "Downloads started : 1 \r\nSaved in: 127.0.0.1", "Downloads started : 1 \r\nSaved in: 127.0.0.1", "1 Downloads started\r\nSaved in: 127.0.0.1" }, f.ShownSince(mark));
            foreach (var n in new[] { "\\song_(1).mp3", "\\pack.zip" })
                f.Wait(() => File.Exists(f.OnDisk(dir + n)) && new FileInfo(f.OnDisk(dir + n)).Length == 3000);
            // The existing file is left untouched.
            Assert.Equal("taken", File.ReadAllText(f.OnDisk(dir + "\\song.mp3")));
            Assert.False(File.Exists(f.OnDisk(dir + "\\missing.png")));
        }

        [Fact]
        public void TappingAPictureOpensTheSaveDialogWhichSavesItAsJpegThatTheFileManagerSavesToTheMediaLibrary()
        {
            var g = OpenGetAll();
            var pics = f.Ui(() => Media(g));
            int mark = f.Mark();
            f.Ui(() =>
            {
                // Row 1 is the video clip, and tapping it opens no dialog.
                g.lbMedia.SelectedItem = pics[1];
                g.lbMedia.RaiseTap(new Image());
                Assert.Equal(Visibility.Collapsed, g.imgSaveDlg.Visibility);
                g.lbMedia.SelectedItem = pics[8];
                // Row 8 is p01.png. The dialog proposes a .jpg name because it saves as JPEG.
                g.lbMedia.RaiseTap(new Image());
                Assert.Equal(Visibility.Visible, g.imgSaveDlg.Visibility);
                Assert.Equal("p01.jpg", g.imgSaveDlg.txFileName.Text);
                g.imgSaveDlg.txFileName.Text = "";
                g.imgSaveDlg.btnOk.RaiseClick();
                // An empty name is refused and the dialog stays open.
                Assert.Equal(Visibility.Visible, g.imgSaveDlg.Visibility);
                g.imgSaveDlg.txFileName.Text = "p01.jpg";
            });
            // OK is only pressed once the dialog has its bitmap.
            f.Wait(() => g.imgSaveDlg.BmpImage != null);
            string path = f.OnDisk("shared\\transfers\\127.0.0.1\\p01.jpg");
            f.Ui(() =>
            {
                g.imgSaveDlg.btnOk.RaiseClick();
                Assert.Equal(Visibility.Collapsed, g.imgSaveDlg.Visibility);
                var img = StbImageSharp.ImageResult.FromMemory(File.ReadAllBytes(path));
                // The saved file is full size, not the 100 by 50 thumbnail.
                Assert.Equal(new[] { 400, 200 }, new[] { img.Width, img.Height });
                // Begins with the JPEG start-of-image marker.
                Assert.Equal(new byte[] { 0xFF, 0xD8 }, File.ReadAllBytes(path).Take(2));
                g.lbMedia.RaiseTap(new TextBlock());
                g.imgSaveDlg.btnOk.RaiseClick();
                // A second save under the same name is refused and the dialog stays open.
                Assert.Equal(Visibility.Visible, g.imgSaveDlg.Visibility);
                g.imgSaveDlg.btnancel.RaiseClick();
                Bar(g, "file manager").RaiseClick();
            });
            f.Wait(() => f.Frame.CurrentPage is pFiles);
            var fm = (pFiles)f.Ui(() => f.Frame.CurrentPage);
            foreach (var n in new[] { "127.0.0.1", "p01.jpg" })
                f.DoubleTap(fm, n);
            f.Ui(() => Bar(fm, "save to media library").RaiseClick());
            Assert.Equal(new[] { "Please set file name?", "File alredy exists", "p01.jpg saved" }, f.ShownSince(mark));
            // The media library copy lands in a Pictures folder beside the storage folder and
            // matches the saved bytes exactly.
            Assert.Equal(File.ReadAllBytes(path), File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(f.Storage), "Pictures", "p01.jpg")));
        }

        [Fact]
        public void ParserCaptionsLinksByTextAltOrTitleAndSkipsLinksWithoutCaption()
        {
            // a.html resolves against /dir/, and t.html is captioned by its title. n.html has no
            // caption and is dropped. The span text loses its quotes. Bold, javascript:, hash and
            // repeated a.html links are dropped. The upper-case tag with single quotes is
            // accepted, the .flv becomes media, and the query string is kept whole.
            var p = new HTMLParser("http://site.example/dir/page.html", "<a href=\"a.html\"><img src=\"x.png\" alt=\"Alt cap\"></a>\n<a href=\"/t.html\"><img src=\"x.png\" title=\"Title cap\"></a>\n"
                + "<a href=\"/n.html\"><img src=\"x.png\"></a>\n<a href=\"/s.html\"><span class=\"c\">\"Span cap\"</span></a>\n<a href=\"/b.html\"><b>Bold</b></a>\n"
                + "<a href=\"javascript:go()\">Js</a>\n<a href=\"/h.html#part\">Hash</a>\n<a href=\"a.html\">Again</a>\n<A HREF='http://other.example/x.zip'>Zip</A>\n<a href=\"/v.flv\">Clip</a>\n<a href=\"/go?to=http://x.example/\">Go</a>");
            p.ParseAll();
            Assert.Equal(new[] { "http://site.example/dir/a.html Alt cap", "http://site.example/t.html Title cap", "http://site.example/s.html Span cap", "http://other.example/x.zip Zip", "http://site.example/go?to=http://x.example/ Go" },
                p.Links.Select(l => l.href + " " + l.anchor));
            // The one media item, the .flv, makes the status a bare count.
            Assert.Equal("1", p.GetStringStatus());
            var bare = new HTMLParser("https://site.example", "<a href=\"a.html\">A</a>");
            bare.ParseAll();
            // A base with no path still joins the relative link with a slash.
            Assert.Equal("https://site.example/a.html", bare.Links.Single().href);
        }

        [Fact]
        public void ParserSkipsTagsAndValuesLeftOpenAndKeepsTheRest()
        {
            string h = "http://pics.example/", a = "<img src=\"" + h + "a.png\">";
            // Each source has one valid picture plus a tag, quote or url( left open before or
            // after it. Only a.png should survive: an unclosed src quote swallows b.png, and an
            // unclosed alt leaves a's closed src intact.
            foreach (var s in new[] { a + "<style>.x{background:url(", a + "<img ", a + "<frame src=\"f.html\"", a + "<link href=\"s.css\"",
                "<img src=\"" + h + "b.png>" + a, "<img src=\"" + h + "a.png\" alt=\"A>", a + "<frame src=\"f.html>" })
            {
                var p = new HTMLParser(h + "p.html", s);
                p.ParseAll();
                // Items(0) is the first page of media.
                Assert.Equal(new[] { "a.png" }, f.Ui(() => p.Items(0)).Select(m => m.filename));
            }
        }

        [Fact]
        public void GetAllOpenedWithoutAPageSourceDownloadsNothing()
        {
            // Empty page source, so the page has nothing to parse.
            f.Ui(() => f.App.downloader.PageSource = "");
            var g = f.Open<pGetAll>("/pGetAll.xaml");
            // With no rows the status has no range part.
            f.Ui(() => { Bar(g, "download selected").RaiseClick(); Assert.Equal("Total Media: 0", g.tblTotalMedia.Text); });
        }

        [Fact]
        public void ParserKeepsUsablePictureAddressesOnceAndStopsAtMaxPics()
        {
            string h = "http://pics.example/";
            // The relative style url and the relative img are dropped. The style c.png is kept,
            // and the img c.png repeats it. The .gif is dropped, and the empty alt does not stop
            // ok.jpg. OK.jpg differs from ok.jpg only in case and is dropped as a repeat.
            var p = new HTMLParser(h + "page.html", "<style>.b{background:url(/rel.png)} .c{background:url('" + h + "c.png')}</style>\n"
                + "<img src=\"" + h + "c.png\"><img src=\"" + h + "anim.gif\"><img src=\"rel.png\"><img src=\"" + h + "ok.jpg\" alt=\"\"><img src=\"" + h + "OK.jpg\">");
            p.ParseAll();
            Assert.Equal(new[] { "c.png", "ok.jpg" }, f.Ui(() => p.Items(0)).Select(m => m.filename));
            var big = new HTMLParser(h + "big.html", "<a href=\"" + h + "s.mp3\">Song</a>" + string.Concat(Enumerable.Range(0, 600).Select(i => "<img src=\"" + h + i + ".png\">")));
            big.ParseAll();
            // One audio link plus 600 pictures is capped at 500 rows in total.
            Assert.Equal("500, 1 - 15", big.GetStringStatus());
            // The audio row stays first even at the cap.
            Assert.Equal("s.mp3", f.Ui(() => big.Items(0))[0].filename);
        }

        [Fact]
        public void ParserPagesByFifteenWithoutAnEmptyLastPage()
        {
            // Checks the page-size boundaries on each side of 15 and 30.
            foreach (var n in new[] { 15, 16, 30, 31 })
            {
                var p = new HTMLParser("http://pics.example/p.html", string.Concat(Enumerable.Range(0, n).Select(i => "<img src=\"http://pics.example/" + i + ".png\">")));
                p.ParseAll();
                // Records the status and row count of page one, then of every page reached by Next
                // while CanGoForward holds.
                var seen = f.Ui(() => { var l = new System.Collections.Generic.List<string> { p.GetStringStatus() + "/" + p.Items(0).Count }; while (p.CanGoForward()) { int c = p.Next().Count; l.Add(p.GetStringStatus() + "/" + c); } return l; });
                Assert.Equal(n > 15, p.isPaged);
                // 15 rows give one page with a bare count, 16 give a last page of 1, 30 give
                // exactly two pages with no empty third, and 31 give three.
                Assert.Equal(n == 15 ? new[] { "15/15" } : n == 16 ? new[] { "16, 1 - 15/15", "16, 16 - 16/1" } : n == 30 ? new[] { "30, 1 - 15/15", "30, 16 - 30/15" } : new[] { "31, 1 - 15/15", "31, 16 - 30/15", "31, 31 - 31/1" }, seen);
                // After walking to the last page, going back is possible only when the list is
                // paged.
                Assert.Equal(n > 15, p.CanGoBack());
            }
        }
    }
}
