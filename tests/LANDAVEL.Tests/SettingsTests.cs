/*
 * Checks the settings page, the main page's help, about and feedback buttons, and the saving of
 * app state. It drives the pages through AppFixture and reads the stored values back.
 * NextLaunchSettings builds a new AppSettings over a fresh IsolatedStorageSettings on the
 * fixture's storage, so asserts see what was written to the store and not the live object. Every
 * test that changes the shared app settings, uploader or lists records the old values first and
 * restores them in a finally block.
 */
using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using Microsoft.Phone.Shell;
using Xunit;

namespace LANDAVEL.Tests
{
    /// <summary>
    /// Shares the "app" collection's fixture, and xUnit runs it one test after another with the
    /// other classes in that collection.
    /// </summary>
    [Collection("app")]
    public class SettingsTests
    {
        readonly AppFixture f;
        public SettingsTests(AppFixture f) { this.f = f; }

        /// <summary>
        /// Reaches the settings page through the main page's options button, as a user would.
        /// </summary>
        Settings OpenSettings()
        {
            var main = f.Open<MainPage>("/MainPage.xaml");
            f.Ui(() => main.btnOptions.RaiseClick());
            f.Wait(() => f.Frame.CurrentPage is Settings);
            return (Settings)f.Ui(() => f.Frame.CurrentPage);
        }

        /// <summary>
        /// On the settings page, button 0 saves and returns, while button 1 returns without saving.
        /// </summary>
        void AppBar(Settings page, int i) { f.Ui(() => ((ApplicationBarIconButton)page.ApplicationBar.Buttons[i]).RaiseClick()); }

        /// <summary>
        /// Marks the message log, runs the action, waits for at least one new message and returns
        /// the first.
        /// </summary>
        string Answer(Action act)
        {
            int m = f.Mark();
            f.Ui(act);
            f.Wait(() => f.ShownSince(m).Length > 0);
            return f.ShownSince(m)[0];
        }

