/*
 * Uploads one file from the application's isolated storage to a SkyDrive folder through the Live
 * Connect client, and reports the upload's state to bound views through property-change
 * notifications. Start opens the file, hands the open stream to an asynchronous upload and
 * subscribes to two client events: progress events update the percentage, and the completion event
 * closes the stream, settles the final status and calls the callback given to the constructor.
 * Stop marks the item canceled and closes the stream, and the completion handler leaves that
 * status in place.
 */
using System;

using System.IO;
using System.IO.IsolatedStorage;
using System.Windows;
using System.ComponentModel;

using Microsoft.Live;

namespace LANDAVEL
{
    public class SkyDriveItem : UploadItem, INotifyPropertyChanged
    {
        private string Local = string.Empty;
        private string FolderId = string.Empty;
        private string _filename = string.Empty;

        /// <summary>
        /// lc is the isolated-storage path of the file to send and fid the remote folder id; an
        /// empty fid makes Start upload to "me/SkyDrive". The shown name is the last segment of lc,
        /// so "docs/a.txt" appears as "a.txt".
        /// </summary>
        public SkyDriveItem(string lc, string fid,
            On_UploadComplete callback)
            : base()
        {
            this.Local = lc;
            this.FolderId = fid;
            _filename = System.IO.Path.GetFileName(lc);

            OnUploadComplete = callback;
        }

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propChanged)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propChanged));
            }
        }

        #endregion

        #region Properties

        public override int ServiceID { get { return 0; } }
        public override eUploadService Service { get { return eUploadService.SkyDrive; } }
        public override string FileName { get { return _filename; } }
        public override string FilePath { get { return Local; } }
        public override string RemotePath { get { return FolderId; } }
        public override int Progress { get { return _progress; } }
        public override bool Uploading { get { return _uploading; } }
        public override long Size { get { return _size; } }

        public override bool selected
        {
            get
            {
                return _selected;
            }
            set
            {
                if (_selected != value)
                {
                    _selected = value;
                    OnPropertyChanged("selected");
                }
            }
        }

        /// <summary>
        /// Joins the service enum name with a word for the current state, so an item in usProcess
        /// reads "SkyDrive.Transferring"; a status outside the five cases leaves the word empty,
        /// giving "SkyDrive.".
        /// </summary>
        public override string Status
        {
            get
            {
                string state = string.Empty;
                switch (uStatus)
                {
                    case eUploadStatus.usPending: { state = "Waiting"; break; }
                    case eUploadStatus.usProcess: { state = "Transferring"; break; }
                    case eUploadStatus.usComplete: { state = "Complete"; break; }
                    case eUploadStatus.usError: { state = "Error"; break; }
                    case eUploadStatus.usAbort: { state = "Canceled"; break; }
                }
                return string.Format("{0}.{1}", Service.ToString(), state);
            }
        }

        private long _size;
        private bool _selected = false;
        private IsolatedStorageFileStream fileStream;
        private int _progress = 0;
        private bool _uploading = false;

        /// <summary>
        /// Notifies "Status" only when the value changes, because Status is derived from this value
        /// and is what bound views display.
        /// </summary>
        public override eUploadStatus uStatus
        {
            get
            {
                return _ustatus;
            }
            set
            {
                if (_ustatus != value)
                {
                    _ustatus = value;
                    OnPropertyChanged("Status");
                }
            }
        }

        private eUploadStatus _ustatus = eUploadStatus.usPending;
        #endregion

        /// <summary>
        /// The stream opened in Start stays open for the whole upload and is released here; a
        /// failure while closing it is ignored so the callback still runs.
        /// </summary>
        private void OnBackgroundUploadCompleted(object sender, LiveOperationCompletedEventArgs e)
        {
            _uploading = false;
            OnPropertyChanged("Uploading");
            _size = 0;
            if (fileStream != null)
            {
                try
                {
                    fileStream.Close();
                    fileStream = null;
                }
                catch
                {
                }
            }

            // Only an upload still in progress becomes Complete, or Error when the client reports
            // one. An item that Stop marked as aborted keeps its Canceled status.
            if (uStatus == eUploadStatus.usProcess)
            {
                uStatus = e.Error == null ? eUploadStatus.usComplete : eUploadStatus.usError;
                OnPropertyChanged("Status");
            }

            // Runs for a finished upload whether it completed, failed or was canceled, so the
            // receiver must read uStatus to tell them apart.
            if (OnUploadComplete != null)
            {
                OnUploadComplete(this);
            }
        }

        private void OnBackgroundProgress(object sender, LiveUploadProgressChangedEventArgs e)
        {
            _progress = e.ProgressPercentage;
            OnPropertyChanged("Progress");
        }

        public override void UpdateFolder(string folder)
        {
            FolderId = folder;
        }

        /// <summary>
        /// Status is announced even if the item was already aborted. Closing the stream the client
        /// reads from is the only way this method interrupts the upload.
        /// </summary>
        public override void Stop()
        {
            uStatus = eUploadStatus.usAbort;
            OnPropertyChanged("Status");
            if (fileStream != null)
            {
                try
                {
                    fileStream.Close();
                    fileStream = null;
                }
                catch {
                }
            }
        }

        /// <summary>
        /// session must be a LiveConnectSession and mode an eUploadMode; a null session or a file
        /// missing from isolated storage returns with no change, leaving the item Waiting.
        /// </summary>
        public override void Start(object session, object mode)
        {
            if (session != null)
            {
                using (IsolatedStorageFile isolatedFile = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    if (isolatedFile.FileExists(Local))
                    {
                        try
                        {
                            fileStream = isolatedFile.OpenFile(Local, FileMode.Open, FileAccess.Read);
                            _size = fileStream.Length;
                            OnPropertyChanged("Size");
                            uStatus = eUploadStatus.usProcess;
                            OnPropertyChanged("Status");
                            LiveConnectClient client = new LiveConnectClient((LiveConnectSession)session);
                            client.UploadCompleted += new EventHandler<LiveOperationCompletedEventArgs>(OnBackgroundUploadCompleted);
                            client.UploadProgressChanged += new EventHandler<LiveUploadProgressChangedEventArgs>(OnBackgroundProgress);
                            // Rename maps to OverwriteOption.Rename and every other mode to
                            // OverwriteOption.Overwrite; the remote name is the last segment of
                            // the local path.
                            client.UploadAsync(string.IsNullOrEmpty(FolderId) ? "me/SkyDrive" : FolderId, System.IO.Path.GetFileName(Local), fileStream,
                                   ((eUploadMode)mode == eUploadMode.Rename) ? OverwriteOption.Rename : OverwriteOption.Overwrite);
                            _uploading = true;
                            OnPropertyChanged("Uploading");
                        }
                        catch (Exception e)
                        {
                            // Errors while opening the file or starting the upload are shown in a
                            // message box; the item keeps whatever status it had reached and no
                            // completion callback is made.
                            MessageBox.Show(e.Message);
                        }
                    }
                }
            }
        }
    }
}
