/*
 * Uploads one isolated-storage file to a server on port 5080 with plain HTTP POST requests,
 * sending it in pieces of up to 1 MB, one request per piece. Start records the server and mode and
 * calls StartRequest, which opens the file once and posts a request whose query carries the
 * current stream position and total length. ReadChunk fills the body from the shared stream, and
 * GetResponse reads the reply, keeps any id the server returns and, on the UI thread, either
 * starts the next request or finishes the item. The open stream and its position link consecutive
 * requests, and Stop interrupts the cycle by closing it.
 */
using System;
using System.Linq;

using System.IO;
using System.IO.IsolatedStorage;
using System.Windows;
using System.ComponentModel;
using Microsoft.Live;
using System.Net;
using System.Windows.Threading;

namespace LANDAVEL
{
    public class SyncItem : UploadItem, INotifyPropertyChanged
    {
        private string Local = string.Empty;
        private string FolderId = string.Empty;
        private string _filename = string.Empty;
        /// <summary>
        /// Empty until a server reply contains "id="; from then on it replaces the escaped file
        /// name in the request path, so later pieces are addressed by that id.
        /// </summary>
        private string fileId = string.Empty;
        private string Key = string.Empty;
        /// <summary>
        /// Server host and mode string kept from Start so GetResponse can issue each follow-up
        /// request with the same values.
        /// </summary>
        private string _server = string.Empty;
        private string _mode = string.Empty;

        /// <summary>
        /// key is optional; when non-empty it is escaped and appended as a key parameter on every
        /// request.
        /// </summary>
        public SyncItem(string lc, string fid, string key,
            On_UploadComplete callback)
            : base()
        {
            this.Local = lc;
            this.FolderId = fid;
            _filename = System.IO.Path.GetFileName(lc);
            this.Key = key;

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

        public override int ServiceID { get { return 2; } }
        public override eUploadService Service { get { return eUploadService.WpSync; } }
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
        /// Reads, for example, "WpSync.Complete" once the last piece has been accepted.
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

        private void OnBackgroundUploadCompleted(object sender, LiveOperationCompletedEventArgs e)
        {
            _uploading = false;
            OnPropertyChanged("Uploading");

            _size = 0;
            if (fileStream != null)
            {
                fileStream.Close();
                fileStream = null;
            }

            if (uStatus == eUploadStatus.usProcess)
            {
                uStatus = eUploadStatus.usComplete;
                OnPropertyChanged("Status");
            }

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
        /// No request is cancelled here; a request still running notices only through the closed
        /// stream, and its error path then replaces this Canceled status with Error.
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
                catch
                {
                }
            }
        }

        /// <summary>
        /// Called once from Start and again from GetResponse for each further piece. The file is
        /// opened, measured and marked Transferring only while fileStream is still null; later
        /// calls reuse the stream, so its position marks where the next piece begins. An empty
        /// server returns at once.
        /// </summary>
        private void StartRequest(string server, string mode)
        {
            if (!string.IsNullOrEmpty(server))
            {
                using (IsolatedStorageFile isolatedFile = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    if (isolatedFile.FileExists(Local))
                    {
                        try
                        {
                            if (fileStream == null)
                            {
                                fileStream = isolatedFile.OpenFile(Local, FileMode.Open, FileAccess.Read);
                                _size = fileStream.Length;
                                OnPropertyChanged("Size");
                                uStatus = eUploadStatus.usProcess;
                                OnPropertyChanged("Status");
                                _uploading = true;
                                OnPropertyChanged("Uploading");
                            }

                            // For example, a 2.5 MB file goes out as three requests with start=0,
                            // 1048576 and 2097152, each with total=2621440; the first uses the
                            // escaped file name in the path, later ones the id from an earlier
                            // reply if the server sent one.
                            string requestUrl = string.Format("http://{0}:5080/upload/{1}?mode={2}&start={3}&total={4}{5}{6}", server,
                                   string.IsNullOrEmpty(fileId) ? Uri.EscapeDataString(FileName) : fileId, mode, fileStream.Position, fileStream.Length,
                                   string.IsNullOrEmpty(Key) ? string.Empty : "&key=" + System.Uri.EscapeDataString(Key), "&rand=" + Helper.TimeStamp());
                            HttpWebRequest httpRequest = (HttpWebRequest)WebRequest.Create(requestUrl);
                            httpRequest.Method = "POST";
                            // httpRequest travels as the async state so ReadChunk can end the call
                            // and write the body.
                            httpRequest.BeginGetRequestStream(new AsyncCallback(ReadChunk), httpRequest);
                        }
                        catch
                        {
                            // With no result GetResponse takes its error path, so the item ends
                            // as an error on the UI thread.
                            GetResponse(null);
                        }
                    }
                }
            }
        }

