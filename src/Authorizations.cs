/*
 * Declares the states shared by downloads and uploads, the token and secret pair a DropBox session
 * is stored as, and the abstract upload item each service type derives from. Start takes its
 * session and mode as plain objects, so each subclass casts them to its own types and reports the
 * end of a transfer through OnUploadComplete, passing itself.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Controls.Primitives;
using Microsoft.Live;
using System.Security.Cryptography;
using System.IO.IsolatedStorage;
using Microsoft.Phone.Shell;
using System.Xml.Serialization;
using LANDAVEL.Controls;

namespace LANDAVEL
{
    public enum eClientDownload { cdPending, cdDownloading, cdCompleted, cdStopped, cdCanceled }
    public enum eUploadService { YouTube, SkyDrive, DropBox, WpSync };
    public enum eUploadStatus { usPending, usProcess, usComplete, usError, usAbort };

    public class Token
    {
        public string token;
        public string secret;
    }

    public class SkyDriveContent
    {
        public string Name { get; set; }
        public string ID { get; set; }
    }

    public abstract class UploadItem
    {
        /// <summary>
        /// DropBoxItem invokes this callback type with itself when its transfer ends or fails.
        /// </summary>
        public delegate void On_UploadComplete(UploadItem item);
        public On_UploadComplete OnUploadComplete;

        public abstract int ServiceID { get; }
        public abstract eUploadService Service { get; }

        public abstract bool selected { get; set; }
        public abstract eUploadStatus uStatus { get; set; }
        public abstract string FileName { get; }
        public abstract string FilePath { get; }
        public abstract string RemotePath { get; }
        public abstract int Progress { get; }
        public abstract bool Uploading { get; }
        public abstract long Size { get; }
        public abstract string Status { get; }

        public abstract void Stop();
        public abstract void Start(object session, object mode);
        public abstract void UpdateFolder(string folder);
    }
}
