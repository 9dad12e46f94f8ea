using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using LANDAVEL.Controls;
using Microsoft.Phone.Tasks;
using Xunit;

namespace LANDAVEL.Tests
{
    [Collection("app")]
    public class VideoTests
    {
        readonly AppFixture f;
        public VideoTests(AppFixture f) { this.f = f; }

        /// <summary>
        /// Gets the feed from the fixture's service and pulls each &lt;yt:videoid&gt; value out
        /// with a regular expression, keeping feed order.
        /// </summary>
        string[] Feed(string path) { using (var h = new HttpClient()) return Regex.Matches(h.GetStringAsync(f.Services + path).Result, "<yt:videoid>(.*?)<").Select(m => m.Groups[1].Value).ToArray(); }
        string[] Ids(ListBox l) { return f.Ui(() => l.Items.Cast<YouTubeItem>().Select(i => i.VideoId).ToArray()); }
        /// <summary>
        /// Scrolling the list's inner ScrollViewer to its full height is what asks the page to load
        /// the next page of results.
        /// </summary>
        static void ScrollToEnd(ListBox l) { var v = CustomListBox.FindChildOfType<ScrollViewer>(l); v.ScrollToVerticalOffset(v.ScrollableHeight); }
        static Button Btn(DependencyObject o, string text)
        {
            // Depth-first search of the visual tree for a Button whose Content equals text; it
            // returns null when none matches.
            if (o is Button && (string)((Button)o).Content == text) return (Button)o;
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(o); i++) { var b = Btn(VisualTreeHelper.GetChild(o, i), text); if (b != null) return b; }
            return null;
        }
        /// <summary>Taps the text of an item's row, as the user does.</summary>
        static void TapRow(ListBox l, object item) { l.SelectedItem = item; CustomListBox.FindChildOfType<TextBlock>(l.ItemContainerGenerator.ContainerFromItem(item)).RaiseTap(); }

        MainPage Search(string q)
        {
            var p = f.Open<MainPage>("/MainPage.xaml");
            f.Ui(() => { p.txSearch.Text = q; p.btnSearch.RaiseClick(); });
            // Waiting for the progress indicator to close and at least one result makes sure the
            // first page has been added.
            f.Wait(() => !p.xprogress.isOpen && p.ResultsList.Items.Count > 0);
            return p;
        }

        Youtube Show(string query, string id)
        {
            var p = Search(query);
            f.Ui(() => TapRow(p.ResultsList, p.ResultsList.Items.Cast<YouTubeItem>().First(i => i.VideoId == id)));
            f.Wait(() => f.Frame.CurrentPage is Youtube);
            var y = f.Ui(() => (Youtube)f.Frame.CurrentPage);
            // The page is ready only once the stream picker is enabled and the progress indicator
            // is closed.
            f.Wait(() => y.lpVideos.IsEnabled && !y.xprogress.isOpen);
            return y;
        }

        string[] Streams(Youtube y) { return f.Ui(() => y.lpVideos.Items.Cast<YoutubeVideo>().Select(v => v.type).ToArray()); }

        /// <summary>
        /// Sign-in itself is started by the press before this call; this only waits until the same
        /// page is back and a token with the checked prefix is stored.
        /// </summary>
        void SignInAndReturn(Youtube y) { f.Wait(() => f.Frame.CurrentPage == y && f.App.settings.YouTubeToken.StartsWith("ya29.")); }

        [Fact]
        public void SearchListsTheFeedAndAppendsTheNextPageAtTheEnd()
        {
            var p = f.Open<MainPage>("/MainPage.xaml");
            // Enter in the search box starts the search, shown by the progress indicator being
            // open within the same UI call.
            Assert.True(f.Ui(() => { p.txSearch.Text = "a"; p.txSearch.RaiseKeyUp(Key.Enter); return p.xprogress.isOpen; }));
            f.Wait(() => !p.xprogress.isOpen);
            var all = Feed("/feeds/api/videos?q=a&max-results=50");
            // The feed holds 19 videos, of which the first page shows 15 and scrolling to the end
            // appends the other 4.
            Assert.Equal(19, all.Length);
            Assert.Equal(all.Take(15), Ids(p.ResultsList));
            f.Ui(() => ScrollToEnd(p.ResultsList));
            f.Wait(() => p.ResultsList.Items.Count == all.Length && !p.xprogress.isOpen);
            Assert.Equal(all, Ids(p.ResultsList));
        }

