// Stand-in for the phone's launchers (Microsoft.Phone.Tasks.MediaPlayerLauncher: prints the media
// it would play), its background transfer service (Microsoft.Phone.BackgroundTransfer: keeps the
// requests; no transfer runs) and Microsoft.Phone.Info.DeviceStatus (this process's memory).
using System;
using System.Collections.Generic;

namespace Microsoft.Phone.Tasks
{
    [Flags]
    public enum MediaPlaybackControls { None = 0, Pause = 1, Stop = 2, Seek = 4, FastForward = 8, Rewind = 16, Skip = 32, All = 63 }

    public class MediaPlayerLauncher
    {
        /// <summary>The media of the last Show().</summary>
        public static Uri LastShown { get; private set; }
        public Uri Media { get; set; }
        public MediaPlaybackControls Controls { get; set; }
        public void Show()
        {
            LastShown = Media;
            Console.WriteLine("MediaPlayerLauncher: " + Media);
        }
    }
}

namespace Microsoft.Phone.BackgroundTransfer
{
    public enum TransferStatus { None, Transferring, Waiting, WaitingForWiFi, WaitingForExternalPower, WaitingForExternalPowerDueToBatterySaverMode, WaitingForNonVoiceBlockingNetwork, Paused, Completed, Unknown }
    [Flags]
    public enum TransferPreferences { None = 0, AllowCellular = 1, AllowBattery = 2, AllowCellularAndBattery = 3 }

    public class BackgroundTransferEventArgs : EventArgs
    {
        public BackgroundTransferEventArgs(BackgroundTransferRequest request) { Request = request; }
        public BackgroundTransferRequest Request { get; private set; }
    }

    public sealed class BackgroundTransferRequest
    {
        public BackgroundTransferRequest(Uri requestUri) { RequestUri = requestUri; }
        public Uri RequestUri { get; private set; }
        public string RequestId { get; } = Guid.NewGuid().ToString();
        public string Method { get; set; }
        public Uri DownloadLocation { get; set; }
        public string Tag { get; set; }
        public TransferPreferences TransferPreferences { get; set; }
        public TransferStatus TransferStatus { get; internal set; }
        public long StatusCode { get; internal set; }
        public long TotalBytesToReceive { get; internal set; }
        public long BytesReceived { get; internal set; }
        /// <summary>
        /// Neither event is ever raised here; on the phone both fire as status and received bytes
        /// change.
        /// </summary>
        public event EventHandler<BackgroundTransferEventArgs> TransferStatusChanged, TransferProgressChanged;
    }

    public static class BackgroundTransferService
    {
        static readonly List<BackgroundTransferRequest> requests = new List<BackgroundTransferRequest>();
        public static void Add(BackgroundTransferRequest request)
        {
            lock (requests)
            {
                if (requests.Contains(request)) throw new InvalidOperationException("The request has already been submitted.");
                // Add only marks the request Waiting, skipping the phone's checks on the queue
                // limit and on DownloadLocation lying under /shared/transfers.
                request.TransferStatus = TransferStatus.Waiting;
                requests.Add(request);
            }
        }
        public static void Remove(BackgroundTransferRequest request) { lock (requests) requests.Remove(request); }
    }
}

namespace Microsoft.Phone.Info
{
    public static class DeviceStatus
    {
        public static long ApplicationCurrentMemoryUsage { get { return Environment.WorkingSet; } }
        public static long ApplicationMemoryUsageLimit { get { return GC.GetGCMemoryInfo().TotalAvailableMemoryBytes; } }
    }
}
