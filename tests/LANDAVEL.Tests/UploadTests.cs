/*
 * Drives the app's upload flow end to end through its pages: each test writes random files into
 * its own folder of the store, opens the file manager, ticks files and presses a send menu item,
 * then checks where the bytes land in the fixture's service folders and how the shared upload
 * queue changes. All tests of the "app" collection share one fixture and one uploader, so rows are
 * told apart by the random id in their file path. Relaunch, SignIn, SignedIn and SetPc bring the
 * app into the state a test needs, and Drained waits for this test's rows to leave the pending and
 * running states before the next step.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Xunit;

namespace LANDAVEL.Tests
{
    [Collection("app")]
    public class UploadTests
    {
        readonly AppFixture f;
        /// <summary>
        /// Eight hex characters of a fresh GUID, used both as folder suffix and as file-name
        /// prefix, so every queue filter below can match this test's rows with
        /// FilePath.Contains(id).
        /// </summary>
        readonly string id = Guid.NewGuid().ToString("N").Substring(0, 8);
        public UploadTests(AppFixture f) { this.f = f; }

        UploadHelper Up { get { return f.Ui(() => f.App.Uploader); } }
        string Dir { get { return "shared\\transfers\\up" + id; } }
        /// <summary>
        /// Each file name gets the id prefixed, e.g. "a.bin" becomes Dir + "\" + id + "a.bin";
        /// Select strips it again when matching names.
        /// </summary>
        string Store(string name) { return Dir + "\\" + id + name; }
        string SkyDrive(string name) { return "skydrive/phone/" + Helper.SkyDriveSaveDir + "/" + id + name; }

        /// <summary>Puts a file of random bytes into this test's folder of the store.</summary>
        byte[] Put(string name, int size)
        {
            var b = new byte[size];
            // Seeding Random with the size makes the content repeatable for a given size, while
            // files of different sizes, like the 100- and 200-byte "m.bin", differ.
            new Random(size).NextBytes(b);
            var p = f.OnDisk(Store(name));
            Directory.CreateDirectory(Path.GetDirectoryName(p));
            File.WriteAllBytes(p, b);
            return b;
        }

        /// <summary>Opens the file manager on this test's folder.</summary>
        pFiles Files(bool pc = false)
        {
            var p = f.Open<pFiles>("/pFiles.xaml?u=" + Uri.EscapeDataString(Dir));
            // For the PC tests, returns only once the PC item reads plain "send to pc" and is
            // enabled, which is when sending can go straight to the receiver.
            if (pc) f.Wait(() => Menu(p, 1).Text == "send to pc" && Menu(p, 1).IsEnabled);
            return p;
        }
        /// <summary>
        /// Every listed item is set, so names not passed are unticked rather than left as they
        /// were; names are given without the id prefix.
        /// </summary>
        void Select(pFiles p, params string[] names) { foreach (isoFileInfo i in p.lbFiles.Items) i.selected = names.Contains(i.FileName.Replace(id, "")); }
        /// <summary>Ticks the files and presses the menu item (0 SkyDrive, 1 PC, 3 DropBox), on the UI thread.</summary>
        void Send(pFiles p, int menu, params string[] names) { Select(p, names); Menu(p, menu).RaiseClick(); }
        /// <summary>
        /// With button set, index i counts the application bar buttons, otherwise its menu items.
        /// </summary>
        static ApplicationBarMenuItem Menu(PhoneApplicationPage p, int i, bool button = false) { return (ApplicationBarMenuItem)(button ? p.ApplicationBar.Buttons : p.ApplicationBar.MenuItems)[i]; }
        /// <summary>
        /// Finds a non-public instance method by name through reflection and invokes it on the UI
        /// thread, letting a test call a page's click handler directly.
        /// </summary>
        void Call(object o, string m, params object[] a) { f.Ui(() => o.GetType().GetMethod(m, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(o, a)); }
        /// <summary>
        /// Waits until the frame shows a page of type T, then reads it on the UI thread.
        /// </summary>
        T Current<T>() where T : PhoneApplicationPage { f.Wait(() => f.Frame.CurrentPage is T); return (T)f.Ui(() => f.Frame.CurrentPage); }

        void Arrived(string path, byte[] bytes)
        {
            var p = Path.Combine(f.ServiceState, path);
            // Polls with a limit of 30 until the file exists under the fixture's service folder
            // and holds exactly the bytes sent, so a partial upload does not pass.
            f.Wait(() => File.Exists(p) && File.ReadAllBytes(p).SequenceEqual(bytes), 30);
        }
        /// <summary>
        /// Rows at or below usProcess in the status order are treated as still pending or running;
        /// rows of other tests are ignored.
        /// </summary>
        void Drained() { f.Wait(() => !f.App.Uploader.Items.Any(i => i.FilePath.Contains(id) && i.uStatus <= eUploadStatus.usProcess), 30); }

        /// <summary>Changes Settings (opened here or already shown) and saves.</summary>
        void Set(Action<Settings> change, Settings s = null)
        {
            s = s ?? f.Open<Settings>("/Settings.xaml");
            // The change and the press of button 0 run in one UI call, so the saved values are the
            // ones just set.
            f.Ui(() => { change(s); Menu(s, 0, true).RaiseClick(); });
            // Saving leaves Settings, and the wait makes later steps start from the page that
            // opened it.
            f.Wait(() => !(f.Frame.CurrentPage is Settings));
        }
        void SetPc(string pass, Settings s = null) { Set(x => { x.txSyncServer.Text = f.PcAddress; x.txSyncPass.Text = pass; }, s); }
        void SetMode(bool overwrite) { Set(x => x.lpUploadMode.SelectedIndex = overwrite ? 1 : 0); }
        void SignIn(Settings s = null)
        {
            s = s ?? f.Open<Settings>("/Settings.xaml");
            f.Ui(() => s.signInBtn.RaiseClick());
            // Saving with no change after the session appears is what takes the app off the
            // Settings page again.
            f.Wait(() => f.App.Uploader.Session != null);
            Set(x => { }, s);
        }
        void SignedIn()
        {
            if (Up.Session == null) SignIn();
            // The DropBox token is kept across tests, so the authorisation page is only visited
            // when no token is held.
            if (Up.DropBoxToken != null) return;
            f.Ui(() => f.Frame.Navigate(new Uri("/DropBox.xaml", UriKind.Relative)));
            f.Wait(() => f.App.Uploader.DropBoxToken != null && !(f.Frame.CurrentPage is DropBox));
        }

        /// <summary>Queues uploads, then the app is deactivated and, once they are done, launched again (no Live session, the drive folder unknown).</summary>
        UploadItem[] Relaunch(Action queue = null)
        {
            // Queuing and deactivation run in one UI call, so the rows exist when Deactivated is
            // raised.
            f.Ui(() => { if (queue != null) queue(); PhoneApplicationService.Current.RaiseDeactivated(); });
            Drained();
            f.Ui(() => PhoneApplicationService.Current.RaiseLaunching());
            // The returned rows are the restored ones; callers check their Status, which comes
            // back as "<Service>.Canceled".
            return f.Ui(() => f.App.Uploader.Items.Where(i => i.FilePath.Contains(id)).ToArray());
        }

        [Fact]
        public void SkyDriveSignsInFromSettingsThenUploadsFilesUnder50MbIntoTheAppFolder()
        {
            // Relaunch first so no Live session is held and the menu shows its signed-out text.
            Relaunch();
            var a = Put("a.bin", 70000); var b = Put("b.txt", 1234); Put("sub\\x.bin", 10);
            // SetLength makes a file one byte over 50 MiB without writing its content.
            using (var big = File.Create(f.OnDisk(Store("big.bin")))) big.SetLength(50L * 1024 * 1024 + 1);
            var p = Files();
            Assert.Equal("send to skydrive (sign in)", f.Ui(() => Menu(p, 0).Text));
            // Sending while signed out opens Settings instead of queuing, hence the
            // Current<Settings>() below.
            f.Ui(() => Send(p, 0, "a.bin"));
            SignIn(Current<Settings>());
            f.Wait(() => f.Frame.CurrentPage == p && Menu(p, 0).Text == "send to skydrive (50mb max.)");
            int m = f.Mark();
            f.Ui(() => Send(p, 0, "a.bin", "b.txt", "sub", "big.bin"));
            // Of the four ticked entries, the directory and the oversized file are refused in one
            // combined message and only the two others are queued.
            Assert.Equal(new[] { "You can't upload directory\r\nSome files size more than 50 MB", "Uploading: 2" }, f.ShownSince(m));
            Arrived(SkyDrive("a.bin"), a);
            Arrived(SkyDrive("b.txt"), b);
            Drained();
            Assert.False(File.Exists(Path.Combine(f.ServiceState, SkyDrive("big.bin"))));
        }

        [Fact]
        public void SkyDriveRenamesOrOverwritesAsTheUploadModeSays()
        {
            Relaunch();
            SignedIn();
            // Index 0 of the upload mode picker renames on a clash, index 1 overwrites.
            SetMode(false);
            var a = Put("m.bin", 100);
            var p = Files();
            f.Ui(() => Send(p, 0, "m.bin"));
            Arrived(SkyDrive("m.bin"), a);
            Drained();
            f.Ui(() => Send(p, 0, "m.bin"));
            // The second upload of the same name arrives as "m (1).bin" because of rename mode.
            Arrived(SkyDrive("m (1).bin"), a);
            Drained();
            SetMode(true);
            var b = Put("m.bin", 200);
            p = Files();
            f.Ui(() => Send(p, 0, "m.bin"));
            Arrived(SkyDrive("m.bin"), b);
            Drained();
            // Rename mode is restored for the tests that follow; the assertion then shows
            // overwrite mode made no "(2)" copy.
            SetMode(false);
            Assert.False(File.Exists(Path.Combine(f.ServiceState, SkyDrive("m (2).bin"))));
        }

        [Fact]
        public void DropBoxSignInReturnsToTheFileManagerAndUploadsIntoTheAppFolder()
        {
            // Clearing the token makes the DropBox send go through the authorisation page first.
            f.Ui(() => f.App.Uploader.DropBoxToken = null);
            // Names with spaces, parentheses and "#" check that file names reach the service
            // unchanged.
            var a = Put("d.bin", 300000); var b = Put("e (1).txt", 77); var t = Put("track #1.mp3", 88);
            var p = Files();
            int m = f.Mark();
            f.Ui(() => Send(p, 3, "d.bin", "e (1).txt", "track #1.mp3"));
            Current<DropBox>();
            f.Wait(() => f.Frame.CurrentPage == p && f.App.Uploader.DropBoxToken != null);
            Assert.Equal("Uploading: 3", f.ShownSince(m).Last());
            // The token obtained is also written to the saved settings.
            Assert.Equal(Up.DropBoxToken.secret, f.Ui(() => f.App.settings.DropBoxToken.secret));
            Arrived("dropbox/user/dropbox" + Helper.DropBoxSaveDir + "/" + id + "d.bin", a);
            Arrived("dropbox/user/dropbox" + Helper.DropBoxSaveDir + "/" + id + "e (1).txt", b);
            Arrived("dropbox/user/dropbox" + Helper.DropBoxSaveDir + "/" + id + "track #1.mp3", t);
        }

        [Fact]
        public void PcReceivesFilesOneAtATimeInChunksOnceTheReceiverAnswers()
        {
            SetPc(f.PcPasscode);
            // The first file is 2 MiB plus 5000 bytes (2102152 bytes), so it is sent in several
            // pieces; the second name holds characters that need escaping.
            var big = Put("big.bin", 2 * 1048576 + 5000); var small = Put("s #1&2?.bin", 10);
            var p = Files(true);
            var st = f.Ui(() => { Send(p, 1, "big.bin", "s #1&2?.bin"); return f.App.Uploader.Items.Where(i => i.FilePath.Contains(id)).Select(i => i.uStatus).ToArray(); });
            // Only one PC row runs at a time: the first is usProcess while the second waits as
            // usPending.
            Assert.Equal(new[] { eUploadStatus.usProcess, eUploadStatus.usPending }, st);
            // Starting again, all or the running row, leaves the running row running and the other waiting.
            var again = f.Ui(() => { var r = Up.Items.Where(i => i.FilePath.Contains(id)).ToArray(); Up.Start(); Up.StartUpload(r[0]); return r.Select(i => i.uStatus).ToArray(); });
            Assert.Equal(st, again);
            Arrived("receiver/" + id + "big.bin", big);
            Arrived("receiver/" + id + "s #1&2?.bin", small);
        }

        [Fact]
        public void PcWrongPasscodeShowsConfigureWhoseOkLeadsToSettings()
        {
            SetPc("1357");
            Put("w.bin", 10);
            var p = Files();
            // With the wrong passcode the PC item reads "(configure)" but stays enabled.
            f.Wait(() => Menu(p, 1).Text == "send to pc (configure)" && Menu(p, 1).IsEnabled);
            f.Ui(() => Send(p, 1, "w.bin"));
            SetPc(f.PcPasscode, Current<Settings>());
            f.Wait(() => f.Frame.CurrentPage == p && Menu(p, 1).Text == "send to pc" && Menu(p, 1).IsEnabled);
            // A send that led to Settings queues nothing, even after the passcode is fixed.
            Assert.Empty(Up.Items.Where(i => i.FilePath.Contains(id)));
        }

        [Fact]
        public void SameFileTwiceToOneServiceIsRefusedButAnotherServiceTakesIt()
        {
            SignedIn();
            SetPc(f.PcPasscode);
            var a = Put("dup.bin", 100);
            var p = Files(true);
            int m = f.Mark();
            var rows = f.Ui(() => { Send(p, 1, "dup.bin"); Send(p, 1, "dup.bin"); Send(p, 3, "dup.bin"); return Up.Items.Where(i => i.FilePath.Contains(id)).ToArray(); });
            // The second send of the same file to the PC is refused ("Uploading: 0"), while the
            // same file to DropBox is queued.
            Assert.Equal(new[] { "Uploading: 1", "Uploading: 0", "Uploading: 1" }, f.ShownSince(m));
            Assert.Equal(new[] { eUploadService.WpSync, eUploadService.DropBox }, rows.Select(r => r.Service));
            Arrived("receiver/" + id + "dup.bin", a);
            Arrived("dropbox/user/dropbox" + Helper.DropBoxSaveDir + "/" + id + "dup.bin", a);
            // Status strings join the service and the state, e.g. "WpSync.Complete".
            f.Wait(() => rows.All(r => r.Status.EndsWith(".Complete")));
        }

        [Fact]
        public void UploadsPageSelectsStartsAndRemovesRowsOfEveryService()
        {
            SignedIn();
            SetPc(f.PcPasscode);
            Put("k.bin", 10);
            var p = Files(true);
            // One row per service for the same file, queued in the order SkyDrive, DropBox, PC.
            var rows = Relaunch(() => { Send(p, 0, "k.bin"); Send(p, 3, "k.bin"); Send(p, 1, "k.bin"); });
            Assert.Equal(new[] { "SkyDrive.Canceled", "DropBox.Canceled", "WpSync.Canceled" }, rows.Select(r => r.Status));
            var main = f.Open<MainPage>("/MainPage.xaml");
            // The main page's uploading button carries the uploader's task count in its Tag.
            Assert.Equal(string.Format("uploading ({0})", Up.TasksCount), f.Ui(() => main.btnUploading.Tag));
            f.Ui(() => main.btnUploading.RaiseClick());
            var u = Current<Uploading>();
            // The uploads list is bound to the uploader's own collection, so removals there show
            // at once.
            Assert.Same(Up.Items, f.Ui(() => u.lbUploads.ItemsSource));
            // The row's cancel handler takes the row from the DataContext of the sender button.
            Call(u, "CancelButton_Click", new Button { DataContext = rows[1] }, new RoutedEventArgs());
            Assert.DoesNotContain(rows[1], Up.Items);
            // Button 0 toggles between ticking every row and unticking every row.
            f.Ui(() => Menu(u, 0, true).RaiseClick());
            Assert.True(f.Ui(() => Up.Items.All(i => i.selected)));
            f.Ui(() => Menu(u, 0, true).RaiseClick());
            Assert.True(f.Ui(() => Up.Items.All(i => !i.selected)));
            // Starting with the SkyDrive row ticked after a relaunch, which drops the Live
            // session, opens Settings.
            f.Ui(() => { rows[0].selected = rows[2].selected = true; Menu(u, 1, true).RaiseClick(); });
            var s = Current<Settings>();
            f.Ui(() => s.NavigationService.GoBack());
            Current<Uploading>();
            f.Ui(() => rows[0].selected = false);
            // The queued Cancel answers the remove confirmation, so the ticked PC row stays.
            MessageBox.Answers.Enqueue(MessageBoxResult.Cancel);
            f.Ui(() => Menu(u, 2, true).RaiseClick());
            Assert.Contains(rows[2], Up.Items);
            // The second remove press, with no Cancel queued, removes the ticked PC row and leaves
            // only the unticked SkyDrive row.
            f.Ui(() => Menu(u, 2, true).RaiseClick());
            Assert.Equal(new[] { rows[0] }, Up.Items.Where(i => i.FilePath.Contains(id)));
            Call(u, "CancelButton_Click", new Button { DataContext = rows[0] }, new RoutedEventArgs());
            Assert.DoesNotContain(rows[0], Up.Items);
        }

        [Fact]
        public void QueueComesBackAfterRestartAsAbortedRowsThatStartFromTheUploadsPage()
        {
            SetPc(f.PcPasscode);
            var b = new[] { Put("r0.bin", 5), Put("r1.bin", 6), Put("r2.bin", 1500000), Put("r3.bin", 8) };
            var p = Files(true);
            var rows = Relaunch(() => Send(p, 1, "r0.bin", "r1.bin", "r2.bin", "r3.bin"));
            Assert.Equal(4, rows.Length);
            Assert.All(rows, r => Assert.Equal("WpSync.Canceled", r.Status));
            var u = f.Open<Uploading>("/Uploading.xaml");
            // Restored rows are usAbort; starting two of them runs the first and leaves the second
            // pending.
            var st = f.Ui(() => { rows[2].selected = rows[3].selected = true; Menu(u, 1, true).RaiseClick(); return rows.Select(r => r.uStatus).ToArray(); });
            Assert.Equal(new[] { eUploadStatus.usAbort, eUploadStatus.usAbort, eUploadStatus.usProcess, eUploadStatus.usPending }, st);
            // The restarted files arrive under "(1)" names on the receiver.
            Arrived("receiver/" + id + "r2 (1).bin", b[2]);
            Arrived("receiver/" + id + "r3 (1).bin", b[3]);
            Drained();
            f.Ui(() => { rows[0].selected = rows[1].selected = true; Menu(u, 2, true).RaiseClick(); });
            // Finished rows leave the queue, and the remaining two are removed with button 2, so
            // nothing of this test remains.
            Assert.Empty(Up.Items.Where(i => i.FilePath.Contains(id)));
        }

        [Fact]
        public void RestoredSkyDriveRowsTickedAndStartedGoUpOnceTheDriveFolderIsFound()
        {
            SignedIn();
            SetMode(false);
            var b = new[] { Put("sk1.bin", 11), Put("sk2.bin", 12), Put("sk3.bin", 13) };
            var p = Files();
            var rows = Relaunch(() => Send(p, 0, "sk1.bin", "sk2.bin", "sk3.bin"));
            // Signing in again after the relaunch gives a Live session, needed before the SkyDrive
            // rows can be started.
            SignIn();
            var u = f.Open<Uploading>("/Uploading.xaml");
            f.Ui(() => { rows[1].selected = rows[2].selected = true; Menu(u, 1, true).RaiseClick(); });
            Arrived(SkyDrive("sk2 (1).bin"), b[1]);
            Arrived(SkyDrive("sk3 (1).bin"), b[2]);
            Drained();
            // The unticked row is not uploaded and stays in the queue.
            Assert.False(File.Exists(Path.Combine(f.ServiceState, SkyDrive("sk1 (1).bin"))));
            Assert.Equal(new[] { rows[0] }, Up.Items.Where(i => i.FilePath.Contains(id)));
        }

        [Fact]
        public void PcUploadThatCannotStartEndsAsErrorAndLeavesTheQueue()
        {
            Put("bad.bin", 10);
            SetPc(f.PcPasscode);
            Files(true);
            // An unreachable host for the PC receiver makes the task added here fail to start.
            var bad = f.Ui(() => { Up.SyncServer = "no such host"; Up.AddTask(Dir + "/" + id + "bad.bin", "", 2); return Up.Items.Last(); });
            f.Wait(() => bad.uStatus == eUploadStatus.usError);
            Assert.DoesNotContain(bad, Up.Items);
            // The receiver address is restored so later PC tests can reach it.
            f.Ui(() => Up.SyncServer = f.PcAddress);
        }

        [Fact]
        public void FailedUploadsToSkyDriveAndDropBoxEndAsErrors()
        {
            SignedIn();
            Put("f.bin", 10);
            UploadItem done = null;
            // Built directly, outside the queue, with a callback that records the item once it
            // finishes.
            var sky = new SkyDriveItem(Dir + "/" + id + "f.bin", "folder.0000000000000000", i => done = i);
            f.Ui(() => sky.Start(Up.Session, eUploadMode.Rename));
            f.Wait(() => done == sky);
            Assert.Equal("SkyDrive.Error", sky.Status);
            var drop = new DropBoxItem(Dir + "/" + id + "f.bin", "", i => done = i);
            f.Ui(() => drop.Start("not a token", eUploadMode.Rename));
            f.Wait(() => done == drop);
            Assert.Equal("DropBox.Error", drop.Status);
            var token = Up.DropBoxToken;
            var p = Files();
            // The bad token is swapped in only for this one send and put back in the same UI call,
            // so the held token is not lost.
            var row = f.Ui(() => { Up.DropBoxToken = new Token { token = "x", secret = "y" }; Send(p, 3, "f.bin"); Up.DropBoxToken = token; return Up.Items.Last(); });
            // Any status above usProcess means the row has finished.
            f.Wait(() => row.uStatus > eUploadStatus.usProcess);
            Assert.Equal("DropBox.Error", row.Status);
        }

        [Fact]
        public void QueueKeptWhenTheAppComesBackFromTombstoning()
        {
            SetPc(f.PcPasscode);
            Put("t.bin", 10);
            var p = Files(true);
            var rows = Relaunch(() => Send(p, 1, "t.bin"));
            // A tombstoned app comes back as a new instance: no helper is made until Activated.
            var app = f.Ui(() => { var a = new { f.App.Uploader, f.App.downloader }; f.App.Uploader = null; f.App.downloader = null; PhoneApplicationService.Current.RaiseActivated(false); return a; });
            // Keeps whatever Activated made, falling back to the old uploader if it made none, and
            // puts the old downloader back.
            var kept = f.Ui(() => { var u = f.App.Uploader; f.App.downloader = app.downloader; f.App.Uploader = u ?? app.Uploader; return u; });
            Assert.NotNull(kept);
            // The restored uploader holds the same queued file paths as before the app went away.
            Assert.Equal(rows.Select(r => r.FilePath), f.Ui(() => kept.Items.Where(i => i.FilePath.Contains(id)).Select(i => i.FilePath)));
        }
    }
}
