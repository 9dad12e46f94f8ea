using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;

using System.IO;
using System.IO.IsolatedStorage;
using System.Diagnostics;
using System.Windows.Controls.Primitives;

using System.Windows.Media.Animation;
using System.ComponentModel;
using System.Threading;
using System.Collections.ObjectModel;
using Microsoft.Phone.Shell;
using LANDAVEL.Controls;

namespace LANDAVEL
{
    public partial class pGetAll : PhoneApplicationPage
    {
        const int ID_LINKSFILTERBOX = 1;
        const int ID_MEDIAFILTERBOX = 0;
        const int ID_OPTIONSBOX = 2;
        const int ID_IMGSAVEBOX = 3;

        private ObservableCollection<LinkInfo> AllLinks = new ObservableCollection<LinkInfo>();
        private BackgroundWorker backgroundWorker;
        private HTMLParser Parser;
        private bool working;


        ApplicationBarIconButton btnNext = new ApplicationBarIconButton() { Text = "next", IconUri = new Uri("/Images/appbar.next.rest.png", UriKind.Relative) };
        ApplicationBarIconButton btnPrev = new ApplicationBarIconButton() { Text = "previous", IconUri = new Uri("/Images/appbar.back.rest.png", UriKind.Relative) };

        private string domain = string.Empty;
        private string currdate = string.Empty;
        private string SaveDir = string.Empty;
        private string DefSaveDir = string.Empty;

        public pGetAll()
        {
            InitializeComponent();
            if (!string.IsNullOrEmpty((Application.Current as App).downloader.PageSource))
            {
                Uri url = new Uri((Application.Current as App).LastNavigatedURL, UriKind.RelativeOrAbsolute);
                this.domain = url.Host;
                if (domain.ToLower().Contains("youtube")) domain = "YouTube";

                this.currdate = DateTime.Now.ToShortDateString();
                this.currdate = currdate.Replace("/", ".");
                this.currdate = currdate.Replace(@"\", ".");

                Parser = new HTMLParser((Application.Current as App).LastNavigatedURL, (Application.Current as App).downloader.PageSource);
                (Application.Current as App).downloader.PageSource = "";
                btnNext.Click += OnNext_Click;
                btnPrev.Click += OnPrevious_Click;
                Parse();
            }
            //------------------------
            this.SaveDir = SetSavingOptions((Application.Current as App).settings.DateChecked, (Application.Current as App).settings.DomainChecked);
            this.DefSaveDir = (Application.Current as App).settings.DefaultDirectory;
        }

        #region AppMem manager
        private void GetAppMemoryUsage()
        {
#if DEBUG
            float fval = 0;
            float limit = (1024 * 1024);
            fval = (float)Microsoft.Phone.Info.DeviceStatus.ApplicationMemoryUsageLimit / limit;
            this.Title = string.Format("App Mem Usage: {0} (Limit: {1})  ", Microsoft.Phone.Info.DeviceStatus.ApplicationCurrentMemoryUsage, fval.ToString());
            Debug.WriteLine("AppMemoryUsage: " + Microsoft.Phone.Info.DeviceStatus.ApplicationMemoryUsageLimit + " byte");
            Debug.WriteLine("AppCurrentMemUsage: " + Microsoft.Phone.Info.DeviceStatus.ApplicationCurrentMemoryUsage + " byte");
#endif
        }
        #endregion

        #region hide dialogs
        private void HideDialogs()
        {
            try
            {
                linksFilter.Visibility = Visibility.Collapsed;
                mediaFilter.Visibility = Visibility.Collapsed;
                options.Visibility = Visibility.Collapsed;
                imgSaveDlg.Visibility = Visibility.Collapsed;
                //----
                if (!working) progress.Visibility = Visibility.Collapsed;
            }
            catch (Exception ex)
            {
                if ((Application.Current as App).sendreport)
                {
                    (Application.Current as App).Report("pGetAll.HideDialogs", ex.Message, "");
                }
            }
        }
        #endregion

        #region navigate from
        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            HideDialogs();
        }
        #endregion

