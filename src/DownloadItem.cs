/*
 * Tracks one file download, run either as a system background transfer or as a foreground HTTP
 * request written to isolated storage, and exposes its progress and state as bindable properties.
 * A caller builds the item fresh, restored from saved sizes, or wrapped around a queued background
 * request, then calls StartDownload. Pause, Resume, AbortAsync and StopDownload change state that
 * the foreground read loop checks between chunks. Foreground progress is read on the request
 * callback and posted to the UI dispatcher. Finished foreground requests and completed background
 * transfers are handed to the app's downloader through DownloadCompleted.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.IsolatedStorage;
using System.IO;
using System.Net;
using System.Windows;
using Microsoft.Phone.BackgroundTransfer;

namespace LANDAVEL {
    public class DownloadItem : INotifyPropertyChanged {
        public event PropertyChangedEventHandler PropertyChanged;
        public string remote { get; set; }
        public string local { get; set; }
        public string FileName {
            get { return filename; }
            set {
                if (!filename.Equals(value)) {
                    filename = value;
                    OnPropertyChanged("FileName");
                }
            }
        }
        private string filename = string.Empty;
        public string Status {
            get {
                // Both pause kinds show as "paused"; any other state shows its enum name with
                // underscores as spaces, so waiting_for_wifi reads "waiting for wifi".
                if (currentState == DownloadState.SystemPaused || currentState == DownloadState.UserPaused) return "paused"; else return currentState.ToString().Replace("_", " ");
            }
        }
        public DownloadState CurrentState {
            get {
                return currentState;
            }
        }
        private DownloadState currentState;
        public string RequestID { get; set; }
        public long TotalBytesToReceive {
            get {
                return TotalSize;
            }
            set {
                if (TotalSize != value) { TotalSize = value; OnPropertyChanged("TotalBytesToReceive"); }
            }
        }
        private long TotalSize;
        public long BytesReceived {
            get {
                return LoadedSize;
            }
            set {
                LoadedSize = value; OnPropertyChanged("BytesReceived");
                // Raises active once, the first time both a total and a nonzero received count are
                // known; later updates leave loading alone.
                if (!loading && TotalSize > 0 && LoadedSize > 0) { loading = true; OnPropertyChanged("active"); }
            }
        }
        private long LoadedSize;
        private bool _selected;
        public bool selected {
            get {
                return _selected;
            }
            set {
                if (value != _selected) { _selected = value; OnPropertyChanged("selected"); }
            }
        }
        public DateTime StartDate { get; set; }
        /// <summary>True once local names the file this download opened itself (a restored partial file is its own).</summary>
        public bool opened { get; private set; }
        public bool active {
            get {
                return loading;
            }
            set {
                loading = value; OnPropertyChanged("active");
            }
        }
        private bool loading;
        private bool isBackground;
        private long StartFrom;
        private bool WifiOnly;
        private bool ExternalPower;
        private bool abort;
        private BackgroundTransferRequest BackgroundTransfer;
        private HttpWebRequest request;
        /// <summary>
        /// A fresh download from the first byte; the wifi and external flags later shape the
        /// background transfer preferences.
        /// </summary>
        public DownloadItem(string link, string file, bool wifi, bool external) {
            remote = link;
            local = file;
            filename = Helper.GetFileNameFromLink(local);
            StartDate = DateTime.Now;
            RequestID = "";
            currentState = DownloadState.waiting;
            WifiOnly = wifi;
            ExternalPower = external;
        }
        /// <summary>
        /// Rebuilds a saved download: a zero sum of total and loaded means nothing was fetched,
        /// otherwise a later start resumes at loaded, and a nonzero loaded marks the partial file
        /// as opened. For example total 8000 and loaded 5000 resume at byte 5000.
        /// </summary>
        public DownloadItem(string link, string file, long total, long loaded, DateTime date) {
            remote = link;
            local = file;
            filename = Helper.GetFileNameFromLink(local);
            if (total + loaded == 0) { TotalSize = 0; LoadedSize = 0; StartFrom = 0; } else { TotalSize = total; LoadedSize = loaded; StartFrom = loaded; opened = loaded > 0; }
            StartDate = date;
            RequestID = "";
            currentState = DownloadState.waiting;
            WifiOnly = false;
            ExternalPower = false;
        }
        /// <summary>
        /// Attaches to a request already queued with the background transfer service; local is read
        /// back from its Tag, which StartBackgroundDownload sets to the local path, and the state
        /// starts as transferring.
        /// </summary>
        public DownloadItem(BackgroundTransferRequest bk) {
            remote = bk.RequestUri.AbsoluteUri;
            local = bk.Tag;
            filename = Helper.GetFileNameFromLink(local);
            StartDate = DateTime.Now;
            RequestID = bk.RequestId;
            currentState = DownloadState.transferring;
            WifiOnly = false;
            ExternalPower = false;
            BackgroundTransfer = bk;
            BackgroundTransfer.TransferStatusChanged += new EventHandler<BackgroundTransferEventArgs>(TransferStatusChanged);
            BackgroundTransfer.TransferProgressChanged += new EventHandler<BackgroundTransferEventArgs>(TransferProgressChanged);
        }
        protected virtual void OnPropertyChanged(string propChanged) { if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(propChanged)); }
        private void StopBackgroundDownload() {
            if (BackgroundTransfer != null)
                BackgroundTransferService.Remove(BackgroundTransfer);
        }
        public bool StartDownload(bool back) {
            bool result = false;
            // isBackground is set before starting so later Pause, Resume, AbortAsync and
            // StopDownload calls act on the right mode; the state becomes transferring only if the
            // start succeeded.
            isBackground = back;
            if (back) result = StartBackgroundDownload(); else result = StartAsyncDownload();
            if (result) {
                currentState = DownloadState.transferring;
                OnPropertyChanged("Status");
            }
            return result;
        }
        public void Pending() {
            currentState = DownloadState.waiting;
            OnPropertyChanged("Status");
        }
        public void StopDownload() {
            // Repeated calls do nothing; only a background transfer is removed from the service,
            // while a foreground read loop sees the canceled state and stops at its next chunk.
            if (CurrentState != DownloadState.canceled) {
                currentState = DownloadState.canceled;
                OnPropertyChanged("Status");
                if (isBackground) StopBackgroundDownload();
            }
        }
        public void AbortAsync() {
            // Only sets a flag that the foreground read loop checks before each chunk; GetData
            // then records the abort state.
            if (!isBackground && CurrentState == DownloadState.transferring) abort = true;
        }
        public void Pause() {
            // Pausing affects only foreground downloads; the read loop exits on UserPaused and
            // leaves the partial file for Resume.
            if (!isBackground) {
                if (CurrentState != DownloadState.UserPaused) {
                    currentState = DownloadState.UserPaused;
                    OnPropertyChanged("Status");
                }
            }
        }
        public void Resume() {
            if (!isBackground) {
                if (CurrentState == DownloadState.SystemPaused || CurrentState == DownloadState.UserPaused) {
                    currentState = DownloadState.transferring;
                    OnPropertyChanged("Status");
                    // Restarts with a new request from the bytes already written, so 5000 saved
                    // bytes send a Range of bytes=5000-.
                    StartFrom = LoadedSize;
                    StartAsyncDownload();
                }
            }
        }
        private bool StartBackgroundDownload() {
            bool result = false;
            Uri download_uri = new Uri(Uri.EscapeUriString(remote), UriKind.RelativeOrAbsolute);
            BackgroundTransfer = new BackgroundTransferRequest(download_uri);
            BackgroundTransfer.Method = "GET";
            Uri download_local_uri = new Uri(Uri.EscapeUriString(local), UriKind.RelativeOrAbsolute);
            BackgroundTransfer.DownloadLocation = download_local_uri;
            BackgroundTransfer.Tag = local;
            BackgroundTransfer.TransferStatusChanged += new EventHandler<BackgroundTransferEventArgs>(TransferStatusChanged);
            BackgroundTransfer.TransferProgressChanged += new EventHandler<BackgroundTransferEventArgs>(TransferProgressChanged);
            // Each false flag overwrites the preference set before it: wifi false with external
            // true gives AllowCellular, wifi true with external false gives AllowBattery, both
            // false gives AllowCellularAndBattery, and both true keeps the request's default.
            if (WifiOnly == false)
                BackgroundTransfer.TransferPreferences = TransferPreferences.AllowCellular;
            if (ExternalPower == false)
                BackgroundTransfer.TransferPreferences =TransferPreferences.AllowBattery;
            if (WifiOnly == false && ExternalPower == false)
                BackgroundTransfer.TransferPreferences = TransferPreferences.AllowCellularAndBattery;
            // The service throws InvalidOperationException when it refuses the request; the user
            // is told and false is returned, so the state stays unchanged.
            try {
                BackgroundTransferService.Add(BackgroundTransfer);
                result = true;
            } catch (InvalidOperationException ex) {
                MessageBox.Show("Unable to add background transfer request. " + ex.Message);
            }
            return result;
        }
        private void TransferStatusChanged(object sender, BackgroundTransferEventArgs e) {
            OnPropertyChanged("Status");
            switch (e.Request.TransferStatus) {
                case TransferStatus.Completed:
                    // Only HTTP 200 or 206 marks the download complete; any other code keeps the
                    // current state, yet the downloader is still told it finished.
                    if (e.Request.StatusCode == 200 || e.Request.StatusCode == 206) currentState = DownloadState.complete;
                    // A request with a nonzero status code is removed from the service; a failure
                    // to remove it is ignored.
                    if (e.Request.StatusCode != 0) {
                        try {
                            BackgroundTransferService.Remove(e.Request);
                        } catch { };
                    }
                    (App.Current as App).downloader.DownloadCompleted(this);
                    break;
                case TransferStatus.WaitingForExternalPower:
                    currentState = DownloadState.waiting_for_external_power;
                    break;
                case TransferStatus.WaitingForExternalPowerDueToBatterySaverMode:
                    currentState = DownloadState.waiting_for_external_power_due_to_battery_saver_mode;
                    break;
                case TransferStatus.WaitingForNonVoiceBlockingNetwork:
                    currentState = DownloadState.waiting_for_non_voice_blocking_network;
                    break;
                case TransferStatus.WaitingForWiFi:
                    currentState = DownloadState.waiting_for_wifi;
                    break;
            }
            OnPropertyChanged("Status");
        }
        private void TransferProgressChanged(object sender, BackgroundTransferEventArgs e) {
            TotalBytesToReceive = e.Request.TotalBytesToReceive;
            BytesReceived = e.Request.BytesReceived;
            RequestID = e.Request.RequestId;
        }
        private bool StartAsyncDownload() {
            bool result = true;
            StartFrom = LoadedSize;
            request = (HttpWebRequest)HttpWebRequest.Create(new Uri(remote, UriKind.RelativeOrAbsolute));
            request.AllowAutoRedirect = true;
            request.UserAgent = "Mozilla/5.0 (compatible; MSIE 9.0; Windows Phone OS 7.5; Trident/5.0; IEMobile/9.0)";
            if (StartFrom != 0)
                request.Headers["Range"] = "bytes=" + StartFrom.ToString() + "-";
            // With buffering off the response stream is read as data arrives rather than after the
            // whole body is loaded.
            request.AllowReadStreamBuffering = false;
            try {
                // A failure to issue the request returns false; later failures surface in GetData
                // as the error state.
                request.BeginGetResponse(new AsyncCallback(GetData), request);
            } catch {
                result = false;
            }
            return result;
        }
        private void GetData(IAsyncResult result) {
            // A null or uncompleted result skips the transfer but still reports the item to the
            // downloader below.
            if (result != null && result.IsCompleted) {
                HttpWebRequest rq = (HttpWebRequest)result.AsyncState;
                string tmp_file = local;
                try {
                    using HttpWebResponse response = (HttpWebResponse)rq.EndGetResponse(result);
                    using Stream stream = response.GetResponseStream();
                    // When the local name lacks an extension, or has one Helper.isDownloadable
                    // rejects, an extension is taken from the response content type.
                    if (!Path.HasExtension(local) || !Helper.isDownloadable(local)) {
                        string ext = Helper.GetExtByContentType(response.ContentType.ToLower());
                        if (!string.IsNullOrEmpty(ext)) {
                            tmp_file = Helper.SetFileExt(tmp_file, ext);
                        }
                    }
                    // Only a fresh start gets a unique name; a resume must keep writing into the
                    // same partial file.
                    if (StartFrom == 0) {
                        tmp_file = Helper.GetUniqueFileName(tmp_file);
                    }
                    // A renamed target updates local here and FileName on the UI thread, since
                    // FileName raises PropertyChanged for bound views.
                    if (!tmp_file.Equals(local, StringComparison.InvariantCultureIgnoreCase)) {
                        local = tmp_file;
                        Deployment.Current.Dispatcher.BeginInvoke(delegate() {
                            this.FileName = Helper.GetFileNameFromLink(this.local);
                        });
                    }
                    // A server that ignores the Range header sends the whole file, which is then
                    // written again from its start.
                    if (response.StatusCode != HttpStatusCode.PartialContent) StartFrom = 0;
                    byte[] chunk = new byte[16384];
                    long contentLength = response.ContentLength;
                    Deployment.Current.Dispatcher.BeginInvoke(delegate() {
                        // Resuming at 5000 with 3000 bytes sent sets a total of 8000; after a
                        // non-206 reply StartFrom is zero, so the total is the full length.
                        this.TotalBytesToReceive = StartFrom + contentLength;
                    });
                    long bytesRead = 0;
                    // A length of -1 means the size is unknown; the body is then read to its end.
                    {
                        using (IsolatedStorageFile isf = IsolatedStorageFile.GetUserStoreForApplication()) {
                            // A fresh start truncates any existing file; a resume opens it and
                            // seeks to StartFrom so new bytes follow the stored ones.
                            using (IsolatedStorageFileStream SaveFile = new IsolatedStorageFileStream(local, StartFrom == 0 ? FileMode.Create : FileMode.OpenOrCreate, isf)) {
                                opened = true;
                                if (StartFrom != 0 && SaveFile.CanSeek)
                                    SaveFile.Seek(StartFrom, SeekOrigin.Begin);
                                int count;
                                // The abort flag, a cancel and a user pause are checked before
                                // each read of up to 16384 bytes, so a stop takes effect at a
                                // chunk boundary.
                                while (!abort && CurrentState != DownloadState.canceled && CurrentState != DownloadState.UserPaused && (count = stream.Read(chunk, 0, chunk.Length)) > 0) {
                                    bytesRead += count;
                                    // LoadedSize is kept here on the callback thread, while
                                    // BytesReceived is posted to the dispatcher for the bound
                                    // progress.
                                    LoadedSize = StartFrom + bytesRead;
                                    SaveFile.Write(chunk, 0, count);
                                    Deployment.Current.Dispatcher.BeginInvoke(delegate() {
                                        this.BytesReceived = LoadedSize;
                                    });
                                }
                            }
                        }
                        // Ending short of the total counts as a system pause unless the user
                        // aborted, canceled or paused; with no total, only those end it short.
                        if (LoadedSize < StartFrom + contentLength || (contentLength < 0 && (abort || currentState == DownloadState.canceled || currentState == DownloadState.UserPaused))) {
                            // Abort takes precedence; canceled and user-paused states are kept,
                            // and any other short end becomes SystemPaused.
                            if (abort) currentState = DownloadState.abort;
                            else if (currentState != DownloadState.canceled && currentState != DownloadState.SystemPaused && currentState != DownloadState.UserPaused) currentState = DownloadState.SystemPaused;
                        } else {
                            // Reached when all expected bytes arrived or, with an unknown length,
                            // when the stream ended without a stop.
                            currentState = DownloadState.complete;
                        }
                    }
                } catch {
                    // Any exception from the response, the file or the read loop ends in the error
                    // state.
                    currentState = DownloadState.error;
                }
            }
            // Runs for every callback, including errors and skipped results, so the downloader
            // learns the item has stopped.
            Deployment.Current.Dispatcher.BeginInvoke(delegate() {
                (App.Current as App).downloader.DownloadCompleted(this);
            });
        }
    }
}
