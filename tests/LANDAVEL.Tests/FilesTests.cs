/*
 * Tests for the file browser page over the downloads folder: listing, navigation, rename, cut and
 * paste, delete, folder creation, the picture viewer, video launch, and protection of a folder
 * that a download is writing into. Store builds fresh folders with a random suffix under
 * shared\transfers, so tests sharing the app fixture never see each other's files. The page is
 * driven the way a user would, through double taps, app bar items, the input box, and private
 * context-menu handlers invoked by reflection. Message boxes are checked through the fixture's
 * Mark and ShownSince log.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Microsoft.Phone.Tasks;
using StbImageWriteSharp;
using Xunit;

namespace LANDAVEL.Tests
{
    [Collection("app")]
    public class FilesTests
    {
        readonly AppFixture f;
        public FilesTests(AppFixture f) { this.f = f; }

        /// <summary>Two downloaded folders: A with a subfolder, two JPEGs, a PNG, a video and an empty file; B with a JPEG.</summary>
        string[] Store()
        {
            // Eight random hex characters keep these folder names unique across tests and runs.
            string id = Guid.NewGuid().ToString("N").Substring(0, 8), a = "fa" + id, b = "fb" + id;
            Directory.CreateDirectory(Disk(a, "sub"));
            File.WriteAllText(Disk(a, "sub", "note.txt"), "n");
            Picture(Disk(a, "p1.jpg"), 0); Picture(Disk(a, "p2.jpg"), 0); Picture(Disk(a, "p3.png"), 1);
            // 3000 bytes, which the page lists as "3 KB". The zero-byte empty.mp3 is expected to
            // be missing from listings.
            File.WriteAllBytes(Disk(a, "v.mp4"), new byte[3000]);
            File.WriteAllBytes(Disk(a, "empty.mp3"), new byte[0]);
            Directory.CreateDirectory(Disk(b));
            Picture(Disk(b, "p1.jpg"), 0);
            return new[] { a, b };
        }
        string Disk(params string[] p) { return Path.Combine(f.OnDisk("shared\\transfers"), Path.Combine(p)); }
        /// <summary>
        /// Writes a real 8 by 6 RGB image: PNG when png is 1, otherwise JPEG at quality 90.
        /// </summary>
        static void Picture(string file, int png)
        {
            var px = Enumerable.Range(0, 8 * 6 * 3).Select(i => (byte)(i * 5)).ToArray();
            using (var s = File.Create(file))
                if (png == 1) new ImageWriter().WritePng(px, 8, 6, ColorComponents.RedGreenBlue, s);
                else new ImageWriter().WriteJpg(px, 8, 6, ColorComponents.RedGreenBlue, s, 90);
        }
        /// <summary>
        /// Folders appear as bare names, and files get their size text appended, such as "v.mp4 3
        /// KB".
        /// </summary>
        string[] Names(pFiles p) { return f.Ui(() => p.lbFiles.Items.Cast<isoFileInfo>().Select(i => i.FileName + (i.isFile ? " " + i.Size : "")).ToArray()); }
        isoFileInfo Row(pFiles p, string name) { return f.Ui(() => p.lbFiles.Items.Cast<isoFileInfo>().First(i => i.FileName == name)); }
        void Menu(pFiles p, string handler, string name)
        {
            var row = Row(p, name);
            // The handler gets a MenuItem whose DataContext is the row, which is how the page
            // finds the item a context menu was opened on.
            f.Ui(() => typeof(pFiles).GetMethod(handler, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(p, new object[] { new MenuItem { DataContext = row }, new RoutedEventArgs() }));
        }
        static ApplicationBarMenuItem Bar(pFiles p, string text)
        {
            var bar = p.ApplicationBar;
            return bar.Buttons.Cast<ApplicationBarMenuItem>().Concat(bar.MenuItems.Cast<ApplicationBarMenuItem>()).First(i => i.Text == text);
        }
        void Click(pFiles p, string text) { f.Ui(() => Bar(p, text).RaiseClick()); }
        void Select(pFiles p, params string[] names) { foreach (var n in names) { var r = Row(p, n); f.Ui(() => r.selected = true); } }
        /// <summary>
        /// Typing into the page's input box and pressing OK completes a rename or folder creation.
        /// </summary>
        void Input(pFiles p, string text) { f.Ui(() => { p.iBox.txInput.Text = text; p.iBox.btnOk.RaiseClick(); }); }
        pFiles OpenIn(string folder)
        {
            var p = f.Open<pFiles>("/pFiles.xaml");
            if (folder != null) f.DoubleTap(p, folder);
            return p;
        }

        [Fact]
        public void BrowseListsFoldersThenFilesAndBackGoesUpThenLeaves()
        {
            var s = Store();
            var p = OpenIn(null);
            var root = Names(p);
            Assert.Contains(s[0], root);
            var kinds = f.Ui(() => p.lbFiles.Items.Cast<isoFileInfo>().Select(i => i.isFile).ToArray());
            // Sorting false before true leaves the list unchanged, so every folder comes before
            // every file.
            Assert.Equal(kinds.OrderBy(k => k), kinds);
            f.DoubleTap(p, s[0]);
            Assert.Equal(s[0], f.Ui(() => p.ApplicationTitle.Text).TrimStart('\\', '/'));
            // empty.mp3 is absent because zero-length files are not listed.
            Assert.Equal(new[] { "sub", "p1.jpg " + Row(p, "p1.jpg").Size, "p2.jpg " + Row(p, "p2.jpg").Size, "p3.png " + Row(p, "p3.png").Size, "v.mp4 3 KB" }, Names(p));
            f.DoubleTap(p, "sub");
            Assert.Equal(new[] { "note.txt 1 b" }, Names(p));
            // Back first goes up one folder, then back to the root titled "\", and only then
            // leaves the page.
            f.Ui(() => f.Frame.PressBack());
            f.Wait(() => Names(p).Contains("v.mp4 3 KB"));
            f.Ui(() => f.Frame.PressBack());
            f.Wait(() => Names(p).Contains(s[1]) && p.ApplicationTitle.Text == "\\");
            f.Ui(() => f.Frame.PressBack());
            f.Wait(() => f.Frame.CurrentPage != p);
        }

        [Fact]
        public void SelectAllTogglesEveryRow()
        {
            var p = OpenIn(Store()[0]);
            Click(p, "select all");
            Assert.True(f.Ui(() => p.lbFiles.Items.Cast<isoFileInfo>().All(i => i.selected)));
            Click(p, "select all");
            Assert.True(f.Ui(() => p.lbFiles.Items.Cast<isoFileInfo>().All(i => !i.selected)));
        }

        [Fact]
        public void RenameFileAndFolderAndRefuseTakenName()
        {
            var a = Store()[0];
            var p = OpenIn(a);
            Menu(p, "OnMenuRename_Click", "p1.jpg");
            Assert.Equal(Visibility.Visible, f.Ui(() => p.iBox.Visibility));
            // The rename box opens prefilled with the current name.
            Assert.Equal("p1.jpg", f.Ui(() => p.iBox.txInput.Text));
            Input(p, "x.jpg");
            Assert.True(File.Exists(Disk(a, "x.jpg")) && !File.Exists(Disk(a, "p1.jpg")));
            Assert.Contains("x.jpg", f.Ui(() => p.lbFiles.Items.Cast<isoFileInfo>().Select(i => i.FileName).ToArray()));
            Menu(p, "OnMenuRename_Click", "sub");
            Input(p, "sub2");
            Assert.True(File.Exists(Disk(a, "sub2", "note.txt")));
            var m = f.Mark();
            Menu(p, "OnMenuRename_Click", "p2.jpg");
            Input(p, "x.jpg");
            // A taken name shows a message and leaves the original file untouched.
            Assert.Equal(new[] { "File alredy exists" }, f.ShownSince(m));
            Assert.True(File.Exists(Disk(a, "p2.jpg")));
            f.Ui(() => p.iBox.btnancel.RaiseClick());
        }

        [Fact]
        public void CutSelectedAndPasteInAnotherFolderMovesUnderUniqueNames()
        {
            var s = Store();
            var p = OpenIn(s[0]);
            Select(p, "p1.jpg", "v.mp4", "sub");
            Click(p, "cut");
            // Paste stays disabled in the folder the files were cut from, and also at the root.
            Assert.False(f.Ui(() => Bar(p, "paste").IsEnabled));
            f.Ui(() => f.Frame.PressBack());
            f.Wait(() => p.ApplicationTitle.Text == "\\");
            Assert.False(f.Ui(() => Bar(p, "paste").IsEnabled));
            f.DoubleTap(p, s[1]);
            Click(p, "paste");
            // The cut p1.jpg collides with B's own p1.jpg and arrives as p1_(1).jpg. The selected
            // folder is not moved.
            Assert.Equal(new[] { "p1.jpg", "p1_(1).jpg", "v.mp4" }, Directory.GetFiles(Disk(s[1])).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
            Assert.False(File.Exists(Disk(s[0], "p1.jpg")) || File.Exists(Disk(s[0], "v.mp4")));
            Assert.True(Directory.Exists(Disk(s[0], "sub")));
            Assert.False(f.Ui(() => Bar(p, "paste").IsEnabled));
        }

        [Fact]
        public void ContextCutRefusesFoldersAndPasteStaysOffInTheSourceFolder()
        {
            var s = Store();
            var p = OpenIn(s[1]);
            var m = f.Mark();
            Menu(p, "OnMenuCut_Click", "p1.jpg");
            f.Ui(() => f.Frame.PressBack());
            f.DoubleTap(p, s[1]);
            Assert.False(f.Ui(() => Bar(p, "paste").IsEnabled));
            f.Ui(() => f.Frame.PressBack());
            f.DoubleTap(p, s[0]);
            Menu(p, "OnMenuCut_Click", "sub");
            // Cutting a folder from its context menu is refused. The file cut earlier from B stays
            // on the clipboard, and pasting it into A gives p1_(1).jpg.
            Assert.Equal(new[] { "You can't cut directory" }, f.ShownSince(m));
            Click(p, "paste");
            Assert.True(File.Exists(Disk(s[0], "p1_(1).jpg")) && !File.Exists(Disk(s[1], "p1.jpg")));
        }

        [Fact]
        public void DeleteAsksAndRemovesSelectedFilesAndFoldersAndContextDeletesOne()
        {
            var a = Store()[0];
            var p = OpenIn(a);
            Select(p, "sub", "p1.jpg");
            MessageBox.Answers.Enqueue(MessageBoxResult.Cancel);
            Click(p, "delete");
            // Cancel keeps everything. The second delete is asked once and removes both the folder
            // and the file.
            Assert.True(Directory.Exists(Disk(a, "sub")) && File.Exists(Disk(a, "p1.jpg")));
            var m = f.Mark();
            Click(p, "delete");
            Assert.Equal(new[] { "Are you sure to delete selected?" }, f.ShownSince(m));
            Assert.False(Directory.Exists(Disk(a, "sub")) || File.Exists(Disk(a, "p1.jpg")));
            Menu(p, "OnMenuDelete_Click", "v.mp4");
            Assert.False(File.Exists(Disk(a, "v.mp4")));
            // Only the two remaining pictures are listed, since empty.mp3 is hidden.
            Assert.Equal(new[] { "p2.jpg", "p3.png" }, f.Ui(() => p.lbFiles.Items.Cast<isoFileInfo>().Select(i => i.FileName).ToArray()));
        }

        [Fact]
        public void CreateDirectoryAsksANameAndRefusesATakenOne()
        {
            var p = OpenIn(null);
            Click(p, "create directory");
            // The new-folder box is prefilled with "folder".
            Assert.Equal("folder", f.Ui(() => p.iBox.txInput.Text));
            var name = "nd" + Guid.NewGuid().ToString("N").Substring(0, 8);
            Input(p, name);
            Assert.True(Directory.Exists(Disk(name)));
            Assert.Contains(name, Names(p));
            var m = f.Mark();
            Click(p, "create directory");
            Input(p, name);
            Assert.Equal(new[] { "Directory alredy exists" }, f.ShownSince(m));
            f.Ui(() => p.iBox.btnancel.RaiseClick());
        }

        [Fact]
        public void PictureViewerSwipesSavesAndDeletes()
        {
            var a = Store()[0];
            Picture(Disk(a, "w.jpg"), 0);
            var p = OpenIn(a);
            f.DoubleTap(p, "p1.jpg");
            Assert.True(f.Ui(() => p.ImageView.isOpen && p.ImageView.imgView.Source != null));
            Assert.EndsWith("p1.jpg", f.Ui(() => p.ImageView.ImagePath));
            // A 50-pixel swipe is too short to change pictures. 70 pixels moves on to the next
            // one.
            f.Ui(() => p.ImageView.LayoutRoot.RaiseManipulation(-50, 0));
            Assert.EndsWith("p1.jpg", f.Ui(() => p.ImageView.ImagePath));
            f.Ui(() => p.ImageView.LayoutRoot.RaiseManipulation(-70, 0));
            f.Wait(() => p.ImageView.ImagePath.EndsWith("p2.jpg"));
            f.Wait(() => { p.ImageView.LayoutRoot.RaiseManipulation(-90, 0); return p.ImageView.ImgIndex == 3; });
            f.Wait(() => p.ImageView.ImagePath.EndsWith("p3.png"));
            var m = f.Mark();
            // Saving the PNG is refused with "Invalid image format". Only the JPEG is copied to
            // Pictures.
            Click(p, "save to media library");
            f.Wait(() => { p.ImageView.LayoutRoot.RaiseManipulation(80, 0); return p.ImageView.ImgIndex == 2; });
            f.Wait(() => p.ImageView.ImagePath.EndsWith("p2.jpg"));
            Click(p, "save to media library");
            var lib = Path.Combine(Path.GetDirectoryName(f.Storage), "Pictures");
            // The newest p2*.jpg in Pictures is the copy just saved. It must equal the source
            // bytes, and it is removed afterwards.
            var saved = Directory.GetFiles(lib, "p2*.jpg").OrderBy(File.GetLastWriteTimeUtc).Last();
            Assert.Equal(File.ReadAllBytes(Disk(a, "p2.jpg")), File.ReadAllBytes(saved));
            File.Delete(saved);
            Click(p, "delete");
            Assert.Equal(new[] { "Invalid image format", "p2.jpg saved", "Are you sure to delete p2.jpg?" }, f.ShownSince(m));
            Assert.False(File.Exists(Disk(a, "p2.jpg")));
            // Deleting the shown picture moves the viewer on to the next one.
            Assert.EndsWith("p3.png", f.Ui(() => p.ImageView.ImagePath));
            // Back closes the viewer but keeps the file page open, as the paste item shows.
            f.Ui(() => f.Frame.PressBack());
            Assert.False(f.Ui(() => p.ImageView.isOpen));
            Assert.True(f.Ui(() => Bar(p, "paste") != null));
            f.DoubleTap(p, "p3.png");
            var sb = f.Ui(() => f.App.Resources["SlideUpFadeIn"]);
            var done = (EventHandler)typeof(System.Windows.Media.Animation.Timeline).GetField("Completed", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(sb);
            // Reopening the viewer must not leave the page subscribed to the shared SlideUpFadeIn
            // storyboard's Completed event.
            Assert.DoesNotContain(p, (done == null ? new Delegate[0] : done.GetInvocationList()).Select(d => d.Target));
            Click(p, "delete");
            Assert.EndsWith("w.jpg", f.Ui(() => p.ImageView.ImagePath));
            Click(p, "delete");
            Assert.EndsWith("p1.jpg", f.Ui(() => p.ImageView.ImagePath));
            // Deleting wraps from the last picture to the first. Deleting the only remaining
            // picture closes the viewer.
            Click(p, "delete");
            Assert.False(f.Ui(() => p.ImageView.isOpen));
            Assert.Equal(new[] { "sub", "v.mp4 3 KB" }, Names(p));
        }

        [Fact]
        public void DoubleTapOnVideoPlaysIt()
        {
            var a = Store()[0];
            var p = OpenIn(a);
            f.DoubleTap(p, "v.mp4");
            Assert.Equal(Row(p, "v.mp4").FilePath, MediaPlayerLauncher.LastShown.OriginalString);
        }

        [Fact]
        public void FolderOfARunningDownloadIsNeitherDeletedNorRenamed()
        {
            var s = Store();
            var server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            var local = f.Ui(() => f.App.downloader.BuildCustomPath(s[0], "g.mp4"));
            // A raw socket stands in for the server so the transfer stays open: the headers
            // promise 100000 bytes but only 1000 are sent.
            f.Ui(() => f.App.downloader.AddTask("http://127.0.0.1:" + ((IPEndPoint)server.LocalEndpoint).Port + "/g.mp4", local));
            var item = f.Ui(() => f.App.downloader.Downloads.Last());
            var c = server.AcceptTcpClient().GetStream();
            try
            {
                var head = System.Text.Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: video/mp4\r\nContent-Length: 100000\r\n\r\n");
                c.Write(head, 0, head.Length);
                c.Write(new byte[1000], 0, 1000);
                f.Wait(() => File.Exists(f.OnDisk(local)));
                var p = OpenIn(null);
                Select(p, s[0], s[1]);
                Click(p, "delete");
                // Of the two selected folders, only the one without a running download is deleted.
                // Renaming that busy folder is refused as well.
                Assert.True(Directory.Exists(Disk(s[0])));
                Assert.False(Directory.Exists(Disk(s[1])));
                Menu(p, "OnMenuRename_Click", s[0]);
                Input(p, s[0] + "x");
                Assert.True(Directory.Exists(Disk(s[0])));
            }
            finally
            {
                // Removes the task before closing the socket, then waits until it has left the
                // list so it does not affect later tests.
                f.Ui(() => f.App.downloader.RemoveDownload(item));
                c.Dispose();
                server.Stop();
            }
            f.Wait(() => !f.App.downloader.Downloads.Contains(item));
        }
    }
}