        #region navigate to
        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            try
            {
                base.OnNavigatedTo(e);
                HideDialogs();
                //------------
                if (PhoneApplicationService.Current.State.ContainsKey("href"))
                {
                    string href = PhoneApplicationService.Current.State["href"].ToString();
                    PhoneApplicationService.Current.State.Remove("href");
                    //----
                    try
                    {
                        if (Parser != null) Parser.DeleteMedia(href);
                    }
                    catch (Exception ex)
                    {
                        if ((Application.Current as App).sendreport)
                        {
                            (Application.Current as App).Report("pGetAll.OnNavigatedTo", ex.Message, e.ToString());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if ((Application.Current as App).sendreport)
                {
                    (Application.Current as App).Report("pGetAll.OnNavigatedTo", ex.Message, e.ToString());
                }
            }
        }
        #endregion

        #region Parse
        private void Parse()
        {
            this.ApplicationBar.IsVisible = false;
            //----
            progress.Visibility = Visibility.Visible;
            if (backgroundWorker == null)
            {
                backgroundWorker = new BackgroundWorker();
                backgroundWorker.DoWork += new DoWorkEventHandler(backgroundWorker_DoWork);
                backgroundWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(backgroundWorker_RunWorkerCompleted);
                backgroundWorker.ProgressChanged += new ProgressChangedEventHandler(backgroundWorker_ProgressChanged);
            }
            working = true;
            backgroundWorker.RunWorkerAsync();
        }
        #endregion

        #region BW progresschanged
        void backgroundWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            Dispatcher.BeginInvoke(() =>
            {
                progress.ProgressBar.Value = e.ProgressPercentage;
            });
        }
        #endregion

        #region BW runWorkerComplete
        void backgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            Dispatcher.BeginInvoke(() =>
            {
                working = false;
                progress.Visibility = Visibility.Collapsed;
                //-----
                AllLinks = Parser.Links;
                tblTotal.Text = string.Format("Total Links: {0}", AllLinks.Count());
                lbLinks.ItemsSource = AllLinks;
                //-----
                tblTotalMedia.Text = string.Format("Total Media: {0}", Parser.GetStringStatus());
                lbMedia.ItemsSource = Parser.Items(0);
                //----
                if ((Parser != null) && (Parser.isPaged))
                    if (this.ApplicationBar.Buttons.Count < 4)
                    {
                        this.ApplicationBar.Buttons.Add(btnPrev);
                        this.ApplicationBar.Buttons.Add(btnNext);
                    }
                //----
                this.ApplicationBar.IsVisible = true;
            });
        }
        #endregion

        #region The bw heavy work on parsing
        void backgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            Thread.Sleep(1000);
            Parser.ParseAll();
        }
        #endregion

        #region showdialog
        private void ShowDialog(int id)
        {
            Storyboard sb = null;
            switch (id)
            {
                case ID_LINKSFILTERBOX:
                    if (linksFilter.Visibility != Visibility.Visible)
                    {
                        linksFilter.Visibility = Visibility.Visible;
                        sb = (Application.Current as App).Resources["SlideUpFadeIn"] as Storyboard;
                        Storyboard.SetTarget(sb, linksFilter);
                        sb.Completed += new EventHandler(sb_Completed);
                        sb.Begin();
                    }
                    break;


                case ID_MEDIAFILTERBOX:
                    if (mediaFilter.Visibility != Visibility.Visible)
                    {
                        mediaFilter.Visibility = Visibility.Visible;
                        sb = (Application.Current as App).Resources["SlideUpFadeIn"] as Storyboard;
                        Storyboard.SetTarget(sb, mediaFilter);
                        sb.Completed += new EventHandler(sb_Completed);
                        sb.Begin();
                    }
                    break;

                case ID_OPTIONSBOX:
                    if (options.Visibility != Visibility.Visible)
                    {
                        options.Visibility = Visibility.Visible;
                        sb = (Application.Current as App).Resources["SlideUpFadeIn"] as Storyboard;
                        Storyboard.SetTarget(sb, options);
                        sb.Completed += new EventHandler(sb_Completed);
                        sb.Begin();
                    }
                    break;

                case ID_IMGSAVEBOX:
                    if (imgSaveDlg.Visibility != Visibility.Visible)
                    {
                        imgSaveDlg.Visibility = Visibility.Visible;
                        sb = (Application.Current as App).Resources["SlideUpFadeIn"] as Storyboard;
                        Storyboard.SetTarget(sb, imgSaveDlg);
                        sb.Completed += new EventHandler(sb_Completed);
                        sb.Begin();
                    }
                    break;
            }
            this.ApplicationBar.IsVisible = false;
        }
        #endregion

