/*
 * Launches the main page and checks two things: its downloading and uploading buttons get their
 * tags, and the default download folder exists under shared\transfers.
 */
using System.IO;
using System.Windows;
using Xunit;

namespace LANDAVEL.Tests
{
    [Collection("app")]
    public class LaunchTests
    {
        readonly AppFixture f;
        public LaunchTests(AppFixture f) { this.f = f; }

        [Fact]
        public void LaunchShowsMainPageWithCountsAndMakesTheDownloadFolder()
        {
            var page = f.Open<MainPage>("/MainPage.xaml");
            // Both tags are filled in after the page opens, so the test waits for them.
            f.Wait(() => ((string)page.btnDownloading.Tag).StartsWith("downloading") && ((string)page.btnUploading.Tag).StartsWith("uploading"));
            string folder = "shared\\transfers\\" + f.Ui(() => f.App.settings.DefaultDirectory);
            Assert.True(Directory.Exists(f.OnDisk(folder)), folder);
        }
    }
}
