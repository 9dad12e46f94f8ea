/*
 * Shows an image file from the application's isolated storage and lets the user swipe sideways to
 * the neighbouring image. OnManipulationDelta drags the image by its margin until the horizontal
 * travel reaches 70 pixels, then ends the gesture. OnManipulationComplete asks the GetNextFile
 * callback for a path and index, plays an exit animation and hands the path to a BackgroundWorker.
 * The worker pauses, queues the load on the UI thread, and its completion plays the entrance
 * animation that the shared direction field selects.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.IO.IsolatedStorage;
using System.IO;
using System.ComponentModel;
using System.Threading;
using Microsoft.Phone.Shell;

namespace LANDAVEL.Controls
{
    public partial class StorageImageView : UserControl
    {
        /// <summary>
        /// Called with next true for a leftward swipe and false for a rightward one. Returning true
        /// means image holds the path to show; index is seeded from ImgIndex and written back to
        /// ImgIndex afterwards.
        /// </summary>
        public delegate bool OnGetImageFile(bool next, out string image, ref int index);

        public OnGetImageFile GetNextFile;

        BackgroundWorker Worker;
        RotateDirection direction;
        public bool isOpen
        {
            get
            {
                return this.Visibility == System.Windows.Visibility.Visible;
            }
        }

        private string _imagepath = string.Empty;

        public int ImgIndex { get; set; }

        public string ImagePath
        {
            set
            {
                // Setting the same path again, ignoring case, does not reload. A new path resets
                // direction to rdNone.
                if (!_imagepath.Equals(value, StringComparison.OrdinalIgnoreCase))
                {
                    _imagepath = value;
                    direction = RotateDirection.rdNone;
                    LoadImageFromIso(_imagepath);
                }
            }
            get
            {
                return _imagepath;
            }
        }

        public StorageImageView()
        {
            InitializeComponent();
            Worker = new BackgroundWorker();
            Worker.DoWork += new DoWorkEventHandler(BgWorkerDoWork);
            Worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(WorkerCompleted);
        }

        void WorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            Dispatcher.BeginInvoke(() =>
                {
                    if (direction == RotateDirection.rdGoNext)
                        LeftIn.Begin();
                    else
                        RightIn.Begin();
                });
        }
        void BgWorkerDoWork(object sender, DoWorkEventArgs e)
        {
            // This runs on the worker thread, so the image is loaded through the dispatcher. That
            // call is queued before the worker finishes, so it runs ahead of the entrance
            // animation that WorkerCompleted queues.
            Thread.Sleep(100);
            string path = (string)e.Argument;
            Dispatcher.BeginInvoke(() =>
            {
                LoadImageFromIso(path);
            });
        }

        void LoadImageFromIso(string filename)
        {
            _imagepath = filename;
            BitmapImage bitmap = new BitmapImage();
            using (IsolatedStorageFile oIsoFS = IsolatedStorageFile.GetUserStoreForApplication())
            {
                using (IsolatedStorageFileStream fileStream = oIsoFS.OpenFile(filename, FileMode.Open, FileAccess.Read))
                {
                    bitmap.SetSource(fileStream);
                    // Images taller than 800 or wider than 480 pixels are scaled down to fit, and
                    // smaller ones show at native size. For example, 1024×768 passes the height
                    // check but fails the width check, so Stretch becomes Uniform; 400×600 stays
                    // None.
                    if (bitmap.PixelHeight > 800 || bitmap.PixelWidth > 480)
                    {
                        imgView.Stretch = Stretch.Uniform;
                    }
                    else
                    {
                        imgView.Stretch = Stretch.None;
                    }
                }
            }
            imgView.Source = bitmap;
        }

        private void OnManipulationComplete(object sender, ManipulationCompletedEventArgs e)
        {
            // A swipe that ends while a transition is still loading is ignored, so the worker is
            // never started a second time while busy.
            if (!Worker.IsBusy)
            {
                imgView.Margin = new Thickness(0, 0, 0, 0);
                string image = string.Empty;
                int index = ImgIndex;
                int deltax = (int)e.TotalManipulation.Translation.X;
                if (Math.Abs(deltax) >= 70)
                {
                    // A negative translation is a leftward swipe and requests the next image. For
                    // example, -85 passes the threshold and sets rdGoNext, while -50 only snaps
                    // the image back.
                    bool isLeft = deltax < 0;
                    if (isLeft)
                    {
                        direction = RotateDirection.rdGoNext;
                    }
                    else
                    {
                        direction = RotateDirection.rdGoPrev;
                    }
                    // If no callback is set or it returns false, the image just snaps back, but
                    // direction keeps its new value.
                    if (GetNextFile != null && GetNextFile(isLeft, out image, ref index))
                    {
                        if (isLeft)
                            LeftOut.Begin();
                        else
                            RightOut.Begin();
                        Worker.RunWorkerAsync(image);
                        ImgIndex = index;

                    }
                }
            }
        }

        private void OnImageManipulationComplete(object sender, ManipulationCompletedEventArgs e)
        {
            // Leaving the event unhandled lets it bubble to the control's own manipulation
            // handlers.
            e.Handled = false;
        }

        private void OnImageManipulation_Delta(object sender, ManipulationDeltaEventArgs e)
        {
            e.Handled = false;
        }

        private void OnManipulationDelta(object sender, ManipulationDeltaEventArgs e)
        {
            Point point = e.CumulativeManipulation.Translation;
            if (Math.Abs(point.X) >= 70)
            {
                // Ending the gesture here makes the switch happen as soon as the drag reaches 70
                // pixels, instead of when the finger lifts.
                e.Complete();
            }
            else
            {
                // Equal and opposite left and right margins slide the image without resizing it. A
                // drag of 30 gives Thickness(30, 0, -30, 0).
                imgView.Margin = new Thickness(e.CumulativeManipulation.Translation.X, 0, -1 * e.CumulativeManipulation.Translation.X, 0);
            }
        }
    }
}