        private void sb_Completed(object sender, EventArgs e)
        {
            Storyboard sb = sender as Storyboard;
            sb.Completed -= sb_Completed;
            sb.Stop();
        }

        #region OnBackPress
        protected override void OnBackKeyPress(System.ComponentModel.CancelEventArgs args)
        {
            if ((linksFilter.isOpen) || (mediaFilter.isOpen) || (options.isOpen) || (imgSaveDlg.isOpen))
            {
                HideDialogs();
                args.Cancel = true;
                this.ApplicationBar.IsVisible = true;
            }
            else
            {
                if (Parser != null)
                    Parser.Clear();
                base.OnBackKeyPress(args);
            }
        }
        #endregion

        #region LinksFilterBox OnClosed
        private void OnLinksBoxDismissed(object sender, System.ComponentModel.CancelEventArgs args)
        {
            linksFilter.Visibility = Visibility.Collapsed;
            this.ApplicationBar.IsVisible = true;
            if (args.Cancel)
                return;
            bool chAll = linksFilter.chbAll.IsChecked.Value;
            bool chHtml = linksFilter.chbHtml.IsChecked.Value;
            bool chSoftware = linksFilter.chbSoftware.IsChecked.Value;
            bool chArchives = linksFilter.chbArchives.IsChecked.Value;
            bool chDocs = linksFilter.chbDocs.IsChecked.Value;
            //----
            bool ch;
            for (int i = 0; i < AllLinks.Count; i++)
            {
                ch = false;
                if (!chAll)
                {
                    if (chHtml)
                        if (Helper.isHtml(AllLinks[i].href)) ch = true;
                    //----
                    if (chSoftware)
                        if (Helper.isExe(AllLinks[i].href)) ch = true;
                    //----
                    if (chArchives)
                        if (Helper.isArch(AllLinks[i].href)) ch = true;
                    //----
                    if (chDocs)
                        if (Helper.isDoc(AllLinks[i].href)) ch = true;
                }
                else ch = true;
                //----
                AllLinks[i].selected = ch;
            }
        }
        #endregion

        #region MediaFilterBox OnClosed
        private void OnMediaBoxDismissed(object sender, System.ComponentModel.CancelEventArgs args)
        {
            mediaFilter.Visibility = Visibility.Collapsed;
            this.ApplicationBar.IsVisible = true;
            if (args.Cancel)
                return;
            bool chk = false;
            bool chAll = mediaFilter.chbAll.IsChecked.Value;
            bool chVideo = mediaFilter.chbVideo.IsChecked.Value;
            bool chAudio = mediaFilter.chbAudio.IsChecked.Value;
            bool chImages = mediaFilter.chbImages.IsChecked.Value;

            for (int i = 0; i < lbMedia.Items.Count; i++)
            {
                chk = false;
                if (!chAll)
                {
                    if (chVideo)
                        if (Helper.isVideo((lbMedia.Items[i] as RemotePicture).filename)) chk = true;
                    //----
                    if (chAudio)
                        if (Helper.isAudio((lbMedia.Items[i] as RemotePicture).filename)) chk = true;
                    //----
                    if (chImages)
                        if (Helper.isImage((lbMedia.Items[i] as RemotePicture).filename)) chk = true;
                }
                else chk = true;
                (lbMedia.Items[i] as RemotePicture).selected = chk;
            }
        }
        #endregion
        
