/*
 * Shows a picture from a link, proposes a .jpg file name for it and reports how the user closed
 * the panel. Setting ImagePath clears BmpImage, fills the name box and starts loading a new bitmap
 * into imgView. ImageOpened fills BmpImage only if the view still shows that bitmap. The OK and
 * Cancel buttons both raise DialogDismissed, with Cancel false or true, so one handler covers
 * both.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace LANDAVEL.Controls
{
    public partial class SaveImageDlg : UserControl
    {
        public event EventHandler<CancelEventArgs> DialogDismissed;

        public bool isOpen
        {
            get { return Visibility == Visibility.Visible; }
        }

        /// <summary>
        /// The picture at ImagePath once it has loaded; null while loading or when it failed.
        /// </summary>
        public BitmapImage BmpImage { get; private set; }

        private string _dir, _path;

        public string SaveDir
        {
            get { return _dir; }
            set { _dir = value; tlCaption.Text = "save picture to " + value; }
        }

        public string ImagePath
        {
            get { return _path; }
            set
            {
                _path = value;
                BmpImage = null;
                txFileName.Text = Helper.SetFileExt(Helper.GetFileNameFromLink(value), ".jpg");
                BitmapImage bmp = new BitmapImage { CreateOptions = BitmapCreateOptions.None };
                // The bitmap is compared with imgView.Source so that a slow load for an earlier
                // path cannot fill BmpImage after ImagePath has been set again.
                bmp.ImageOpened += (s, e) => { if (imgView.Source == bmp) BmpImage = bmp; };
                imgView.Source = bmp;
                // The handler and Source are set before UriSource, and CreateOptions None asks for
                // loading to start at once. So ImageOpened is already attached when the load
                // begins.
                bmp.UriSource = new Uri(value, UriKind.RelativeOrAbsolute);
            }
        }

        public SaveImageDlg()
        {
            InitializeComponent();
        }

        private void OnOkButtonClick(object sender, RoutedEventArgs e)
        {
            if (DialogDismissed != null)
                DialogDismissed(this, new CancelEventArgs());
        }

        private void OnCancelButtonlick(object sender, RoutedEventArgs e)
        {
            if (DialogDismissed != null)
                DialogDismissed(this, new CancelEventArgs(true));
        }
    }
}