        [Fact]
        public void EmptyQueryAndAFeedWithoutNextLinkLoadNothingMore()
        {
            var p = f.Open<MainPage>("/MainPage.xaml");
            // An empty query starts no search.
            Assert.False(f.Ui(() => { p.btnSearch.RaiseClick(); return p.xprogress.isOpen; }));
            f.Ui(() => { p.txSearch.Text = "guitar"; p.btnSearch.RaiseClick(); });
            f.Wait(() => !p.xprogress.isOpen && p.ResultsList.Items.Count > 0);
            Assert.Equal(Feed("/feeds/api/videos?q=guitar&max-results=50"), Ids(p.ResultsList));
            // This feed has no next link, so scrolling to the end starts no load and the list
            // stays at 3.
            Assert.False(f.Ui(() => { ScrollToEnd(p.ResultsList); return p.xprogress.isOpen; }));
            Assert.Equal(3, Ids(p.ResultsList).Length);
        }

        [Fact]
        public void SearchKeepsAnEntryWithoutADuration()
        {
            var p = Search("relaxing");
            Assert.Equal(new[] { "Mu5cPiano01", "Mu5cRain02x" }, Ids(p.ResultsList));
            // The entry without a duration is kept, with an empty Duration string.
            Assert.Equal(new[] { "01:00:00", "" }, f.Ui(() => p.ResultsList.Items.Cast<YouTubeItem>().Select(i => i.Duration).ToArray()));
        }

        [Fact]
        public void VideoPageShowsDetailsPlaysAndDownloadsTheDefaultStream()
        {
            var y = Show("cats", "dQw4a1Xcat0");
            f.Ui(() =>
            {
                Assert.Equal(new[] { "Funny cats compilation", "KittyTube", "05:12", "1.843.221", "9210", "310" }, new[] { y.VideoTitle, y.Author, y.Duration, y.TotalView, y.tlLiked.Text, y.tlDisLiked.Text });
                // The rating of 4.87 out of 5 is shown as the fraction 0.974, compared to three
                // decimal places.
                Assert.Equal(4.87 / 5, y.Rating, 3);
                Assert.Equal(4.87 / 5, y.YRating.Value, 3);
                y.tlToggleDesc.RaiseTap();
                Assert.Equal(Visibility.Visible, y.tlDesc.Visibility);
                Assert.StartsWith("The funniest cats", y.Description);
            });
            f.Wait(() => y.imgThumb.Source != null);
            var bmp = f.Ui(() => (WriteableBitmap)y.imgThumb.Source);
            Assert.Equal(new[] { 470, 260 }, new[] { bmp.PixelWidth, bmp.PixelHeight });
            // Streams are listed in the order served; the default one chosen is MP4 HD 720, whose
            // URL holds itag=22.
            Assert.Equal(new[] { "WEBM, HD 720", "MP4, HD 720", "MP4, MEDIUM", "WEBM, MEDIUM", "FLV, LOW", "3GPP, LOW" }, Streams(y));
            var url = f.Ui(() => ((YoutubeVideo)y.lpVideos.SelectedItem).Url);
            Assert.Contains("itag=22", url);
            f.Ui(() => Btn(y, "play").RaiseClick());
            Assert.Equal(url, MediaPlayerLauncher.LastShown.OriginalString);
            int mark = f.Mark();
            f.Ui(() => Btn(y, "download").RaiseClick());
            Assert.Contains("Download started", f.ShownSince(mark));
            var file = f.OnDisk("shared\\transfers\\YouTube\\Funny cats compilation.mp4");
            // The download is saved under the video title with ".mp4" in the store's YouTube
            // folder, 312000 bytes for this video.
            f.Wait(() => File.Exists(file) && new FileInfo(file).Length == 312 * 1000, 60);

            y = Show("tokyo", "Tr4vTokyo01");
            f.Ui(() => Btn(y, "download").RaiseClick());
            // A title holding ". " is kept as is in the file name.
            file = f.OnDisk("shared\\transfers\\YouTube\\Tokyo travel guide vol. 2.mp4");
            f.Wait(() => File.Exists(file) && new FileInfo(file).Length == 1122 * 1000, 60);
        }

        [Fact]
        public void DefaultStreamFallsBackToMp4Then3gppAndWebmOrFlvPlayIsRefused()
        {
            var y = Show("kittens", "Lz0qWcat03y");
            Assert.Equal(new[] { "WEBM, HD 720", "MP4, MEDIUM", "WEBM, MEDIUM", "FLV, LOW", "3GPP, LOW" }, Streams(y));
            // With no MP4 HD 720 stream, the MP4 MEDIUM stream at index 1 is chosen by default.
            Assert.Equal(1, f.Ui(() => y.lpVideos.SelectedIndex));
            foreach (int i in new[] { 0, 3 })
            {
                int mark = f.Mark();
                var last = MediaPlayerLauncher.LastShown;
                f.Ui(() => { y.lpVideos.SelectedIndex = i; Btn(y, "play").RaiseClick(); });
                // WEBM and FLV streams are refused with a message, and the media player launcher
                // is not shown.
                Assert.Equal(new[] { "Unsupported video format. Please select mp4 or 3gpp video" }, f.ShownSince(mark));
                Assert.Equal(last, MediaPlayerLauncher.LastShown);
            }
            y = Show("lamp", "Fx1tLamp02b");
            Assert.Equal(new[] { "WEBM, MEDIUM", "FLV, LOW", "3GPP, LOW" }, Streams(y));
            // With neither MP4 stream present, the 3GPP stream at index 2 is the default.
            Assert.Equal(2, f.Ui(() => y.lpVideos.SelectedIndex));
        }

