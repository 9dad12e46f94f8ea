/*
 * Integration tests for the download queue run against a local HTTP server whose responses can be
 * held, delayed, cut or made to ignore Range, so each test can stop a transfer at a known byte
 * count. FileServer answers on its own threads and parks each held response on a per-path gate
 * until a test releases it. The tests drive the app's Downloader on the UI thread through the
 * shared AppFixture, then check what reached disk, which Range headers were sent, and what the
 * Downloading page shows. Every test starts and ends with an empty transfer list, and all gates
 * are opened afterwards so no server thread stays blocked.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Shell;
using Xunit;

namespace LANDAVEL.Tests
{
    /// <summary>Files served from this machine: *.mp4 is Big with Range/206 ("?hold" stops a plain GET after Head bytes
    /// until Release, "?late" answers only then, "?cut" drops the link there, "?whole" ignores Range), /clip has no extension and a Content-Type,
    /// /stream is Big sent chunked with no length, anything else is 404.</summary>
    public sealed class FileServer : IDisposable
    {
        /// <summary>
        /// Byte count sent before a held response stops, and the BytesReceived value that WaitHead
        /// waits for.
        /// </summary>
        public const int Head = 20000;
        /// <summary>
        /// Deterministic non-repeating-per-offset content, so a resume that writes at the wrong
        /// offset or appends twice fails the byte-for-byte comparisons.
        /// </summary>
        public static readonly byte[] Big = Enumerable.Range(0, 200000).Select(i => (byte)(i * 7 % 251)).ToArray();
        readonly HttpListener l;
        /// <summary>
        /// One gate per request path such as "/q1.mp4", created lazily by either the request or
        /// Release. Whichever arrives first, a set gate stays set, so later plain requests for that
        /// path are never held again.
        /// </summary>
        readonly ConcurrentDictionary<string, ManualResetEventSlim> gates = new ConcurrentDictionary<string, ManualResetEventSlim>();
        /// <summary>
        /// Every honoured Range request as "path header". Tests read it to prove a resume asked for
        /// exactly the bytes already on disk.
        /// </summary>
        public readonly ConcurrentQueue<string> Ranges = new ConcurrentQueue<string>();
        public readonly string Base;

        public FileServer()
        {
            l = AppFixture.Serve(Serve);
            Base = l.Prefixes.First();
        }
        ManualResetEventSlim Gate(string path) { return gates.GetOrAdd(path, _ => new ManualResetEventSlim()); }
        public void Release(string name) { Gate("/" + name).Set(); }

        /// <summary>
        /// Runs on a listener thread per request. Any exception while writing, such as the client
        /// closing the connection, aborts the response instead of closing it.
        /// </summary>
        void Serve(HttpListenerContext c)
        {
            var r = c.Response; string path = c.Request.Url.AbsolutePath, q = c.Request.Url.Query, range = c.Request.Headers["Range"];
            try
            {
                if (path == "/clip") { r.ContentType = "video/mp4"; r.ContentLength64 = 5000; r.OutputStream.Write(Big, 0, 5000); }
                else if (path == "/stream") { r.ContentType = "video/mp4"; r.SendChunked = true; r.OutputStream.Write(Big, 0, Big.Length); }
                else if (path.EndsWith(".mp4"))
                {
                    r.ContentType = "video/mp4";
                    int from = 0;
                    // With "?whole" the Range header is ignored and the full body is sent with
                    // status 200, which the resume tests use to check that the file is rewritten
                    // from offset zero.
                    if (range != null && q != "?whole")
                    {
                        Ranges.Enqueue(path + " " + range);
                        // Skips the "bytes=" prefix. For example, "bytes=23000-" gives from =
                        // 23000, so 177000 bytes are declared and sent from that offset.
                        from = int.Parse(range.Substring(6).TrimEnd('-'));
                        r.StatusCode = 206;
                        r.AddHeader("Content-Range", "bytes " + from + "-" + (Big.Length - 1) + "/" + Big.Length);
                    }
                    // Set before any wait, so a held response already declares its full length and
                    // the client's total is known while it is stalled.
                    r.ContentLength64 = Big.Length - from;
                    // Only plain requests are held or delayed. A resumed request carries Range and
                    // goes straight to the final write, so resumes never block on a gate.
                    if (range == null && q == "?late") Gate(path).Wait(30000);
                    else if (range == null && q != "")
                    {
                        // Flushed so the client really receives the first Head bytes before the
                        // thread blocks, letting WaitHead observe exactly 20000.
                        r.OutputStream.Write(Big, 0, Head); r.OutputStream.Flush();
                        if (q == "?cut") { r.Abort(); return; }
                        Gate(path).Wait(30000);
                        // The remainder continues after the bytes already sent, so the body still
                        // adds up to Big.Length.
                        from = Head;
                    }
                    r.OutputStream.Write(Big, from, Big.Length - from);
                }
                else r.StatusCode = 404;
                r.Close();
            }
            catch { r.Abort(); }
        }
        /// <summary>
        /// Unblocks every waiting server thread. Without it, a test that leaves a held download
        /// would keep a listener thread waiting up to 30 seconds.
        /// </summary>
        public void ReleaseAll() { foreach (var g in gates.Values) g.Set(); }
        public void Dispose() { ReleaseAll(); l.Stop(); }
    }

    [Collection("app")]
    public class DownloadsTests : IClassFixture<FileServer>, IDisposable
    {
        readonly AppFixture f;
        readonly FileServer srv;
        /// <summary>
        /// AppFixture is shared by the "app" collection. FileServer is created once for this class,
        /// so gates and Ranges carry over between tests, which is why every test uses its own file
        /// names.
        /// </summary>
        public DownloadsTests(AppFixture f, FileServer srv)
        {
            this.f = f; this.srv = srv;
            f.Ui(() => D.ClearTransferRequests());
        }
        public void Dispose() { f.Ui(() => D.ClearTransferRequests()); srv.ReleaseAll(); }

        Downloader D { get { return f.App.downloader; } }
        string Url(string name) { return srv.Base + name; }
        string Local(string name) { return f.Ui(() => D.BuildCustomPath("dltests", name)); }
        /// <summary>
        /// Matches on the full URL including the query, so tests look items up by the same string
        /// they added.
        /// </summary>
        DownloadItem Item(string name) { return f.Ui(() => D.Downloads.FirstOrDefault(i => i.remote == Url(name))); }
        /// <summary>
        /// The local name drops the query, so "p.mp4?hold" is saved as p.mp4.
        /// </summary>
        bool Add(string name, string file = null) { return f.Ui(() => D.AddTask(Url(name), Local(file ?? name.Split('?')[0]))); }
        /// <summary>
        /// A missing item counts as complete, because finished and failed tasks leave the list.
        /// </summary>
        DownloadState State(string name) { var i = Item(name); return i == null ? DownloadState.complete : i.CurrentState; }
        void WaitHead(string name) { f.Wait(() => Item(name).BytesReceived == FileServer.Head); }
        /// <summary>
        /// Null when the file does not exist, which is how the tests assert that no partial file
        /// was left behind.
        /// </summary>
        byte[] Disk(string local) { var p = f.OnDisk(local); return File.Exists(p) ? File.ReadAllBytes(p) : null; }
        int Running() { return f.Ui(() => D.Downloads.Count(i => i.CurrentState == DownloadState.transferring)); }

        Downloading DownloadsPage() { return f.Open<Downloading>("/Downloading.xaml"); }
        void TapRow(Downloading page, string name)
        {
            var item = Item(name);
            // Selects the row and raises Tap on its generated container, the way a finger tap
            // reaches the page's handler.
            f.Ui(() => { page.lbDownloads.SelectedItem = item; ((UIElement)page.lbDownloads.ItemContainerGenerator.ContainerFromItem(item)).RaiseTap(new TextBlock()); });
        }
        /// <summary>Pauses a held download by its row and lets the held bytes come, so the pause lands after one more chunk.</summary>
        void PauseHeld(Downloading page, string name)
        {
            WaitHead(name);
            TapRow(page, name);
            srv.Release(name.Split('?')[0]);
            // Waiting until the file can be opened exclusively ensures the downloader has closed
            // its handle, so the on-disk length agrees with BytesReceived.
            f.Wait(() => Item(name).BytesReceived > FileServer.Head && Free(f.OnDisk(Item(name).local)));
        }
        /// <summary>A row's X, as its template wires it.</summary>
        static void Delete(Downloading page, DownloadItem item)
        {
            // The button's DataContext is the row item, which is how CancelButton_Click learns
            // which task to delete. The page's private handler is bound by name.
            var x = new Button { DataContext = item };
            x.Click += (RoutedEventHandler)Delegate.CreateDelegate(typeof(RoutedEventHandler), page, "CancelButton_Click");
            x.RaiseClick();
        }
        static bool Free(string p)
        {
            // Succeeds only when no other handle is open on the file.
            try { using (File.Open(p, FileMode.Open, FileAccess.Read, FileShare.None)) return true; } catch { return false; }
        }

        [Fact]
        public void QueueRunsThreeAtOnceAndTheMainPageCountsWhatRemains()
        {
            var main = f.Open<MainPage>("/MainPage.xaml");
            f.Ui(() => f.App.settings.WifiChecked = true);
            try
            {
                foreach (var n in new[] { "q1", "q2", "q3", "q4" }) Assert.True(Add(n + ".mp4?hold"));
                // Four tasks added, but only three transfer at once. The fourth waits and starts
                // when q1 finishes, keeping three running.
                Assert.Equal(3, Running());
                Assert.Equal(DownloadState.waiting, State("q4.mp4?hold"));
                srv.Release("q1.mp4");
                f.Wait(() => State("q4.mp4?hold") == DownloadState.transferring);
                Assert.Equal(3, Running());
                // With q1 done, the main page's button reports the three tasks still active. The
                // count disappears once the queue is empty.
                f.Wait(() => (string)main.btnDownloading.Tag == "downloading (3)");
                Assert.Equal(FileServer.Big, Disk(Local("q1.mp4")));
                foreach (var n in new[] { "q2", "q3", "q4" }) srv.Release(n + ".mp4");
                f.Wait(() => (string)main.btnDownloading.Tag == "downloading");
                Assert.Equal(FileServer.Big, Disk(Local("q4.mp4")));
            }
            finally { f.Ui(() => f.App.settings.WifiChecked = false); }
        }

        [Fact]
        public void AddTaskRefusesADuplicateAndA51stTask()
        {
            Assert.True(Add("d0.mp4?hold"));
            // Same URL differing only in letter case, with another target file, is still refused
            // as a duplicate.
            Assert.False(f.Ui(() => D.AddTask(Url("D0.MP4?HOLD"), Local("other.mp4"))));
            // d0 to d49 make 50 tasks. The 51st is refused and the count stays at 50.
            for (int i = 1; i < 50; i++) Assert.True(Add("d" + i + ".mp4?hold"));
            Assert.False(Add("d50.mp4?hold"));
            Assert.Equal(50, f.Ui(() => D.TasksCount));
        }

        [Fact]
        public void FilesLandUnderUniqueNamesWithTheExtensionOfTheirType()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(f.OnDisk(Local("u.mp4"))));
            // Pre-existing file that the download must not overwrite. The download is expected
            // under u_(1).mp4 instead.
            File.WriteAllText(f.OnDisk(Local("u.mp4")), "taken");
            foreach (var n in new[] { "u.mp4", "clip", "stream" }) Assert.True(Add(n));
            f.Wait(() => Item("u.mp4") == null && Item("clip") == null && Item("stream") == null);
            Assert.Equal("taken", File.ReadAllText(f.OnDisk(Local("u.mp4"))));
            Assert.Equal(FileServer.Big, Disk(Local("u_(1).mp4")));
            // /clip has no extension in its URL and lands as clip.mp4, taken from its video/mp4
            // Content-Type, with only its 5000 declared bytes.
            Assert.Equal(FileServer.Big.Take(5000), Disk(Local("clip.mp4")));
            // The chunked /stream response has no Content-Length and must still be saved whole.
            Assert.Equal(FileServer.Big, Disk(Local("stream.mp4")));
        }

        [Fact]
        public void ACancelledOrFailedDownloadLeavesNoPartialFile()
        {
            var page = DownloadsPage();
            // "?cut" drops the connection after Head bytes and gone.bin answers 404. Both tasks
            // must leave no file behind.
            Assert.True(Add("cut.mp4?cut"));
            Assert.True(Add("gone.bin", "gone.mp4"));
            f.Wait(() => Item("cut.mp4?cut") == null && Item("gone.bin") == null);
            Assert.Null(Disk(Local("cut.mp4")));
            Assert.Null(Disk(Local("gone.mp4")));
            // cancelled before its answer, read while the UI thread is busy
            f.Ui(() =>
            {
                Assert.True(Add("c.mp4?late"));
                Delete(page, Item("c.mp4?late"));
                srv.Release("c.mp4");
                // This spin holds the UI thread while the late answer arrives, so the response is
                // handled with any UI-dispatched work still queued. The checks after the block
                // show the cancelled task still ends with no file.
                Assert.True(SpinWait.SpinUntil(() => File.Exists(f.OnDisk(Local("c.mp4"))) && Free(f.OnDisk(Local("c.mp4"))), 10000));
            });
            f.Wait(() => Item("c.mp4?late") == null);
            Assert.Null(Disk(Local("c.mp4")));
        }

        [Fact]
        public void ADeadLinkNamedLikeAFinishedDownloadLeavesItWhole()
        {
            Assert.True(Add("clash.mp4"));
            f.Wait(() => Item("clash.mp4") == null);
            // The 404 task targets the name of a file that already finished. Its failure must not
            // delete or truncate that file.
            Assert.True(Add("clash.bin", "clash.mp4"));
            f.Wait(() => Item("clash.bin") == null);
            Assert.Equal(FileServer.Big, Disk(Local("clash.mp4")));
        }

        [Fact]
        public void TappingARowPausesItAndTappingAgainResumesByRange()
        {
            var page = DownloadsPage();
            Assert.True(Add("p.mp4?hold"));
            PauseHeld(page, "p.mp4?hold");
            var item = Item("p.mp4?hold");
            Assert.Equal("paused", item.Status);
            long got = item.BytesReceived;
            Assert.True(got < FileServer.Big.Length);
            // The partial file holds exactly the first got bytes, and the resume below must ask
            // for "bytes=got-".
            Assert.Equal(FileServer.Big.Take((int)got), Disk(item.local));
            TapRow(page, "p.mp4?hold");
            f.Wait(() => Item("p.mp4?hold") == null);
            Assert.Contains("/p.mp4 bytes=" + got + "-", srv.Ranges);
            Assert.Equal(FileServer.Big, Disk(Local("p.mp4")));
        }

        [Fact]
        public void AResumeAnsweredWithTheWholeFileWritesItFromItsStart()
        {
            var page = DownloadsPage();
            Assert.True(Add("all.mp4?whole"));
            // The server answers this resume with 200 and the whole body, so the download must
            // restart the file instead of appending to the paused part.
            PauseHeld(page, "all.mp4?whole");
            TapRow(page, "all.mp4?whole");
            f.Wait(() => Item("all.mp4?whole") == null);
            Assert.Equal(FileServer.Big, Disk(Local("all.mp4")));
        }

        [Fact]
        public void APausedTaskTappedWhileThreeRunResumesByRangeWhenASlotFrees()
        {
            var page = DownloadsPage();
            Assert.True(Add("w0.mp4?hold"));
            PauseHeld(page, "w0.mp4?hold");
            long got = Item("w0.mp4?hold").BytesReceived;
            foreach (var n in new[] { "w1", "w2", "w3" }) Assert.True(Add(n + ".mp4?hold"));
            TapRow(page, "w0.mp4?hold");
            // The three held tasks fill every slot, so the resumed task waits. Releasing w1 frees
            // a slot for it.
            Assert.Equal(DownloadState.waiting, State("w0.mp4?hold"));
            srv.Release("w1.mp4");
            f.Wait(() => Item("w0.mp4?hold") == null);
            Assert.Contains("/w0.mp4 bytes=" + got + "-", srv.Ranges);
            Assert.Equal(FileServer.Big, Disk(Local("w0.mp4")));
            // The resume continues in w0.mp4 itself rather than getting a new unique name.
            Assert.Null(Disk(Local("w0_(1).mp4")));
        }

        [Fact]
        public void NoMoreThanThreeRunWhilePausedTasksHeadTheQueue()
        {
            var page = DownloadsPage();
            // Paused tasks do not take slots: h2 to h4 run and h5 still waits behind them.
            foreach (var n in new[] { "h0", "h1" }) { Assert.True(Add(n + ".mp4?hold")); PauseHeld(page, n + ".mp4?hold"); }
            foreach (var n in new[] { "h2", "h3", "h4", "h5" }) Assert.True(Add(n + ".mp4?hold"));
            Assert.Equal(3, Running());
            Assert.Equal(DownloadState.waiting, State("h5.mp4?hold"));
        }

        [Fact]
        public void DownloadsPageSelectsStartsAndDeletes()
        {
            var page = DownloadsPage();
            Assert.True(Add("s0.mp4?hold"));
            PauseHeld(page, "s0.mp4?hold");
            long got = Item("s0.mp4?hold").BytesReceived;
            foreach (var n in new[] { "s1", "s2", "s3", "s4" }) Assert.True(Add(n + ".mp4?hold"));
            foreach (var n in new[] { "s1", "s2", "s3" }) WaitHead(n + ".mp4?hold");
            var rows = f.Ui(() => page.lbDownloads.Items.Cast<DownloadItem>().ToList());
            Assert.Equal(new[] { "s0.mp4", "s1.mp4", "s2.mp4", "s3.mp4", "s4.mp4" }, rows.Select(r => r.FileName));
            // Rows keep insertion order. The paused s0 still shows its known total length.
            Assert.Equal(new[] { "paused", "transferring", "transferring", "transferring", "waiting" }, rows.Select(r => r.Status));
            Assert.True(rows[0].active && rows[0].TotalBytesToReceive == FileServer.Big.Length);
            // The bar buttons are, in order: select-all toggle, start selected, delete selected.
            // The first menu item deletes all tasks.
            var bar = f.Ui(() => page.ApplicationBar.Buttons.Cast<ApplicationBarIconButton>().ToList());
            var all = (ApplicationBarMenuItem)page.ApplicationBar.MenuItems[0];
            int mark = f.Mark();

            f.Ui(() => bar[0].RaiseClick());
            Assert.True(rows.All(r => r.selected));
            f.Ui(() => bar[0].RaiseClick());
            Assert.True(rows.All(r => !r.selected));

            // A queued Cancel answers the first delete prompt and keeps the task. The repeated
            // delete, with no answer queued, goes through.
            MessageBox.Answers.Enqueue(MessageBoxResult.Cancel);
            f.Ui(() => Delete(page, rows[1]));
            Assert.Equal(DownloadState.transferring, rows[1].CurrentState);
            f.Ui(() => Delete(page, rows[1]));
            // Releasing lets the deleted task's server thread end. Its slot then goes to s4, which
            // was waiting.
            srv.Release("s1.mp4");
            f.Wait(() => !page.lbDownloads.Items.Contains(rows[1]) && rows[4].CurrentState == DownloadState.transferring);
            Assert.Null(Disk(rows[1].local));

            f.Ui(() => { rows[2].selected = true; rows[3].selected = true; });
            MessageBox.Answers.Enqueue(MessageBoxResult.Cancel);
            f.Ui(() => bar[2].RaiseClick());
            Assert.Equal(4, f.Ui(() => page.lbDownloads.Items.Count));
            f.Ui(() => bar[2].RaiseClick());
            srv.Release("s2.mp4"); srv.Release("s3.mp4");
            f.Wait(() => page.lbDownloads.Items.Count == 2);
            Assert.Null(Disk(rows[2].local));

            f.Ui(() => rows[0].selected = true);
            f.Ui(() => bar[1].RaiseClick());
            f.Wait(() => !page.lbDownloads.Items.Contains(rows[0]));
            // Starting the selected paused s0 resumes it from the bytes it already had.
            Assert.Contains("/s0.mp4 bytes=" + got + "-", srv.Ranges);
            Assert.Equal(FileServer.Big, Disk(Local("s0.mp4")));

            MessageBox.Answers.Enqueue(MessageBoxResult.Cancel);
            f.Ui(() => all.RaiseClick());
            Assert.Equal(1, f.Ui(() => page.lbDownloads.Items.Count));
            f.Ui(() => all.RaiseClick());
            Assert.Equal(0, f.Ui(() => page.lbDownloads.Items.Count));
            srv.Release("s4.mp4");
            f.Wait(() => Disk(rows[4].local) == null);
            // Each delete asked once per click, including the cancelled ones, with wording by
            // scope: one task, selected tasks, all tasks.
            Assert.Equal(new[] { "Are you sure to delete task?", "Are you sure to delete task?", "Are you sure to delete selected tasks?", "Are you sure to delete selected tasks?",
                "Are you sure to delete all tasks?", "Are you sure to delete all tasks?" }, f.ShownSince(mark));
        }

        [Fact]
        public void QueueIsKeptAcrossRestartsAndResumesAfterTheNetworkCheck()
        {
            var page = DownloadsPage();
            Assert.True(Add("r0.mp4?hold"));
            PauseHeld(page, "r0.mp4?hold");
            long got = Item("r0.mp4?hold").BytesReceived;
            Assert.True(Add("r1.mp4?hold"));
            WaitHead("r1.mp4?hold");
            // Deactivation saves tasks.xml with each task's received bytes: got for the paused r0,
            // Head for the held r1.
            f.Ui(() => PhoneApplicationService.Current.RaiseDeactivated());
            Assert.Equal(new[] { got, FileServer.Head }, Saved().Select(t => t.LoadedSize));
            // Aborting and then releasing r1 lets more bytes arrive before it settles in the abort
            // state, so got1 is read only afterwards.
            f.Ui(() => D.AbortDownload());
            srv.Release("r1.mp4");
            f.Wait(() => Item("r1.mp4?hold").CurrentState == DownloadState.abort);
            long got1 = Item("r1.mp4?hold").BytesReceived;
            // Closing saves the queue again, in insertion order.
            f.Ui(() => PhoneApplicationService.Current.RaiseClosing());
            Assert.Equal(new[] { Url("r0.mp4?hold"), Url("r1.mp4?hold") }, Saved().Select(t => t.Remote));

            // A fresh Downloader loads the saved queue with its byte counts, and every task waits
            // rather than running.
            var next = f.Ui(() => new Downloader());
            var rows = f.Ui(() => next.Downloads.ToList());
            Assert.Equal(new[] { got, got1 }, rows.Select(r => r.BytesReceived));
            Assert.All(rows, r => Assert.Equal(DownloadState.waiting, r.CurrentState));
            f.Ui(() =>
            {
                f.App.downloader = next;
                // The private _first flag set to true makes the network-change handler start the
                // restored queue. Both tasks then resume by Range from their saved counts.
                typeof(App).GetField("_first", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(f.App, true);
                f.App.NetworkChange_NetworkAddressChanged(null, EventArgs.Empty);
            });
            f.Wait(() => next.TasksCount == 0);
            Assert.Contains("/r0.mp4 bytes=" + got + "-", srv.Ranges);
            Assert.Contains("/r1.mp4 bytes=" + got1 + "-", srv.Ranges);
            Assert.Equal(FileServer.Big, Disk(Local("r0.mp4")));
            Assert.Equal(FileServer.Big, Disk(Local("r1.mp4")));
        }

        [Fact]
        public void TheRestoredQueueWaitsWhileWifiOnlyHasNoWifi()
        {
            var type = typeof(App).GetField("NetworkType", BindingFlags.NonPublic | BindingFlags.Instance);
            object was = f.Ui(() => type.GetValue(f.App));
            // The private NetworkType field is set to a mobile connection while Wi-Fi-only is on.
            // The restored task must stay waiting after Start.
            f.Ui(() => { f.App.settings.WifiChecked = true; type.SetValue(f.App, Microsoft.Phone.Net.NetworkInformation.NetworkInterfaceType.MobileBroadbandGsm); });
            try
            {
                Assert.True(Add("n.mp4"));
                f.Ui(() => D.SaveState());
                var next = f.Ui(() => new Downloader());
                f.Ui(() => next.Start());
                Assert.Equal(DownloadState.waiting, f.Ui(() => next.Downloads.Single().CurrentState));
            }
            finally { var n = Item("n.mp4"); f.Ui(() => { f.App.settings.WifiChecked = false; type.SetValue(f.App, was); D.RemoveDownload(n); }); }
        }
        /// <summary>
        /// Reads the queue exactly as the Downloader saved it, through the same XmlSerializer
        /// format.
        /// </summary>
        System.Collections.Generic.List<TaskItem> Saved()
        {
            using (var s = File.OpenRead(f.OnDisk("tasks.xml")))
                return (System.Collections.Generic.List<TaskItem>)new System.Xml.Serialization.XmlSerializer(typeof(System.Collections.Generic.List<TaskItem>)).Deserialize(s);
        }
    }
}
