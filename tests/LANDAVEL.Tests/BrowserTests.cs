/*
 * Drives the app's browser pages end to end against a small HTTP site served from this machine.
 * Actions run on the UI thread through f.Ui, and f.Wait polls a condition until the app catches
 * up. Each test gets a browser with no saved tabs, then acts through address-box keys, app-bar
 * buttons, menus and list rows. It checks the results in the visible tab, in the downloader's
 * history, bookmarks and downloads, and in the files f.OnDisk points to. The static Site is shared
 * by every test, so its GET counts build up across tests and its slow-page gate stays open once
 * released.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using LANDAVEL.Controls;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Xunit;

namespace LANDAVEL.Tests
{
    /// <summary>
    /// Sharing the "app" collection keeps xUnit from running these tests in parallel with each
    /// other, which they need because they all drive one app and one frame through the fixture.
    /// </summary>
    [Collection("app")]
    public class BrowserTests
    {
        readonly AppFixture f;
        public BrowserTests(AppFixture f) { this.f = f; }

        /// <summary>Pages served from this machine: two linking each other, one with file links, a slow one.</summary>
        class Site
        {
            /// <summary>
            /// HttpListener prefixes always end in "/", so U can append a bare path: U("a.html")
            /// gives Root followed by "a.html".
            /// </summary>
            public readonly string Root;
            /// <summary>
            /// Counts GET requests per absolute path, which excludes the query, so every
            /// Unique("a.html") adds to the single "/a.html" count. HEAD requests are not counted.
            /// </summary>
            public readonly ConcurrentDictionary<string, int> Gets = new ConcurrentDictionary<string, int>();
            /// <summary>
            /// Holds the /slow.html response until Set or 10 seconds. Once Set it stays open, so
            /// later slow requests are answered at once.
            /// </summary>
            public readonly ManualResetEventSlim SlowGate = new ManualResetEventSlim();
            public Site()
            {
                Root = AppFixture.Serve(Serve).Prefixes.First();
            }
            static string Page(string title, string body) { return "<html><head><title>" + title + "</title></head><body>" + body + "</body></html>"; }
            void Serve(HttpListenerContext c)
            {
                string p = c.Request.Url.AbsolutePath, type = "text/html; charset=utf-8", body;
                if (c.Request.HttpMethod == "GET") Gets.AddOrUpdate(p, 1, (_, n) => n + 1);
                if (p == "/a.html") body = Page("Page A", "<a href='b.html'>B</a>");
                else if (p == "/b.html") body = Page("Page B", "<a href='/a.html'>A</a>");
                else if (p == "/files.html") body = Page("Files", "<a href='media/clip.mp4'>clip</a><a href='/watch'>watch</a>");
                else if (p == "/slow.html") { SlowGate.Wait(10000); body = Page("Slow", ""); }
                else { type = "video/mp4"; body = "0000ftypmp42"; }
                var b = Encoding.UTF8.GetBytes(body);
                c.Response.ContentType = type;
                c.Response.ContentLength64 = b.Length;
                // A HEAD request gets the type and length headers but no body.
                if (c.Request.HttpMethod != "HEAD") c.Response.OutputStream.Write(b, 0, b.Length);
                c.Response.Close();
            }
        }
        /// <summary>
        /// Static, so one listener and one set of counters serve every test in the class.
        /// </summary>
        static readonly Site site = new Site();
        static string U(string path) { return site.Root + path; }
        /// <summary>
        /// The fresh query makes each URL new to history and to the visible tab, while the server
        /// still sees the plain path, as in "a.html?n=" followed by 32 hex digits.
        /// </summary>
        static string Unique(string path) { return U(path + "?n=" + Guid.NewGuid().ToString("N")); }

        /// <summary>The browser with no tabs kept from earlier, opened from the main page or straight.</summary>
        BrowserPage Browser(bool fromMain = false)
        {
            // The main page is opened first, and LastTabs.xml is deleted before the browser page
            // opens, so the browser restores no tabs from an earlier test.
            var main = fromMain ? f.Open<MainPage>("/MainPage.xaml") : null;
            File.Delete(f.OnDisk("LastTabs.xml"));
            if (!fromMain) return f.Open<BrowserPage>("/BrowserPage.xaml");
            f.Ui(() => main.btnBrowser.RaiseClick());
            return Page<BrowserPage>();
        }
        /// <summary>
        /// Single throws unless exactly one tab is visible, so a tab switch that leaves two tabs
        /// shown, or none, fails the calling test.
        /// </summary>
        static BrowserTab Tab(BrowserPage p) { return p.BrowserHost.Children.OfType<BrowserTab>().Single(t => t.Visibility == Visibility.Visible); }
        /// <summary>
        /// Also requires the frame to be on p, so waits on it cover coming back from History or
        /// Favorites as well as the page load.
        /// </summary>
        bool Shows(BrowserPage p, string url) { return Tab(p).Location == url && !Tab(p).Navigating && f.Frame.CurrentPage == p; }
        void Go(BrowserPage p, string url)
        {
            f.Ui(() => { p.tbxAddress.Text = url; p.tbxAddress.RaiseKeyUp(Key.Enter); });
            f.Wait(() => Shows(p, url));
        }
        /// <summary>
        /// From the tests below: index 0 is back, 1 adds a favorite, 2 opens pGetAll and 3 is
        /// forward.
        /// </summary>
        static ApplicationBarIconButton Bar(PhoneApplicationPage p, int i) { return (ApplicationBarIconButton)p.ApplicationBar.Buttons[i]; }
        static void Menu(PhoneApplicationPage p, string text) { p.ApplicationBar.MenuItems.Cast<ApplicationBarMenuItem>().Single(m => m.Text == text).RaiseClick(); }
        /// <summary>
        /// The navigate button's icon path: the tests expect close.rest.png while a page loads and
        /// sync.rest.png when idle.
        /// </summary>
        static string NavImage(BrowserPage p) { return ((BitmapImage)((ImageBrush)p.btnNavigate.Content).ImageSource).UriSource.OriginalString; }
        /// <summary>
        /// A row is the first visual child of the item's container, a Panel holding a TextBlock
        /// title and, in the tab list, a close Button.
        /// </summary>
        static Panel Row(ListBox lb, object item) { return (Panel)VisualTreeHelper.GetChild(lb.ItemContainerGenerator.ContainerFromItem(item), 0); }
        /// <summary>
        /// Selects the item before tapping the row's first TextBlock, the same order a real tap
        /// produces.
        /// </summary>
        static void TapRow(ListBox lb, object item) { lb.SelectedItem = item; Row(lb, item).Children.OfType<TextBlock>().First().RaiseTap(); }
        static void RowMenu(ListBox lb, object item, string header) { ContextMenuService.GetContextMenu(Row(lb, item)).Items.OfType<MenuItem>().Single(m => (string)m.Header == header).RaiseClick(); }
        /// <summary>
        /// Waits until the frame shows a T, then reads it on the UI thread.
        /// </summary>
        T Page<T>() where T : PhoneApplicationPage { f.Wait(() => f.Frame.CurrentPage is T); return f.Ui(() => (T)f.Frame.CurrentPage); }
        Downloader D { get { return f.App.downloader; } }

        [Fact]
        public void BrowseTypedAddressesAndTappedLinks()
        {
            var p = Browser(true);
            string a = Unique("a.html");
            f.Ui(() => { p.tbxAddress.Text = a.Substring(7); p.tbxAddress.RaiseKeyUp(Key.Enter); });
            f.Wait(() => Shows(p, a));
            Assert.Equal(a, f.Ui(() => p.tbxAddress.Text));
            Assert.Contains(f.Ui(() => D.history.ListItems.ToList()), i => i.Link == a && i.Title == "Page A");

            // The relative href resolves against a's URL, giving U("b.html") with no query,
            // because the href has none.
            f.Ui(() => Tab(p).Browser.TapLink("b.html"));
            f.Wait(() => Shows(p, U("b.html")));
            f.Ui(() => Tab(p).Browser.TapLink(a));
            f.Wait(() => Shows(p, a));

            string b = Unique("b.html");
            // This time the address is submitted with the navigate button instead of the Enter
            // key.
            f.Ui(() => { p.tbxAddress.Text = b.Substring(7); p.btnNavigate.RaiseClick(); });
            f.Wait(() => Shows(p, b));
            Assert.Contains(f.Ui(() => D.history.ListItems.ToList()), i => i.Link == b && i.Title == "Page B");
        }

        [Fact]
        public void BackAndForwardAreEnabledOnlyWhenAStepExists()
        {
            var p = Browser();
            // Renders the enabled state of back and forward, such as "True/False".
            Func<string> state = () => f.Ui(() => Bar(p, 0).IsEnabled + "/" + Bar(p, 3).IsEnabled);
            string a = Unique("a.html");
            Go(p, a);
            Assert.Equal("False/False", state());
            f.Ui(() => Tab(p).Browser.TapLink("b.html"));
            f.Wait(() => Shows(p, U("b.html")));
            Assert.Equal("True/False", state());
            f.Ui(() => Bar(p, 0).RaiseClick());
            f.Wait(() => Shows(p, a));
            Assert.Equal("False/True", state());
            f.Ui(() => Bar(p, 3).RaiseClick());
            f.Wait(() => Shows(p, U("b.html")));
            Assert.Equal("True/False", state());
            f.Ui(() => Bar(p, 0).RaiseClick());
            f.Wait(() => Shows(p, a));
            // A new page entered after going back still leaves back enabled, and back returns to
            // a.
            Go(p, Unique("b.html"));
            Assert.True(f.Ui(() => Bar(p, 0).IsEnabled));
            f.Ui(() => Bar(p, 0).RaiseClick());
            f.Wait(() => Shows(p, a));
        }

        [Fact]
        public void NavButtonStopsWhileLoadingAndReloadsWhenIdle()
        {
            var p = Browser();
            string a = Unique("a.html");
            Go(p, a);
            // The count includes GETs from earlier tests, so the test only checks that the reload
            // raised it.
            int gets = site.Gets["/a.html"];
            f.Ui(() => p.btnNavigate.RaiseClick());
            f.Wait(() => site.Gets["/a.html"] > gets && Shows(p, a));
            try
            {
                // The server thread blocks on SlowGate, which keeps this navigation in progress
                // until the finally releases it.
                f.Ui(() => { p.tbxAddress.Text = U("slow.html"); p.btnNavigate.RaiseClick(); });
                // Seeing the request on the server proves the load has started before Navigating
                // is checked.
                f.Wait(() => site.Gets.ContainsKey("/slow.html"));
                Assert.True(f.Ui(() => Tab(p).Navigating));
                Assert.EndsWith("close.rest.png", f.Ui(() => NavImage(p)));
                // No wait follows this click, so stopping must take effect within the click
                // itself.
                f.Ui(() => p.btnNavigate.RaiseClick());
                Assert.False(f.Ui(() => Tab(p).Navigating));
                Assert.EndsWith("sync.rest.png", f.Ui(() => NavImage(p)));
            }
            finally { site.SlowGate.Set(); }
        }

        [Fact]
        public void TabsAddSwitchCloseAndComeBack()
        {
            var p = Browser();
            string a = Unique("a.html"), b = Unique("b.html");
            Go(p, a);
            // btnAdvanced opens iView, the tab list, and the single tab shows there as one item.
            f.Ui(() => p.btnAdvanced.RaiseClick());
            Assert.Equal(1, f.Ui(() => p.iView.lbTabs.Items.Count));
            // Adding a tab closes the list and puts a second BrowserTab in BrowserHost.
            f.Ui(() => p.iView.btnAdd.RaiseClick());
            Assert.Equal(Visibility.Collapsed, f.Ui(() => p.iView.Visibility));
            Assert.Equal(2, f.Ui(() => p.BrowserHost.Children.Count));
            Go(p, b);

            f.Ui(() => p.btnAdvanced.RaiseClick());
            // Tapping the first row switches back to tab a and closes the list, and the address
            // box follows the shown tab.
            f.Ui(() => TapRow(p.iView.lbTabs, p.iView.lbTabs.Items[0]));
            Assert.Equal(Visibility.Collapsed, f.Ui(() => p.iView.Visibility));
            f.Wait(() => Shows(p, a) && p.tbxAddress.Text == a);

            f.Ui(() => p.btnAdvanced.RaiseClick());
            // Closing tab b with its row button keeps the list open, because one tab remains.
            f.Ui(() => Row(p.iView.lbTabs, p.iView.lbTabs.Items[1]).Children.OfType<Button>().Single().RaiseClick());
            Assert.Equal(1, f.Ui(() => p.iView.lbTabs.Items.Count));
            Assert.Equal(Visibility.Visible, f.Ui(() => p.iView.Visibility));
            Assert.Equal(1, f.Ui(() => p.BrowserHost.Children.Count));

            // Opening the main page is expected to save the open tabs to LastTabs.xml. Reopening
            // the browser from the main page then restores a single tab at a.
            var main = f.Open<MainPage>("/MainPage.xaml");
            Assert.Contains(a, File.ReadAllText(f.OnDisk("LastTabs.xml")));
            f.Ui(() => main.btnBrowser.RaiseClick());
            var again = Page<BrowserPage>();
            f.Wait(() => Shows(again, a) && again.BrowserHost.Children.Count == 1);
        }

        [Fact]
        public void TabsStopAtFourAndClosingTheLastClosesTheList()
        {
            var p = Browser();
            // Three passes take the browser from one tab to four, and the add button must be
            // visible before each click.
            for (int n = 1; n < 4; n++)
                f.Ui(() => { p.btnAdvanced.RaiseClick(); Assert.Equal(Visibility.Visible, p.iView.btnAdd.Visibility); p.iView.btnAdd.RaiseClick(); });
            f.Ui(() => p.btnAdvanced.RaiseClick());
            Assert.Equal(4, f.Ui(() => p.iView.lbTabs.Items.Count));
            // At four tabs the add button is hidden.
            Assert.Equal(Visibility.Collapsed, f.Ui(() => p.iView.btnAdd.Visibility));
            // n is the number of tabs left after each close, from 3 down to 0. The list stays
            // visible while tabs remain and closes after the last one, and add is visible again
            // each time.
            for (int n = 3; n >= 0; n--)
            {
                f.Ui(() => Row(p.iView.lbTabs, p.iView.lbTabs.Items[0]).Children.OfType<Button>().Single().RaiseClick());
                Assert.Equal(n > 0 ? Visibility.Visible : Visibility.Collapsed, f.Ui(() => p.iView.Visibility));
                Assert.Equal(Visibility.Visible, f.Ui(() => p.iView.btnAdd.Visibility));
            }
            // Even after all four listed tabs are closed, the host still holds one tab.
            Assert.Equal(1, f.Ui(() => p.BrowserHost.Children.Count));
        }

        [Fact]
        public void SuggestionsListHistoryHostsAndSearchesAndOpenTheChosenOne()
        {
            var p = Browser();
            Go(p, Unique("a.html"));
            // The box is cleared and focused before "gui" is typed, so the text change happens
            // while it has focus.
            f.Ui(() => { p.tbxAddress.Text = ""; p.tbxAddress.Focus(); p.tbxAddress.Text = "gui"; });
            f.Wait(() => p.tbxAddress.IsDropDownOpen);
            var items = f.Ui(() => p.tbxAddress.Items.Cast<BookmarkItem>().ToList());
            var history = f.Ui(() => D.history.ListItems.ToList());
            // The suggestions start with every history item in history order. A host guess and
            // search entries follow.
            Assert.Equal(history, items.Take(history.Count));
            Assert.Contains(items, i => i.Link == "http://gui.com" && i.Title == "gui.com");
            // The search link is compared after Trim, so the suggested link may carry surrounding
            // spaces.
            var search = items.Single(i => i.Link.Trim() == "http://www.google.com/search?q=guitar");
            f.Ui(() => p.tbxAddress.SelectedItem = search);
            f.Wait(() => Shows(p, "http://www.google.com/search?q=guitar"));
            Assert.Equal("guitar - Google Search", f.Ui(() => Tab(p).Title));
        }

        [Fact]
        public void FileLinkOpensTheSavePromptAndOkQueuesIt()
        {
            var p = Browser();
            string files = Unique("files.html"), name = "clip-" + Guid.NewGuid().ToString("N") + ".mp4";
            Go(p, files);
            // Relative to files.html at the root, this resolves to U("media/" + name), which the
            // server answers as video/mp4.
            f.Ui(() => Tab(p).Browser.TapLink("media/" + name));
            f.Wait(() => p.iBox.Visibility == Visibility.Visible);
            Assert.Equal("Save file|" + name, f.Ui(() => p.iBox.tlCaption.Text + "|" + p.iBox.txInput.Text));
            // The prompt appears while the tab stays on the files page.
            Assert.True(f.Ui(() => Shows(p, files)));
            // The click and the lookup run in one Ui call, so the queued DownloadItem is read
            // straight after Ok.
            var task = f.Ui(() => { p.iBox.btnOk.RaiseClick(); return D.Downloads.Single(t => t.remote == U("media/" + name)); });
            Assert.Equal(Visibility.Collapsed, f.Ui(() => p.iBox.Visibility));
            Assert.Equal(f.Ui(() => D.BuildDefSavePath(name)), task.local);
            // Leaves no download behind for later tests.
            Forget(task);
        }

        [Fact]
        public void DownloadsSpottedByExtensionOrContentTypeAskOkOrCancel()
        {
            var p = Browser();
            Go(p, Unique("files.html"));
            int before = f.Ui(() => D.Downloads.Count);
            // clip is spotted by its .mp4 extension. watch has no extension and is spotted only by
            // the video/mp4 type the server returns.
            string clip = U("media/" + Guid.NewGuid().ToString("N") + ".mp4"), watch = U("watch?v=" + Guid.NewGuid().ToString("N"));
            foreach (var link in new[] { clip, watch })
            {
                f.Ui(() => Tab(p).Browser.TapLink(link));
                f.Wait(() => p.iBox.Visibility == Visibility.Visible && p.iBox.StrTag == link);
                // Cancel closes the prompt without queuing anything; the count check after the
                // loop confirms this.
                f.Ui(() => p.iBox.btnancel.RaiseClick());
                Assert.Equal(Visibility.Collapsed, f.Ui(() => p.iBox.Visibility));
            }
            Assert.Equal(before, f.Ui(() => D.Downloads.Count));
            string b = Unique("b.html"), pdf = U("docs/report.pdf");
            Go(p, b);
            // The path of clip was never fetched with GET, so a link spotted by its extension is
            // not loaded as a page.
            Assert.False(site.Gets.ContainsKey(new Uri(clip).AbsolutePath), "a file link is not loaded");
            // A file address typed into the box prompts as well. After Cancel the tab is idle and
            // the icon is back to sync.
            f.Ui(() => { p.tbxAddress.Text = pdf; p.tbxAddress.RaiseKeyUp(Key.Enter); });
            f.Wait(() => p.iBox.Visibility == Visibility.Visible && p.iBox.StrTag == pdf);
            f.Ui(() => p.iBox.btnancel.RaiseClick());
            Assert.False(f.Ui(() => Tab(p).Navigating));
            Assert.EndsWith("sync.rest.png", f.Ui(() => NavImage(p)));
            f.Ui(() => Bar(p, 2).RaiseClick());
            Page<pGetAll>();
            // The last navigated URL is b, not the cancelled pdf address.
            Assert.Equal(b, f.App.LastNavigatedURL);
            f.Ui(() => f.Frame.PressBack());
            Page<BrowserPage>();

            // Putting a file at the default path for video.mp4 makes the saved copy take the next
            // free name. The prompt still offers video.mp4, but the download is saved as
            // video_(1).mp4.
            string taken = f.OnDisk(f.Ui(() => D.BuildDefSavePath("video.mp4")));
            Directory.CreateDirectory(Path.GetDirectoryName(taken));
            File.WriteAllText(taken, "taken");
            watch = U("watch?v=" + Guid.NewGuid().ToString("N"));
            f.Ui(() => Tab(p).Browser.TapLink(watch));
            f.Wait(() => p.iBox.Visibility == Visibility.Visible && p.iBox.StrTag == watch);
            Assert.Equal("video.mp4", f.Ui(() => p.iBox.txInput.Text));
            var task = f.Ui(() => { p.iBox.btnOk.RaiseClick(); return D.Downloads.Single(t => t.remote == watch); });
            Assert.Equal(f.Ui(() => D.BuildDefSavePath("video_(1).mp4")), task.local);
            Forget(task);
        }

        void Forget(DownloadItem task)
        {
            // Removal waits until the item has left the transferring state.
            f.Wait(() => task.CurrentState != DownloadState.transferring);
            f.Ui(() => D.RemoveDownload(task));
        }

        [Fact]
        public void HistoryListsOpensDeletesAndClears()
        {
            var p = Browser();
            string a = Unique("a.html"), b = Unique("b.html");
            Go(p, a);
            Go(p, b);
            f.Ui(() => Menu(p, "history"));
            var h = Page<History>();
            var item = f.Ui(() => h.lbHistory.Items.Cast<BookmarkItem>().Single(i => i.Link == a));
            Assert.Equal("Page A", item.Title);
            f.Ui(() => TapRow(h.lbHistory, item));
            f.Wait(() => Shows(p, a));

            f.Ui(() => Menu(p, "history"));
            h = Page<History>();
            item = f.Ui(() => h.lbHistory.Items.Cast<BookmarkItem>().Single(i => i.Link == a));
            // Deletes through the row's context menu. After going back, history.xml keeps b and no
            // longer contains a.
            f.Ui(() => RowMenu(h.lbHistory, item, "delete"));
            Assert.DoesNotContain(item, f.Ui(() => h.lbHistory.Items.ToList()));
            f.Ui(() => f.Frame.PressBack());
            Page<BrowserPage>();
            string saved = File.ReadAllText(f.OnDisk("shared\\history.xml"));
            Assert.Contains(b, saved);
            Assert.DoesNotContain(a, saved);

            f.Ui(() => Menu(p, "history"));
            h = Page<History>();
            // Mark notes the message boxes shown so far. The first clear is answered with Cancel
            // and keeps the list, and the second, with no queued answer, empties it.
            int mark = f.Mark();
            MessageBox.Answers.Enqueue(MessageBoxResult.Cancel);
            f.Ui(() => Menu(h, "clear history"));
            Assert.NotEmpty(f.Ui(() => h.lbHistory.Items.ToList()));
            f.Ui(() => Menu(h, "clear history"));
            Assert.Empty(f.Ui(() => h.lbHistory.Items.ToList()));
            // Both clear prompts were shown.
            Assert.Equal(2, f.ShownSince(mark).Length);
            f.Ui(() => f.Frame.PressBack());
            Page<BrowserPage>();
            // Clearing removes history.xml instead of leaving an empty file.
            Assert.False(File.Exists(f.OnDisk("shared\\history.xml")));
        }

        [Fact]
        public void FullHistoryStillRecordsTheNewestPage()
        {
            var p = Browser();
            // Twenty entries are added straight to history, so the visit to a lands in an already
            // full list.
            var fill = Enumerable.Range(0, 20).Select(i => "http://filler.example/" + Guid.NewGuid().ToString("N")).ToList();
            f.Ui(() => fill.ForEach(l => D.HistoryAdd(l, "filler")));
            string a = Unique("a.html");
            Go(p, a);
            f.Ui(() => Menu(p, "history"));
            var h = Page<History>();
            // The newest visit is at the top despite the filler.
            Assert.Equal(a, f.Ui(() => ((BookmarkItem)h.lbHistory.Items[0]).Link));
            // Removes the filler so later tests see only their own history.
            f.Ui(() => { foreach (var i in D.history.ListItems.Where(i => fill.Contains(i.Link)).ToList()) D.HistoryRemove(i); });
            f.Ui(() => f.Frame.PressBack());
        }

        [Fact]
        public void FavoriteAddedInTheBrowserIsListedEditedAndOpened()
        {
            var p = Browser();
            string b = Unique("b.html");
            Go(p, b);
            f.Ui(() => Bar(p, 1).RaiseClick());
            // Bar button 1 opens favEdit filled with the shown page's link and title.
            Assert.Equal(b + "|Page B", f.Ui(() => p.favEdit.tbLink.Text + "|" + p.favEdit.tbTitle.Text));
            f.Ui(() => p.favEdit.btnOk.RaiseClick());
            Assert.Equal(Visibility.Collapsed, f.Ui(() => p.favEdit.Visibility));
            Go(p, Unique("a.html"));

            f.Ui(() => Menu(p, "favorites"));
            var fav = Page<Favorites>();
            var item = f.Ui(() => fav.lbFavorites.Items.Cast<BookmarkItem>().Single(i => i.Link == b));
            f.Ui(() => RowMenu(fav.lbFavorites, item, "edit"));
            Assert.Equal("Page B", f.Ui(() => fav.favEdit.tbTitle.Text));
            f.Ui(() => { fav.favEdit.tbTitle.Text = "My B"; fav.favEdit.btnOk.RaiseClick(); });
            // The edit changes the listed BookmarkItem itself, and the new title is written to
            // favorites.xml.
            Assert.Equal("My B", item.Title);
            f.Ui(() => TapRow(fav.lbFavorites, item));
            f.Wait(() => Shows(p, b));
            Assert.Contains("My B", File.ReadAllText(f.OnDisk("shared\\favorites.xml")));
        }

        [Fact]
        public void FavoritesFromTheMainPageOpenDeleteAndClear()
        {
            string a = Unique("a.html"), b = Unique("b.html");
            // Bookmarks are added directly through the downloader before the main page is opened.
            f.Ui(() => { D.BookmarkAdd(a, "A"); D.BookmarkAdd(b, "B"); });
            var main = f.Open<MainPage>("/MainPage.xaml");
            f.Ui(() => main.btnFavorites.RaiseClick());
            var fav = Page<Favorites>();
            f.Ui(() => TapRow(fav.lbFavorites, fav.lbFavorites.Items.Cast<BookmarkItem>().Single(i => i.Link == a)));
            var p = Page<BrowserPage>();
            f.Wait(() => Shows(p, a));

            f.Ui(() => f.Frame.PressBack());
            // Back from the browser returns to the same Favorites page instance.
            Assert.Same(fav, Page<Favorites>());
            f.Ui(() => RowMenu(fav.lbFavorites, fav.lbFavorites.Items.Cast<BookmarkItem>().Single(i => i.Link == a), "delete"));
            Assert.DoesNotContain(f.Ui(() => fav.lbFavorites.Items.Cast<BookmarkItem>().ToList()), i => i.Link == a);
            // As with history: Cancel keeps the list, and the second clear, with no queued answer,
            // empties it and deletes favorites.xml.
            MessageBox.Answers.Enqueue(MessageBoxResult.Cancel);
            f.Ui(() => Menu(fav, "clear favorites"));
            Assert.Contains(f.Ui(() => fav.lbFavorites.Items.Cast<BookmarkItem>().ToList()), i => i.Link == b);
            f.Ui(() => Menu(fav, "clear favorites"));
            Assert.Empty(f.Ui(() => fav.lbFavorites.Items.ToList()));
            f.Ui(() => f.Frame.PressBack());
            Page<MainPage>();
            Assert.False(File.Exists(f.OnDisk("shared\\favorites.xml")));
        }
    }
}