        [Fact]
        public void CommentsPageAtTheEndAndRelatedVideosOpenOnTheFirstItem()
        {
            var y = Show("compilation", "dQw4a1Xcat0");
            // The first comment page adds 50 entries, and scrolling to the end adds the next 10; a
            // further scroll starts no load.
            f.Wait(() => y.spCpmments.Children.Count == 50);
            Assert.Equal("love it", f.Ui(() => ((TextBlock)y.spCpmments.Children[0]).Text));
            Assert.Equal("30", f.Ui(() => y.TotalComments));
            f.Ui(() => y.ScViewer.ScrollToVerticalOffset(y.ScViewer.ScrollableHeight));
            f.Wait(() => y.spCpmments.Children.Count == 60 && !y.xprogress.isOpen);
            Assert.Equal("so funny", f.Ui(() => ((TextBlock)y.spCpmments.Children[58]).Text));
            Assert.False(f.Ui(() => { y.ScViewer.ScrollToVerticalOffset(y.ScViewer.ScrollableHeight); return y.xprogress.isOpen; }));

            // Pivot index 1 holds the related videos, loaded when the pivot is selected.
            f.Ui(() => y.pivot.SelectedIndex = 1);
            f.Wait(() => y.ResultsList.Items.Count > 0 && !y.xprogress.isOpen);
            var related = Feed("/feeds/api/videos/dQw4a1Xcat0/related?v=2");
            Assert.Equal(related, Ids(y.ResultsList));
            Assert.False(f.Ui(() => { ScrollToEnd(y.ResultsList); return y.xprogress.isOpen; }));
            var first = f.Ui(() => (YouTubeItem)y.ResultsList.Items[0]);
            f.Ui(() => TapRow(y.ResultsList, first));
            // Tapping a related video reloads the same page in place, back on pivot 0 with its
            // comments cleared.
            f.Wait(() => y.lpVideos.IsEnabled && !y.xprogress.isOpen);
            Assert.Equal(0, f.Ui(() => y.pivot.SelectedIndex));
            Assert.Equal(first.Title, f.Ui(() => y.VideoTitle));
            Assert.Equal(0, f.Ui(() => y.spCpmments.Children.Count));
        }

        [Fact]
        public void AnotherVideoChosenWhileACommentPageLoadsShowsOnlyItsOwnComments()
        {
            var y = Show("compilation", "dQw4a1Xcat0");
            f.Wait(() => y.spCpmments.Children.Count == 50 && !y.xprogress.isOpen);
            f.Ui(() => y.pivot.SelectedIndex = 1);
            f.Wait(() => y.ResultsList.Items.Count > 0 && !y.xprogress.isOpen);
            f.Ui(() =>
            {
                y.ScViewer.ScrollToVerticalOffset(y.ScViewer.ScrollableHeight);
                // The scroll starts a comment load, and the tap happens in the same UI call while
                // it is still running.
                Assert.True(y.xprogress.isOpen);
                TapRow(y.ResultsList, y.ResultsList.Items[0]);
            });
            f.Wait(() => y.lpVideos.IsEnabled && !y.xprogress.isOpen);
            Assert.Equal("Cats versus cucumbers", f.Ui(() => y.VideoTitle));
            // The comment page that was loading for the first video is not added to the second
            // one.
            Assert.Equal(0, f.Ui(() => y.spCpmments.Children.Count));
            Assert.Equal("0", f.Ui(() => y.TotalComments));
        }