        private void ReadChunk(IAsyncResult result)
        {
            int rd;
            HttpWebRequest httpRequest = (HttpWebRequest)result.AsyncState;
            try
            {
                Stream reqStream = httpRequest.EndGetRequestStream(result);
                const int chunkSize = 256 * 1024;
                byte[] bytes = new byte[chunkSize];
                rd = 0;
                // The limit is checked before each 256 KB read, so one request carries at most
                // four reads, exactly 1048576 bytes unless the file ends sooner.
                long requestLimit = 1024 * 1024;
                long written = 0;
                while (written < requestLimit && (rd = fileStream.Read(bytes, 0, bytes.Length)) != 0)
                {
                    reqStream.Write(bytes, 0, rd);
                    written += rd;
                    // Progress is measured against this request's 1 MB limit rather than the whole
                    // file and is set on the UI thread; after the first read, written is 262144
                    // and progress is 100 × 262144 / 1048576 = 25.
                    Deployment.Current.Dispatcher.BeginInvoke(() =>
                    {
                        _progress = requestLimit == 0 ? 0 : (int)Math.Round(((100.0 * written) / requestLimit));
                        OnPropertyChanged("Progress");
                    });
                }
                reqStream.Close();
                httpRequest.BeginGetResponse(new AsyncCallback(GetResponse), httpRequest);
            }
            catch
            {
                // A failed connection, or a stream that Stop closed, ends the item through the
                // error path of GetResponse.
                GetResponse(null);
            }
        }

        private void GetResponse(IAsyncResult result)
        {
            bool err = false;
            bool complete = false;

            try
            {
                // Whether this was the last piece is read from the stream position before the
                // reply, since the body already advanced the stream to where it stopped. A null
                // fileStream or a null result throws here and sets err.
                complete = fileStream.Position == fileStream.Length;

                HttpWebRequest httpRequest = (HttpWebRequest)result.AsyncState;
                using (HttpWebResponse response = (HttpWebResponse)httpRequest.EndGetResponse(result))
                using (Stream resStream = response.GetResponseStream())
                using (StreamReader sr = new StreamReader(resStream))
                {
                    string answer = sr.ReadToEnd();
                    // Only a reply containing "id=" changes fileId, taken as everything after the
                    // first three characters and trimmed; any other reply text is ignored.
                    if (answer.Contains("id="))
                    {
                        fileId = answer.Substring(3).Trim();
                    }
                }
            }
            catch
            {
                err = true;
            }

            // All state changes below run on the UI thread, so the next StartRequest is also
            // started from there.
            Deployment.Current.Dispatcher.BeginInvoke(() =>
                {
                    if (err)
                    {
                        // Any exception while reading the response ends the upload as an error. No
                        // further chunk is requested, and the file is released.
                        if (fileStream != null)
                        {
                            fileStream.Close();
                            fileStream = null;
                        }
                        _uploading = false;
                        OnPropertyChanged("Uploading");
                        uStatus = eUploadStatus.usError;
                        if (OnUploadComplete != null)
                        {
                            OnUploadComplete(this);
                        }
                    }
                    else
                    {
                        // Any status other than usProcess, such as Canceled, ends the cycle here
                        // without closing the stream or calling the callback.
                        if (uStatus == eUploadStatus.usProcess)
                        {
                            // True when the last piece has been sent, e.g. after the third request
                            // for 2.5 MB the position equals 2621440.
                            if (complete)
                            {
                                fileStream.Close();
                                fileStream = null;
                                _uploading = false;
                                OnPropertyChanged("Uploading");
                                uStatus = eUploadStatus.usComplete;
                                if (OnUploadComplete != null)
                                {
                                    OnUploadComplete(this);
                                }
                            }
                            else
                            {
                                // Continues from the current stream position with the server and
                                // mode saved by Start.
                                StartRequest(_server, _mode);
                            }
                        }
                    }
                });
        }

        /// <summary>
        /// session is the server host as a string; anything else becomes null and StartRequest then
        /// does nothing. mode must be an eUploadMode, and only Rename gives "rename", every other
        /// value "overwrite".
        /// </summary>
        public override void Start(object session, object mode)
        {
               _server = session as string;
               _mode = ((eUploadMode)mode == eUploadMode.Rename) ? "rename" : "overwrite";
               StartRequest(_server, _mode);
        }
    }
}
