/*
 * Represents one file queued for upload to DropBox and reports its state to bound views through
 * PropertyChanged. Start opens the file from isolated storage, marks the item as transferring and
 * hands the open stream to a DropBox client built from the Token passed as session. The client's
 * success and error callbacks, Stop and OnBackgroundUploadCompleted share the fileStream field,
 * closing and clearing it when they end the transfer. Success and failure end with
 * OnUploadComplete called with the item. Success moves the status to Complete only while it is
 * still Transferring, so a Stop made meanwhile keeps Canceled.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using Microsoft.Live;
using System.IO.IsolatedStorage;
using System.IO;
using System.Security;
using System.Security.Cryptography;
using System.Xml.Serialization;
using Microsoft.Live.Controls;
using DropBox;
using Microsoft.Phone.BackgroundTransfer;

namespace LANDAVEL
{
    public class DropBoxItem : UploadItem, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Fixed at 1 for DropBox items.
        /// </summary>
        public override int ServiceID { get { return 1; } }

        public override eUploadService Service { get { return eUploadService.DropBox; } }

        /// <summary>
        /// Local is the isolated-storage path of the file. FolderId is the remote folder reported
        /// by RemotePath and changed by UpdateFolder.
        /// </summary>
        string Local = string.Empty;
        string FolderId = string.Empty;
        string _filename = string.Empty;

        public override string FileName { get { return _filename; } }

        public override string FilePath { get { return Local; } }

        public override string RemotePath { get { return FolderId; } }

        int _progress = 0;
        public override int Progress { get { return _progress; } }

        bool _uploading = false;
        public override bool Uploading { get { return _uploading; } }

        long _size = 0;
        /// <summary>
        /// Byte length of the open file, set in Start and reset to 0 when the transfer ends.
        /// </summary>
        public override long Size { get { return _size; } }

        bool _selected = false;

        public override bool selected
        {
            get { return _selected; }
            set
            {
                // Raises the event only on a real change, so setting the same value twice notifies
                // once.
                if (_selected != value)
                {
                    _selected = value;
                    OnPropertyChanged("selected");
                }
            }
        }

        public override string Status
        {
            get
            {
                string status = string.Empty;

                // The status text comes from uStatus, prefixed with the service name. For example,
                // usProcess gives DropBox.Transferring.
                switch (uStatus)
                {
                    case eUploadStatus.usPending: status = "Waiting"; break;
                    case eUploadStatus.usProcess: status = "Transferring"; break;
                    case eUploadStatus.usComplete: status = "Complete"; break;
                    case eUploadStatus.usError: status = "Error"; break;
                    case eUploadStatus.usAbort: status = "Canceled"; break;
                }

                return string.Format("{0}.{1}", Service.ToString(), status);
            }
        }

        eUploadStatus _ustatus = eUploadStatus.usPending;
        public override eUploadStatus uStatus { 
            get { return _ustatus; } 
            set 
            { 
                // Views bind to Status, so changing uStatus announces Status. Assigning the
                // current value announces nothing.
                if (_ustatus != value)
                {
                    _ustatus = value;
                    OnPropertyChanged("Status");
                } 
            } }

        public DropBoxItem(string lc, string fid, On_UploadComplete callback) 
        {
            Local = lc;
            FolderId = fid;
            // The display name is the last segment of the local path, so downloads/clip.mp4 shows
            // as clip.mp4.
            _filename = System.IO.Path.GetFileName(lc);
            OnUploadComplete = callback;
        }

        protected virtual void OnPropertyChanged(string propChanged)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propChanged));
        }

        /// <summary>
        /// Live upload completion handler: clears the uploading flag and size, releases the file,
        /// promotes a still-transferring status to Complete and then tells the owner.
        /// </summary>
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

            // A status already moved to Canceled or Error by Stop or a failure is kept.
            if (uStatus == eUploadStatus.usProcess)
            {
                uStatus = eUploadStatus.usComplete;
                OnPropertyChanged("Status");
            }

            if (OnUploadComplete != null)
                OnUploadComplete(this);
        }

        private void OnBackgroundProgress(object sender, LiveUploadProgressChangedEventArgs e)
        {
            // The percentage comes as reported by the Live upload progress event.
            _progress = e.ProgressPercentage;
            OnPropertyChanged("Progress");
        }

        public override void UpdateFolder(string folder)
        {
            FolderId = folder;
        }

        public override void Stop()
        {
            // The status changes before the stream is closed, so a later success callback, which
            // completes only a Transferring item, leaves it Canceled. The owner's callback is not
            // called here.
            uStatus = eUploadStatus.usAbort;
            OnPropertyChanged("Status");

            if (fileStream != null)
            {
                try
                {
                    // Errors from closing are ignored, and the field is cleared only when Close
                    // returns.
                    fileStream.Close();
                    fileStream = null;
                }
                catch { }
            }
        }

        /// <summary>
        /// Open stream of the file being uploaded, shared by Start, the client callbacks and Stop.
        /// It is null when no transfer holds the file.
        /// </summary>
        private IsolatedStorageFileStream fileStream;

        /// <summary>
        /// session must be a Token and mode an eUploadMode. A null session does nothing. A wrong or
        /// missing token throws inside and ends in a message box and an Error status.
        /// </summary>
        public override void Start(object session, object mode)
        {
            if (session != null)
            {
                using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
                {

                    //Open file
                    try
                    {
                        // A file missing from storage leaves the item Pending, with no callback
                        // and no error.
                        if (store.FileExists(Local))
                        {
                            try
                            {
                                // The file opens read-only and stays open while the client reads
                                // it. Whichever path ends the transfer closes it.
                                fileStream = store.OpenFile(Local, FileMode.Open, FileAccess.Read);
                                _size = fileStream.Length;
                                OnPropertyChanged("Size");

                                uStatus = eUploadStatus.usProcess;
                                OnPropertyChanged("Status");

                                // The client is authorized with the token and secret of the
                                // session Token. A session of another type makes the as-cast null
                                // and the property access throw, which the catch below turns into
                                // an Error.
                                global::DropBox.DropBoxNetClient DBClient = new global::DropBox.DropBoxNetClient("YOUR_DROPBOX_APP_KEY" /* Key */, "YOUR_DROPBOX_APP_SECRET" /* Secret */ )
                                {
                                    AccessToken = new global::DropBox.UserLogin()
                                    {
                                        Token = (session as Token).token,
                                        Secret = (session as Token).secret
                                    }
                                };

                                // Uploads the file under its own name into a fixed remote folder.
                                // The mode decides whether an existing remote file is overwritten,
                                // and a mode of the wrong type throws on the cast.
                                DBClient.UploadFileAsync(string.Format("{0}{1}", "dropbox", "/GetThemAll"), 
                                                          Path.GetFileName(Local), 
                                                          (eUploadMode)mode == eUploadMode.Overwrite,
                                                          fileStream, 
                                                          (string success) =>
                                                          {
                                                              // success!
                                                              if (success.Contains("done"))
                                                              {
                                                                  // Reached only when the reply contains done. Other
                                                                  // replies leave the item Transferring, the stream
                                                                  // open and no callback made.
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
                                                                      OnUploadComplete(this);
                                                              }
                                                              return;
                                                          },
                                                          (string error) =>
                                                          {
                                                              // Any error ends the item as Error, even after Stop
                                                              // set Canceled, and still notifies the owner.
                                                              _uploading = false;
                                                              OnPropertyChanged("Uploading");
                                                              _size = 0;
                                                              if (fileStream != null)
                                                              {
                                                                  fileStream.Close();
                                                                  fileStream = null;
                                                              }

                                                              uStatus = eUploadStatus.usError;
                                                              OnPropertyChanged("Status");

                                                              if (OnUploadComplete != null)
                                                                  OnUploadComplete(this);
                                                              return;
                                                          });

                                // Marks the item busy once the upload request has been handed to
                                // the client.
                                _uploading = true;
                                OnPropertyChanged("Uploading");
                            }
                            catch (System.Exception ex)
                            {
                                // Any failure while opening the file or starting the upload shows
                                // the message, releases the file and ends the item as an error; the
                                // owner is told once the caller's loop over the queue is done.
                                MessageBox.Show(ex.Message);
                                if (fileStream != null)
                                {
                                    fileStream.Close();
                                    fileStream = null;
                                }
                                uStatus = eUploadStatus.usError;
                                OnPropertyChanged("Status");
                                Deployment.Current.Dispatcher.BeginInvoke(() =>
                                {
                                    if (OnUploadComplete != null)
                                        OnUploadComplete(this);
                                });
                            }
                        }
                    }
                    finally
                    {
                        if (store != null)
                            store.Dispose();
                    }
                }
            }
        }
    }
}