        [Fact]
        public void LikeWithoutTokenSignsInSendsTheKeptVoteAndIsRemembered()
        {
            // An empty token makes the first vote go through sign-in.
            f.Ui(() => f.App.settings.YouTubeToken = "");
            var y = Show("mars", "Sp4cMars02b");
            f.Ui(() => y.btnLike.RaiseClick());
            SignInAndReturn(y);
            // The vote is kept across sign-in and sent afterwards, raising the likes by one.
            f.Wait(() => y.tlLiked.Text == "20111");
            Assert.Equal(Colors.Green, f.Ui(() => ((SolidColorBrush)y.btnLike.Background).Color));
            f.Ui(() => y.btnDislike.RaiseClick());
            f.Wait(() => y.tlDisLiked.Text == "302");
            // A dislike after the like moves the vote: dislikes go up and likes drop back by one.
            Assert.Equal("20110", f.Ui(() => y.tlLiked.Text));
            y = Show("mars", "Sp4cMars02b");
            // Opening the video again shows the stored dislike in red.
            Assert.Equal(Colors.Red, f.Ui(() => ((SolidColorBrush)y.btnDislike.Background).Color));
            Assert.Equal("302", f.Ui(() => y.tlDisLiked.Text));

            f.Ui(() => y.pivot.SelectedIndex = 1);
            f.Wait(() => y.ResultsList.Items.Count > 0 && !y.xprogress.isOpen);
            var next = f.Ui(() => (YouTubeItem)y.ResultsList.Items[0]);
            f.Ui(() => TapRow(y.ResultsList, next));
            var plain = f.App.Resources["PhoneInactiveBrush"];
            // Another video starts with both buttons in the plain inactive brush.
            Assert.True(f.Ui(() => y.btnLike.Background == plain && y.btnDislike.Background == plain));
            f.Ui(() => y.pivot.SelectedIndex = 1);
            f.Wait(() => y.ResultsList.Items.Count > 0 && !y.xprogress.isOpen);
            Assert.Equal(Feed("/feeds/api/videos/" + next.VideoId + "/related?v=2"), Ids(y.ResultsList));

            // A like on that one, then back from the disliked video to it: only the like is lit.
            f.Ui(() => y.btnLike.RaiseClick());
            // A like on the related video raises its own count by one.
            f.Wait(() => y.tlLiked.Text == (int.Parse(next.numLikes) + 1).ToString());
            y = Show("mars", "Sp4cMars02b");
            f.Ui(() => y.pivot.SelectedIndex = 1);
            f.Wait(() => y.ResultsList.Items.Count > 0 && !y.xprogress.isOpen);
            f.Ui(() => TapRow(y.ResultsList, y.ResultsList.Items.Cast<YouTubeItem>().First(i => i.VideoId == next.VideoId)));
            Assert.Equal(Colors.Green, f.Ui(() => ((SolidColorBrush)y.btnLike.Background).Color));
            // Returning to that video shows only its like lit, not the dislike of the first video.
            Assert.Same(plain, f.Ui(() => y.btnDislike.Background));
        }

        [Fact]
        public void CommentWithoutTokenSignsInOpensTheDialogAndPostsThenReloads()
        {
            f.Ui(() => f.App.settings.YouTubeToken = "");
            var y = Show("chords", "Gt4rAgtr01a");
            f.Ui(() => Btn(y, "add comment").RaiseClick());
            SignInAndReturn(y);
            // After sign-in the comment dialog opens on its own.
            f.Wait(() => y.dlgComment.isOpen);
            string text = "Nice trick, my dog & cat learned it!";
            int mark = f.Mark();
            f.Ui(() => { y.dlgComment.txComment.Text = text; y.dlgComment.btnOk.RaiseClick(); });
            // After posting, the comments are reloaded, with the new one first among 8.
            f.Wait(() => y.spCpmments.Children.Count == 8 && !y.xprogress.isOpen);
            Assert.Equal(text, f.Ui(() => ((TextBlock)y.spCpmments.Children[0]).Text));
            Assert.Contains("Done", f.ShownSince(mark));
            Assert.False(f.Ui(() => y.dlgComment.isOpen));

            y = Show("chocolate", "Ck8cCake03x");
            mark = f.Mark();
            f.Ui(() => Btn(y, "add comment").RaiseClick());
            f.Wait(() => y.dlgComment.isOpen);
            f.Ui(() => { y.dlgComment.txComment.Text = text; y.dlgComment.btnOk.RaiseClick(); });
            f.Wait(() => f.ShownSince(mark).Length > 0);
            // For this video the post is refused and the server's reason is shown in the message.
            Assert.Equal(new[] { "Comment was not posted: Forbidden" }, f.ShownSince(mark));
        }

        [Fact]
        public void VoteRefusedAsTokenInvalidLeadsToSignInAndIsSentAfter()
        {
            // A stored token that the server refuses makes the vote lead to sign-in, after which
            // it is sent with the new token.
            f.Ui(() => f.App.settings.YouTubeToken = "expired");
            var y = Show("moon", "Sp4cMoon01a");
            f.Ui(() => y.btnLike.RaiseClick());
            SignInAndReturn(y);
            f.Wait(() => y.tlLiked.Text == "15221");
            Assert.Equal(Colors.Green, f.Ui(() => ((SolidColorBrush)y.btnLike.Background).Color));
        }
    }
}