        /// <summary>The settings as the next launch reads them: a fresh reader of the store behind the app's own AppSettings.</summary>
        AppSettings NextLaunchSettings()
        {
            // Creates the store through its non-public constructor over the fixture's storage, so
            // values are read anew from the store rather than from the running app's copy.
            var store = (IsolatedStorageSettings)Activator.CreateInstance(typeof(IsolatedStorageSettings), BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { f.Storage }, null);
            var s = new AppSettings();
            // Puts that store into the new AppSettings' private isolatedStore field, so every
            // property reads from it.
            typeof(AppSettings).GetField("isolatedStore", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(s, store);
            return s;
        }

        [Fact]
        public void SettingsSavedOnThePageAreKeptForTheNextLaunch()
        {
            var s = f.App.settings;
            // Records the values to restore in the finally block.
            string dir = f.Ui(() => s.DefaultDirectory), server = f.Ui(() => s.SyncServer), pass = f.Ui(() => s.SyncPassword);
            bool wifi = f.Ui(() => s.WifiChecked), over = f.Ui(() => s.uploadOverWrite);
            // A new folder name for each run, so the folder check cannot pass on a folder left by
            // an earlier run.
            string name = "dl" + Guid.NewGuid().ToString("N").Substring(0, 8);
            try
            {
                // Empty server and passcode make the page show its hint texts.
                f.Ui(() => { s.SyncServer = ""; s.SyncPassword = ""; });
                var page = OpenSettings();
                f.Ui(() =>
                {
                    Assert.Equal(dir, page.tbDefaulDirectory.Text);
                    Assert.Equal(wifi, page.cbWifi.IsChecked);
                    // Index 1 stands for overwrite and index 0 for rename.
                    Assert.Equal(over ? 1 : 0, page.lpUploadMode.SelectedIndex);
                    Assert.Equal(2, page.lpUploadMode.Items.Count);
                    Assert.Equal("Enter ip address here", page.txSyncServer.Text);
                    // The passcode hint is compared in lower case, so its capitalisation does not
                    // matter.
                    Assert.Equal("enter passcode here", page.txSyncPass.Text.ToLower());
                    page.tbDefaulDirectory.Text = name;
                    page.cbWifi.IsChecked = !wifi;
                    page.lpUploadMode.SelectedIndex = over ? 0 : 1;
                    // Each box gets focus before its text is set, as a user would.
                    page.txSyncServer.Focus();
                    page.txSyncServer.Text = f.PcAddress;
                    page.txSyncPass.Focus();
                    page.txSyncPass.Text = f.PcPasscode;
                });
                AppBar(page, 0);
                f.Wait(() => f.Frame.CurrentPage is MainPage);
                // Saving creates the new folder under shared\transfers.
                Assert.True(Directory.Exists(f.OnDisk("shared\\transfers\\" + name)));
                // Reads the uploader's private UploadMode field. The upload mode was flipped, so
                // it must now be the opposite mode.
                Assert.Equal(over ? "Rename" : "Overwrite", typeof(UploadHelper).GetField("UploadMode", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f.App.Uploader).ToString());
                // All five values must be in the store, not just on the live settings object.
                var next = NextLaunchSettings();
                Assert.Equal(name, next.DefaultDirectory);
                Assert.Equal(!wifi, next.WifiChecked);
                Assert.Equal(!over, next.uploadOverWrite);
                Assert.Equal(f.PcAddress, next.SyncServer);
                Assert.Equal(f.PcPasscode, next.SyncPassword);
                page = OpenSettings();
                f.Ui(() =>
                {
                    page.tbDefaulDirectory.Text = name + "c";
                    page.cbWifi.IsChecked = wifi;
                    page.lpUploadMode.SelectedIndex = over ? 1 : 0;
                    page.txSyncServer.Focus();
                    page.txSyncServer.Text = "127.0.0.9";
                    page.txSyncPass.Focus();
                    page.txSyncPass.Text = "1111";
                });
                // Leaves without saving.
                AppBar(page, 1);
                f.Wait(() => f.Frame.CurrentPage is MainPage);
                next = NextLaunchSettings();
                // Unsaved edits neither create a folder nor change the store.
                Assert.False(Directory.Exists(f.OnDisk("shared\\transfers\\" + name + "c")));
                Assert.Equal(new object[] { name, !wifi, !over, f.PcAddress, f.PcPasscode }, new object[] { next.DefaultDirectory, next.WifiChecked, next.uploadOverWrite, next.SyncServer, next.SyncPassword });
                page = OpenSettings();
                // Clearing the passcode and moving focus away brings the hint back.
                f.Ui(() => { page.txSyncPass.Focus(); page.txSyncPass.Text = ""; page.tbDefaulDirectory.Focus(); });
                Assert.Equal("enter passcode here", f.Ui(() => page.txSyncPass.Text.ToLower()));
                f.Ui(() => f.Frame.PressBack());
                f.Wait(() => f.Frame.CurrentPage is MainPage);
                // The hint text is never stored: the passcode is stored empty.
                Assert.Equal("", NextLaunchSettings().SyncPassword);
            }
            finally
            {
                f.Ui(() => { s.DefaultDirectory = dir; s.WifiChecked = wifi; s.uploadOverWrite = over; f.App.Uploader.SetOverWrite(over); s.SyncServer = server; s.SyncPassword = pass; });
            }
        }

        [Fact]
        public void EmptyFolderIsRefusedAndHintsAreNeverStored()
        {
            var s = f.App.settings;
            string dir = f.Ui(() => s.DefaultDirectory), server = f.Ui(() => s.SyncServer), pass = f.Ui(() => s.SyncPassword);
            try
            {
                f.Ui(() => { s.SyncServer = ""; s.SyncPassword = ""; });
                var page = OpenSettings();
                f.Ui(() => page.tbDefaulDirectory.Text = "");
                // An empty folder name is refused with a message.
                Assert.Equal("Please set directory name", Answer(() => AppBar(page, 0)));
                // The page stays open after the refusal.
                Assert.Same(page, f.Ui(() => f.Frame.CurrentPage));
                f.Ui(() => f.Frame.PressBack());
                f.Wait(() => f.Frame.CurrentPage is MainPage);
                var next = NextLaunchSettings();
                Assert.Equal(dir, next.DefaultDirectory);
                // The server and passcode hints shown on the page are stored as empty strings.
                Assert.Equal("", next.SyncServer);
                Assert.Equal("", next.SyncPassword);
            }
            finally
            {
                f.Ui(() => { s.SyncServer = server; s.SyncPassword = pass; });
            }
        }

        [Fact]
        public void EnterInTheAddressBoxChecksTheReceiver()
        {
            var s = f.App.settings;
            string server = f.Ui(() => s.SyncServer), pass = f.Ui(() => s.SyncPassword), upServer = f.Ui(() => f.App.Uploader.SyncServer);
            try
            {
                var page = OpenSettings();
                // Sets the passcode first and then the address. Enter in the address box starts
                // the check, and the first message is the answer.
                Func<string, string, string> check = (addr, key) => Answer(() =>
                {
                    page.txSyncPass.Focus();
                    page.txSyncPass.Text = key;
                    page.txSyncServer.Focus();
                    page.txSyncServer.Text = addr;
                    page.txSyncServer.RaiseKeyUp(Key.Enter);
                });
                // A host name is refused as an address.
                Assert.Equal("Invalid IP Address", check("my-pc", f.PcPasscode));
                // The right address with a wrong passcode is refused.
                Assert.Equal("Invalid Passcode", check(f.PcAddress, "1357"));
                // A well-formed address with no receiver behind it.
                Assert.Equal("Invalid Address", check("127.0.0.254", f.PcPasscode));
                // Clearing the uploader's server shows that a successful check sets it.
                f.Ui(() => f.App.Uploader.SyncServer = "");
                Assert.Equal("Connected", check(f.PcAddress, f.PcPasscode));
                Assert.Equal(f.PcAddress, f.Ui(() => f.App.Uploader.SyncServer));
                // Leaves without saving, so the store keeps its previous values.
                AppBar(page, 1);
                f.Wait(() => f.Frame.CurrentPage is MainPage);
            }
            finally
            {
                f.Ui(() => { s.SyncServer = server; s.SyncPassword = pass; f.App.Uploader.SyncServer = upServer; });
            }
        }

        [Fact]
        public void TokensAreWrittenToTheStoreAndReadBack()
        {
            var s = f.App.settings;
            Token drop = f.Ui(() => s.DropBoxToken);
            string video = f.Ui(() => s.YouTubeToken);
            try
            {
                f.Ui(() => { s.DropBoxToken = new Token { token = "tok-1", secret = "sec-1" }; s.YouTubeToken = "ya29.video"; });
                // Both tokens are read back from the store through a fresh reader.
                var next = NextLaunchSettings();
                Assert.Equal("tok-1", next.DropBoxToken.token);
                Assert.Equal("sec-1", next.DropBoxToken.secret);
                Assert.Equal("ya29.video", next.YouTubeToken);
            }
            finally
            {
                f.Ui(() => { s.DropBoxToken = drop; s.YouTubeToken = video; });
            }
        }

        [Fact]
        public void HelpAndAboutOpenFromTheMainPage()
        {
            var main = f.Open<MainPage>("/MainPage.xaml");
            f.Ui(() => main.btnHelp.RaiseClick());
            f.Wait(() => f.Frame.CurrentPage is Help);
            // The help text mentions the passcode.
            Assert.Contains("passcode", f.Ui(() => string.Join(" ", ((Help)f.Frame.CurrentPage).ContentPanel.Children.OfType<System.Windows.Controls.TextBlock>().Select(t => t.Text))));
            f.Ui(() => f.Frame.PressBack());
            // Back returns to the same main page instance.
            f.Wait(() => f.Frame.CurrentPage == main);
            f.Ui(() => main.btnAbout.RaiseClick());
            f.Wait(() => f.Frame.CurrentPage is AboutPage);
            f.Ui(() => f.Frame.PressBack());
            f.Wait(() => f.Frame.CurrentPage == main);
        }

        [Fact]
        public void FeedbackReachesTheReportForm()
        {
            var main = f.Open<MainPage>("/MainPage.xaml");
            f.Ui(() => main.btnFeedBack.RaiseClick());
            f.Wait(() => f.Frame.CurrentPage is FeedBack);
            var page = (FeedBack)f.Ui(() => f.Frame.CurrentPage);
            // Non-ASCII text, an ampersand and a unique suffix, so the report can be found and its
            // encoding checked.
            string text = "Déjà vu & more " + Guid.NewGuid().ToString("N");
            f.Ui(() => page.txFeedBack.Text = text);
            Assert.Equal("Thank you for your feedback", Answer(() => page.btnSend.RaiseClick()));
            f.Wait(() => f.Frame.CurrentPage == main);
            // Feedback arrives at the fixture's service, which appends reports to this file.
            string reports = Path.Combine(f.ServiceState, "reports.txt");
            f.Wait(() => File.Exists(reports) && File.ReadAllText(reports).Contains(text));
            string report = File.ReadAllText(reports);
            // Cuts from the last "---" before the text, so the subject check applies to this
            // report only.
            report = report.Substring(report.LastIndexOf("---", report.IndexOf(text)));
            Assert.Contains("subj: FeedBack\n", report);
        }

        [Fact]
        public void DeactivatedAndClosingSaveTheListsTheNextLaunchReads()
        {
            var app = f.App;
            string id = Guid.NewGuid().ToString("N"), fav = "http://fav.example/" + id, hist = "http://hist.example/" + id;
            // A download to a missing address with 40 of its 100 bytes received, so it cannot
            // complete during the test.
            var dl = new DownloadItem(f.Services + "/missing/" + id, "shared\\transfers\\downloads\\" + id + ".bin", 100, 40, DateTime.Now);
            var up = new SyncItem("shared\\transfers\\downloads\\" + id + ".txt", "", "", null);
            // Reads every list through new instances, so it sees what was saved rather than what
            // is held in memory.
            Func<bool> hasAll = () =>
            {
                var ups = new UploadHelper().Items;
                return new Bookmarks("shared\\favorites.xml", 0).ListItems.Any(b => b.Link == fav)
                    && new Bookmarks("shared\\history.xml", 20).ListItems.Any(b => b.Link == hist)
                    && new Downloader().Downloads.Any(d => d.remote == dl.remote && d.BytesReceived == 40)
                    && ups.Any(u => u.FilePath == up.FilePath);
            };
            try
            {
                f.Ui(() =>
                {
                    app.downloader.BookmarkAdd(fav, "fav " + id);
                    app.downloader.HistoryAdd(hist, "hist " + id);
                    app.downloader.Downloads.Add(dl);
                    app.Uploader.Items.Add(up);
                    // Deactivation must save all four lists.
                    PhoneApplicationService.Current.RaiseDeactivated();
                });
                Assert.True(f.Ui(hasAll));
                f.Ui(() =>
                {
                    app.downloader.BookmarkRemove(app.downloader.bookmarks.ListItems.First(b => b.Link == fav));
                    app.downloader.Downloads.Remove(dl);
                    app.Uploader.Items.Remove(up);
                    // Closing must save the removals as well.
                    PhoneApplicationService.Current.RaiseClosing();
                });
                Assert.False(f.Ui(() => new Bookmarks("shared\\favorites.xml", 0).ListItems.Any(b => b.Link == fav)));
                Assert.False(f.Ui(() => new Downloader().Downloads.Any(d => d.remote == dl.remote)));
                Assert.False(f.Ui(() => new UploadHelper().Items.Any(u => u.FilePath == up.FilePath)));
            }
            finally
            {
                f.Ui(() =>
                {
                    // Removes the history entry and saves again, so the store keeps no test
                    // entries.
                    foreach (var b in app.downloader.history.ListItems.Where(b => b.Link == hist).ToList()) app.downloader.HistoryRemove(b);
                    app.downloader.Downloads.Remove(dl);
                    app.Uploader.Items.Remove(up);
                    app.downloader.SaveState();
                    app.Uploader.SaveAndQuit();
                });
            }
        }
    }
}