        #region Options Box OnClosed
        void OnOptionsBoxDismissed(object sender, System.ComponentModel.CancelEventArgs args)
        {
            options.Visibility = Visibility.Collapsed;
            this.ApplicationBar.IsVisible = true;
            if (args.Cancel)
                return;
            bool ch_date = (sender as OptionsControl).chbDate.IsChecked.Value;
            bool ch_dm = (sender as OptionsControl).chbDomain.IsChecked.Value;
            //---------------------------------------
            (Application.Current as App).settings.DateChecked = ch_date;
            (Application.Current as App).settings.DomainChecked = ch_dm;
            this.SaveDir = (sender as OptionsControl).txFolderName.Text;
        }
        #endregion

        #region Settings Saving Dir
        private string SetSavingOptions(bool date, bool domn)
        {
            const bool SAVE_ALL = true;
            const bool SAVE_DEFDIR = false;
            //-----------------------------------------------------
            this.options.chbDate.IsChecked = date;
            this.options.chbDomain.IsChecked = domn;
            //-----------------------------
            bool allchecked = (date) || (domn);
            string resDir = string.Empty;
            //-----------------------------
            if (allchecked == SAVE_DEFDIR)
                resDir = (Application.Current as App).settings.DefaultDirectory;
            else if (allchecked == SAVE_ALL)
            {
                if (domn)
                {
                    resDir = this.domain;
                    if (date) resDir = resDir + "-" + this.currdate;
                }
                else if (date) resDir = this.currdate;
            }
            return resDir;
        }
        #endregion

        #region Save image to isolated storage
        private void SavePictureToISO(BitmapImage bmp, string filename, IsolatedStorageFile isoFile)
        {
            using (IsolatedStorageFileStream fileStream = new IsolatedStorageFileStream(filename, FileMode.Create,isoFile))
            {
                WriteableBitmap wb = new WriteableBitmap(bmp);
                wb.SaveJpeg(fileStream, bmp.PixelWidth, bmp.PixelHeight, 0, 90);
                fileStream.Close();
            }
        }
        #endregion

        #region onDownloadSelected_Click
        private void onDownloadSelected_Click(object sender, EventArgs e)
        {
            string SaveDir = (Application.Current as App).downloader.GetSaveDir(this.SaveDir);
            Helper.CreateDirectory(SaveDir);
            //-----------------
            int downloaded = 0;
            int started = 0;
            string resultmsg = "";
            switch (gaPivot.SelectedIndex)
            {
                case 1: //LINKS
                    string outFileName = string.Empty;
                    int ndownloads = 0;
                    List<LinkInfo> selectedLinks = new List<LinkInfo>();
                    foreach (LinkInfo li in AllLinks)
                    {
                        if (li.selected)
                        {
                            outFileName = Helper.GetFileNameFromLink(li.href);
                            if ((Application.Current as App).downloader.AddTask(li.href, Helper.BuildPath(SaveDir, outFileName)))
                                ndownloads++;
                            selectedLinks.Add(li);
                        }
                    }
                    if (ndownloads > 0)
                    {
                        MessageBox.Show(String.Format("{0} Downloads started\r\nSaved in: {1}",ndownloads,Path.GetFileName(SaveDir)));
                    }
                    if (selectedLinks.Count > 0)
                    {
                        foreach (LinkInfo li in selectedLinks) AllLinks.Remove(li);
                    }
                    selectedLinks.Clear();
                    tblTotal.Text = string.Format("Total Links: {0}", AllLinks.Count());
                    break;

                case 0: //MEDIA
                    bool added = false;
                    using (IsolatedStorageFile isolatedFile = IsolatedStorageFile.GetUserStoreForApplication())
                    {
                        List<RemotePicture> Items = new List<RemotePicture>();
                        foreach (RemotePicture media in this.lbMedia.Items)
                        {
                            if (media.selected)
                            {
                                media.selected = false;
                                if (media.CanDownload)
                                {
                                    Items.Add(media);
                                    added = true;
                                    
                                    if (media.isMedia)
                                    {
                                        if ((Application.Current as App).downloader.AddTask(
                                            media.href,
                                            Helper.GetUniqueFileName(SaveDir, media.filename, Helper.GetFileExt(media.filename))
                                            ))
                                            started++;
                                    }
                                    else if ((Application.Current as App).downloader.AddTask(
                                            media.href,
                                            Helper.GetUniqueFileName(SaveDir, media.filename, Helper.GetFileExt(media.filename))
                                            ))
                                        started++;
                                }
                            }
                        }
                        if (added)
                        {
                            foreach (RemotePicture rp in Items) this.Parser.RemovePicture(rp);
                            //---
                            if (downloaded + started > 0)
                            {
                                lbMedia.ItemsSource = Parser.Refresh();
                                tblTotalMedia.Text = string.Format("Total Media: {0}", Parser.GetStringStatus());
                                resultmsg = downloaded>0? String.Format("Downloaded : {0} \r\n",downloaded):"";
                                resultmsg += started > 0 ? String.Format("Downloads started : {0} ", started) : "";
                                resultmsg += String.Format("\r\nSaved in: {0}", Path.GetFileName(SaveDir));
                                MessageBox.Show(resultmsg);
                            }
                        }
                        Items.Clear();
                    }
                    if (Parser != null) tblTotalMedia.Text = string.Format("Total Media: {0}", Parser.GetStringStatus());
                    break;

            }
        }
        #endregion

        #region SelectionChanged
        private void gaPivot_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            switch ((sender as Pivot).SelectedIndex)
            {
                case 1:
                    if (this.ApplicationBar.Buttons.Count > 2)
                    {
                        this.ApplicationBar.Buttons.RemoveAt(3);
                        this.ApplicationBar.Buttons.RemoveAt(2);
                    }
                    break;

                case 0:
                    if ((Parser != null) && (Parser.isPaged))
                        if (this.ApplicationBar.Buttons.Count < 4)
                        {
                            this.ApplicationBar.Buttons.Add(btnPrev);
                            this.ApplicationBar.Buttons.Add(btnNext);
                        }
                    break;
            }
        }
        #endregion

        #region barButtons Clicks
        private void onMainBtn_Click(object sender, EventArgs e)
        {
            this.ShowDialog(this.gaPivot.SelectedIndex);
        }

        private void onOptions_Click(object sender, EventArgs e)
        {
            options.domain = this.domain;
            options.currdate = this.currdate;
            options.defsavedir = this.DefSaveDir;
            options.txFolderName.Text = this.SaveDir;
            options.txFolderName.IsEnabled = !(options.chbDate.IsChecked.Value || options.chbDomain.IsChecked.Value);
            this.ShowDialog(ID_OPTIONSBOX);
        }

        private void onDownloading_Click(object sender, EventArgs e)
        {
            NavigationService.Navigate(new Uri("/Downloading.xaml", UriKind.RelativeOrAbsolute));
        }

        private void onFileManager_Click(object sender, EventArgs e)
        {
            NavigationService.Navigate(new Uri("/pFiles.xaml", UriKind.RelativeOrAbsolute));
        }
          
        #endregion

        #region SavingBox OnClosed
        void OnImgSaveDlgDismissed(object sender, System.ComponentModel.CancelEventArgs e)
        {
            bool canclose = true;
            if (!e.Cancel)
            {
                if (string.IsNullOrEmpty(imgSaveDlg.txFileName.Text))
                {
                    canclose = false;
                    MessageBox.Show("Please set file name?", "Error", MessageBoxButton.OK);
                }
                else
                {
                    string OutDir = (Application.Current as App).downloader.GetSaveDir((Application.Current as App).downloader.ImageSaveDir);
                    string path = Helper.BuildPath(OutDir, imgSaveDlg.txFileName.Text);
                    if (!Helper.FileExists(path))
                    {
                        if (imgSaveDlg.BmpImage != null)
                        {
                            Helper.CreateDirectory(OutDir);
                            using (IsolatedStorageFile isolatedFile = IsolatedStorageFile.GetUserStoreForApplication())
                            {
                                using (IsolatedStorageFileStream fileStream = new IsolatedStorageFileStream(Helper.BuildPath(OutDir, imgSaveDlg.txFileName.Text), FileMode.Create, isolatedFile))
                                {
                                    WriteableBitmap wb = new WriteableBitmap(imgSaveDlg.BmpImage);
                                    wb.SaveJpeg(fileStream, imgSaveDlg.BmpImage.PixelWidth, imgSaveDlg.BmpImage.PixelHeight, 0, 90);
                                }
                            }
                        }
                    }
                    else
                    {
                        canclose = false;
                        MessageBox.Show("File alredy exists");
                    }
                }
            }
            if (canclose)
            {
                imgSaveDlg.Visibility = Visibility.Collapsed;
                this.ApplicationBar.IsVisible = true;
            }
        }
        #endregion

        #region OnMediaList_Tap
        private void OnMediaList_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            if ((e.OriginalSource is TextBlock) || (e.OriginalSource is Image))
            {
                if ((sender as ListBox).SelectedItem != null)
                {
                    if (((sender as ListBox).SelectedItem as RemotePicture).CanDownload && !((sender as ListBox).SelectedItem as RemotePicture).isMedia)
                    {
                        (Application.Current as App).downloader.ImageSrc = ((sender as ListBox).SelectedItem as RemotePicture).href;
                        (Application.Current as App).downloader.ImageName = ((sender as ListBox).SelectedItem as RemotePicture).filename;
                        (Application.Current as App).downloader.ImageSaveDir = this.SaveDir;
                        imgSaveDlg.SaveDir = this.SaveDir;
                        RemotePicture curmedia = (sender as ListBox).SelectedItem as RemotePicture;
                        if ((curmedia.Width > this.ActualWidth) || (curmedia.Height > this.ActualHeight))
                        {
                            imgSaveDlg.imgView.Stretch = System.Windows.Media.Stretch.Uniform;
                        }
                        else
                        {
                            imgSaveDlg.imgView.Stretch = System.Windows.Media.Stretch.None;
                        }
                        imgSaveDlg.ImagePath = curmedia.href;
                        ShowDialog(ID_IMGSAVEBOX);
                    }
                }
            }
        }
        #endregion

        private void OnPrevious_Click(object sender, EventArgs e)
        {
            GetAppMemoryUsage();
            if (Parser.CanGoBack())
            {
                lbMedia.ItemsSource = Parser.Previous();
                tblTotalMedia.Text = string.Format("Total Media: {0}", Parser.GetStringStatus());
                //--------
                if (lbMedia.Items.Count > 0)
                {
                    try
                    {
                        ScrollViewer sw = CustomListBox.FindChildOfType<ScrollViewer>(lbMedia);
                        if (sw != null) sw.ScrollToVerticalOffset(0);
                    }
                    catch
                    {
                        //No Scrollbar to scroll the list
                    }
                }
                //---
            }
            //----------
            GetAppMemoryUsage();
        }

        private void OnNext_Click(object sender, EventArgs e)
        {
            GetAppMemoryUsage();
            if (Parser.CanGoForward())
            {
                lbMedia.ItemsSource = Parser.Next();
                tblTotalMedia.Text = string.Format("Total Media: {0}", Parser.GetStringStatus());
                //--------
                if (lbMedia.Items.Count > 0)
                {
                    try
                    {
                        ScrollViewer sw = CustomListBox.FindChildOfType<ScrollViewer>(lbMedia);
                        if (sw != null) sw.ScrollToVerticalOffset(0);
                    }
                    catch
                    {
                        //No Scrollbar to scroll the list
                    }
                }
                //---
            }
            GetAppMemoryUsage();
        }
    }
}
