/*
 * Keeps a queue of uploads to three kinds of destination (a SkyDrive folder through
 * Microsoft.Live, DropBox and a sync server) and starts them one at a time. An item asked to start
 * begins at once when no item is in progress; otherwise it is marked pending. The completion
 * callback then removes the finished item and starts the next pending one. SkyDrive items first
 * need a folder id, which is looked up or created asynchronously before waiting SkyDrive items are
 * restarted. The queue is saved to isolated storage as XML and read back, every item aborted, on
 * construction, and the phone's idle lock is held off while an upload runs.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.IO.IsolatedStorage;
using System.Xml.Serialization;
using Microsoft.Live;
using Microsoft.Phone.Shell;
using System.Collections.ObjectModel;

namespace LANDAVEL
{
    public class UploadHelper
    {
        /// <summary>
        /// Invoked after each finished item with the number of items still queued.
        /// </summary>
        public delegate void OnUploadComplete(Int32 count);
        public OnUploadComplete UploadComplete;
        private ObservableCollection<UploadItem> Tasks = new ObservableCollection<UploadItem>();
        /// <summary>
        /// Caps started items: with 1, an item asked to start while another is in usProcess is set
        /// to usPending instead.
        /// </summary>
        private const Int32 MaxThreads = 1;
        /// <summary>
        /// Path inside the app's isolated storage shared by SaveAndQuit and the constructor.
        /// </summary>
        private const String TasksPath = "shared\\uploads.xml";
        private Microsoft.Live.LiveConnectSession session;
        private Token dropboxtoken;
        /// <summary>
        /// These initializers read the App settings when the helper is built, so the settings must
        /// already exist; afterwards the values change only through the SyncServer and SyncKey
        /// setters.
        /// </summary>
        private String syncServer = (Application.Current as App).settings.SyncServer;
        private String syncKey = (Application.Current as App).settings.SyncPassword;

        /// <summary>
        /// Both SkyDrive item starts and the folder lookup pass this session to their Live calls.
        /// </summary>
        public LiveConnectSession Session
        {
            get
            {
                return session;
            }
            set
            {
                session = value;
            }
        }

        public Token DropBoxToken
        {
            get
            {
                return dropboxtoken;
            }
            set
            {
                dropboxtoken = value;
            }
        }

        public String SyncServer
        {
            get
            {
                return syncServer;
            }
            set
            {
                syncServer = value;
            }
        }

        public String SyncKey
        {
            get
            {
                return syncKey;
            }
            set
            {
                syncKey = value;
            }
        }

        public ObservableCollection<UploadItem> Items
        {
            get
            {
                return Tasks;
            }
        }

        private String _local = String.Empty;
        private Int64 _size = 0;

        /// <summary>
        /// Serializes completion handling so two items finishing together don't walk and edit the
        /// queue at the same time.
        /// </summary>
        private Object Locker = new Object();
        /// <summary>
        /// Id of the SkyDrive target folder; empty until GetSkyDriveFolderID or CreateDirectory
        /// fills it, and while empty SkyDrive items are not started by StartUpload or Start.
        /// </summary>
        private String SkyDriveFolder = String.Empty;
        /// <summary>
        /// Set by SetOverWrite and passed to every item's Start; until then it holds eUploadMode's
        /// default value.
        /// </summary>
        private eUploadMode UploadMode;

        public UploadHelper()
        {
            // Restoring here means the saved queue is back, every item aborted, as soon as the
            // helper exists.
            LoadTasks(TasksPath);
        }

	public long Size
	{
		get { return _size; }
	}

        public void SaveAndQuit()
        {
            SaveTasks(TasksPath);
        }

        /// <summary>
        /// True while a folder lookup or creation is in flight, so repeated starts don't fire
        /// duplicate Live requests; each completion path below resets it.
        /// </summary>
        private Boolean SkyDriveCheck = false;

        public Boolean Working
        {
            get { return GetActiveThreads() > 0; }
        }

        public Int32 TasksCount
        {
            get
            {
                return Tasks.Count;
            }
        }

        /// <summary>
        /// Counts items in usProcess; every start decision compares this count with MaxThreads
        /// rather than keeping a separate counter.
        /// </summary>
        private Int32 GetActiveThreads()
        {
            Int32 c = Tasks.Count;     
            Int32 n = 0;

            for (Int32 j = 0; j < c; j++) 
            {
                if (Tasks[j].uStatus == eUploadStatus.usProcess)
                    n = n + 1;
            }

            return n;
        }

        /// <summary>
        /// Restores the queue saved by SaveTasks. Every restored item comes back as aborted, so
        /// nothing starts until the user or Start asks.
        /// </summary>
        public void LoadTasks(String FileName)
        {        
            Boolean corruptionDetected = false;

            IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication();
            
            if (store.FileExists(FileName))
            {
                using (IsolatedStorageFileStream filestream = store.OpenFile(FileName, System.IO.FileMode.Open))
                {                    
                    try
                    {
                        XmlSerializer xmlserializer = new XmlSerializer(typeof(List<TaskItem>));
                        List<TaskItem> theList = (List<TaskItem>)xmlserializer.Deserialize(filestream);
                        for (int i = 0; i < theList.Count; i++)
                        {
                            // The saved TotalSize selects the item type: 0 gives a SkyDrive item,
                            // 1 a DropBox item, anything else a sync item using the current
                            // syncKey.
                            if (theList[i].TotalSize == 0)
                                Tasks.Add(new SkyDriveItem(theList[i].Local, theList[i].Remote, new UploadItem.On_UploadComplete(OnUploadItemComplete)));
                            else  if (theList[i].TotalSize == 1)                     
                                Tasks.Add(new DropBoxItem(theList[i].Local, theList[i].Remote, new UploadItem.On_UploadComplete(OnUploadItemComplete)));
                            else
                                Tasks.Add(new SyncItem(theList[i].Local,theList[i].Remote,syncKey, new UploadItem.On_UploadComplete(OnUploadItemComplete)));


                            
                            Tasks[Tasks.Count - 1].uStatus = eUploadStatus.usAbort;                            
                        }       
                    }
                    catch
                    {
                        // Any read error marks the file corrupt; items added before the failure
                        // stay in the queue.
                        corruptionDetected = true;
                    }
                }

                if (corruptionDetected)
                {
                    // Deleting the unreadable file keeps the next load from failing the same way.
                    store.DeleteFile(FileName);
                }
                
            }                           
            store.Dispose();
        }

        public void SetOverWrite(Boolean b)
        {
            // true selects Overwrite and false Rename; the mode reaches only items started after
            // this call.
            if (b == true)
                UploadMode = eUploadMode.Overwrite;
            else
                UploadMode = eUploadMode.Rename;
        }

        public void Remove(UploadItem item)
        {
            if (Tasks.Contains(item))
            {
                item.Stop();
                Tasks.Remove(item);
            }
        }

        public void InitialUpload()
        {
            // Disabling idle detection keeps the phone's lock screen from engaging while uploads
            // run.
            PhoneApplicationService.Current.UserIdleDetectionMode = IdleDetectionMode.Disabled;
        }

        public void ClearTasks()
        {
            if (Tasks.Count > 0)
            {
                foreach (UploadItem item in Tasks)
                {
                    item.Stop();                  
                }
                Tasks.Clear();
            }
        }

        public void RemoveSelected()
        {
            if (Tasks.Count > 0)
            {
                // Selected items are gathered first and removed afterwards, because removing from
                // Tasks inside its own foreach would throw.
                List<UploadItem> results = new List<UploadItem>();

                foreach (UploadItem item in Tasks)
                {
                    if (item.selected)
                    {
                        item.Stop();                        
                        results.Add(item);
                    }
                }

                if (results.Count > 0)
                {
                    // Removal errors are ignored, so an item left after an error simply stays
                    // queued.
                    try
                    {
                        foreach (UploadItem item in results)
                        {
                            Tasks.Remove(item);
                        }
                    }
                    catch
                    {
                    }
                    results.Clear();
                }
            }
        }

        public void StartSelected()
        {
            if (Tasks.Count > 0)
            {
                foreach (UploadItem item in Tasks)
                {
                    if (item.selected)
                    {
                        // Each selected item goes through StartUpload, so once the slot is taken
                        // the rest become pending.
                        StartUpload(item);
                    }
                }
            }
        }

        private Boolean TaskExists(String path, Int32 sid)
        {
            Boolean ret = false;
            if (Tasks.Count > 0)
            {                               
                for (Int32 i = 0; i < Tasks.Count; i++)
                {
                    // Paths compare case-insensitively within one service: "A.jpg" and "a.jpg" for
                    // DropBox count as one task, while one file queued for DropBox and for
                    // SkyDrive is two.
                    if (Tasks[i].FilePath.Equals(path, StringComparison.OrdinalIgnoreCase) && Tasks[i].ServiceID == sid)
                    {
                        ret = true;
                        break;
                    }
                    }
                    
            }
            return ret;
        }

        /// <summary>
        /// Queues file l for service sid and returns true only when it was new; a duplicate is
        /// ignored and returns false. For SkyDrive (sid 0) fid is not used; the resolved
        /// SkyDriveFolder is passed instead.
        /// </summary>
        public Boolean AddTask(String l, String fid, Int32 sid)
        {            
            Boolean ret = false;
            if (!TaskExists(l,sid))
            {                                                
                UploadItem item;
                if (sid == 0)
                    item = new SkyDriveItem(l, SkyDriveFolder, new UploadItem.On_UploadComplete(OnUploadItemComplete));
                else if (sid == 1)
                    item = new DropBoxItem(l, fid, new UploadItem.On_UploadComplete(OnUploadItemComplete));
                else                
                    item = new SyncItem(l,fid,syncKey, new UploadItem.On_UploadComplete(OnUploadItemComplete));
                
                Tasks.Add(item);
                ret = true;
                
                if (GetActiveThreads() < MaxThreads)
                {
                    if (item is SkyDriveItem)
                    {
                        if (!String.IsNullOrEmpty(SkyDriveFolder))
                            item.Start(this.Session, UploadMode);
                        else
                        {
                            // Without a folder id the lookup starts once; while SkyDriveCheck is
                            // set, further adds don't start another.
                            if (!SkyDriveCheck)                            
                                GetSkyDriveFolderID();                                                                                      
                        }
                    }                                               
                    else if (item is DropBoxItem)
                        item.Start(this.dropboxtoken, UploadMode);
                    else
                        item.Start(this.syncServer, UploadMode);
                }                
            }

            // This runs even for a duplicate, so an add during an active upload still keeps the
            // lock screen off.
            if (GetActiveThreads() > 0)
            {
                PhoneApplicationService.Current.UserIdleDetectionMode = IdleDetectionMode.Disabled;            
            }
            
            return ret;
        }

        public void StartUpload(UploadItem item)
        {
            if (GetActiveThreads() < MaxThreads)
            {                
                // An item already in usProcess is left alone, so a second call doesn't start it
                // twice.
                if (item.uStatus != eUploadStatus.usProcess)
                {
                    if (item is SkyDriveItem)
                    {
                        if (!String.IsNullOrEmpty(SkyDriveFolder))
                            item.Start(this.Session, UploadMode);
                        else
                        {
                            // Marking it pending lets ReStart start this item once the folder id
                            // arrives.
                            item.uStatus = eUploadStatus.usPending;
                            if (!SkyDriveCheck)                            
                                GetSkyDriveFolderID();                                
                        }
                    }                                               
                    else if (item is DropBoxItem)
                        item.Start(this.dropboxtoken, UploadMode);
                    else
                        item.Start(this.syncServer, UploadMode);
                }                
            }
            else if (item.uStatus != eUploadStatus.usProcess)
            {
                // With the slot taken the item waits as pending; OnUploadItemComplete starts it
                // when the running one ends.
                item.uStatus = eUploadStatus.usPending;
            }

            if (GetActiveThreads() > 0)
            {
                PhoneApplicationService.Current.UserIdleDetectionMode = IdleDetectionMode.Disabled; 
            }
        }

        public void Start()
        {
            if (Tasks.Count > 0)
            {                               
                foreach (UploadItem item in Tasks)
                {
                    // The active count is read again for every item, so with three idle items the
                    // first starts, the count becomes 1 and the other two are set pending.
                    if (GetActiveThreads() < MaxThreads)
                    {                        
                        if (item.uStatus != eUploadStatus.usProcess)
                        {
                            if (item is SkyDriveItem)
                            {
                                if (!String.IsNullOrEmpty(SkyDriveFolder))
                                    item.Start(this.Session,UploadMode);
                                else
                                {
                                    item.uStatus = eUploadStatus.usPending;
                                    if (!SkyDriveCheck)
                                        GetSkyDriveFolderID();     
                                }                                
                            }
                            else if (item is DropBoxItem)
                                item.Start(this.dropboxtoken, UploadMode);
                            else
                                item.Start(this.syncServer, UploadMode);
                        }                        
                    }
                    else if (item.uStatus != eUploadStatus.usProcess)
                    {
                        item.uStatus = eUploadStatus.usPending;
                    }
                }
            }

            if (GetActiveThreads() > 0)
            {
                PhoneApplicationService.Current.UserIdleDetectionMode = IdleDetectionMode.Disabled;
            }            
        }

        public void SaveTasks(String FileName)
        {
            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
            {                                
                // The old file is deleted first, so an empty queue or a failed write leaves no
                // file and the next load restores nothing.
                if (store.FileExists(FileName))
                {
                    store.DeleteFile(FileName);
                }
               
                if (Tasks.Count > 0) {
                    try
                    {
                        List<TaskItem> theList = new List<TaskItem>();

                        foreach (UploadItem item in Tasks)
                        {
                            // Each item is stored as a TaskItem built from its remote path, local
                            // path, service id, 0 and the current time.
                            theList.Add(new TaskItem(item.RemotePath, item.FilePath, item.ServiceID, 0, DateTime.Now));
                        }

                        using (IsolatedStorageFileStream filestream = new IsolatedStorageFileStream(FileName, System.IO.FileMode.Create, System.IO.FileAccess.Write, store))
                        {
                            XmlSerializer xmlserializer = new XmlSerializer(typeof(List<TaskItem>));
                            xmlserializer.Serialize(filestream, theList);
                        }
                    }
                    catch
                    {
                    }
                }                                                      
            }
        }

        private void OnUploadItemComplete(UploadItem item)
        {
            lock (Locker)
            {
                // Removing the finished item first makes the count later passed to UploadComplete
                // the number still waiting.
                if (Tasks.Contains(item))
                {
                    Tasks.Remove(item);
                }

                if (Tasks.Count > 0)
                {
                    // Pending items start in queue order while a slot is free; with MaxThreads 1
                    // only the first pending one starts.
                    foreach (UploadItem queued in Tasks)
                    {
                        if (GetActiveThreads() < MaxThreads)
                        {
                            if (queued.uStatus == eUploadStatus.usPending)
                            {
                                if (queued is SkyDriveItem)
                                    queued.Start(this.Session, UploadMode);
                                else if (queued is DropBoxItem)
                                    queued.Start(this.dropboxtoken, UploadMode);
                                else
                                    queued.Start(this.syncServer, UploadMode);
                            }                                
                        }                                                
                    }
                }

                if (GetActiveThreads() > 0)
                {
                    // Idle detection stays disabled while anything runs and is re-enabled once
                    // nothing is active, letting the phone lock again.
                    if (PhoneApplicationService.Current.UserIdleDetectionMode != IdleDetectionMode.Disabled)
                    {
                        PhoneApplicationService.Current.UserIdleDetectionMode = IdleDetectionMode.Disabled;
                    }
                }
                else
                {
                    PhoneApplicationService.Current.UserIdleDetectionMode = IdleDetectionMode.Enabled;
                }

                if (UploadComplete != null)
                    UploadComplete(Tasks.Count);                    
            }           
        }

        /// <summary>
        /// Looks for the target folder among the entries of the user's SkyDrive root and, if no
        /// entry has the fixed name, creates it.
        /// </summary>
        private void GetSkyDriveFolderID()
        {
            SkyDriveCheck = true;
            String sName = String.Empty;            
            LiveConnectClient client = new LiveConnectClient(this.session);
            client.GetCompleted += (s, e) =>
            {
                if (e.Error == null)
                {
                    try
                    {
                        // The result's "data" entry is a list of dictionaries, one per entry, read
                        // here by their "name" and "id" keys.
                        List<Object> data = (List<Object>)e.Result["data"];
                        foreach (IDictionary<string, object> file in data)
                        {                            
                            sName = (string)file["name"];
                            // The name match ignores case; on a match ReStart hands the id to
                            // waiting SkyDrive items.
                            if (sName.Equals("GetThemAll", StringComparison.OrdinalIgnoreCase))
                            {                                   
                                SkyDriveFolder = (string)file["id"];
                                SkyDriveCheck = false;

                                ReStart();

                                break;
                            }
                        }
                    }
                    catch
                    {
                        // A response in an unexpected shape clears the id, so the folder gets
                        // created below.
                        SkyDriveFolder = String.Empty;
                    }

                    if (String.IsNullOrEmpty(SkyDriveFolder))
                    {
                        CreateDirectory("GetThemAll");
                    }
                }
                else
                {
                    // On a request error the flag is cleared so a later start can try the lookup
                    // again.
                    SkyDriveCheck = false;
                }
            };
            client.GetAsync("/me/skydrive/files");
        }

        private void CreateDirectory(String dir)
        {
            Dictionary<string, object> folderData = new Dictionary<string, object>();
            folderData.Add("name", dir);

            LiveConnectClient client = new LiveConnectClient(session);
            client.PostCompleted += (s, e) =>
            {
                if (e.Error == null)
                {
                    // The id is cut from the raw JSON text, between the quote that opens the "id"
                    // value and the next quote.
                    SkyDriveFolder = Helper.ExtractStr(e.RawResult,"\"id\": \"","\"",0);
                    SkyDriveCheck = false;

                    ReStart();
                }
                else
                {
                    SkyDriveCheck = false;
                }
            };
            client.PostAsync("me/skydrive", folderData);
        }

        /// <summary>
        /// Gives the resolved folder to every idle item of that service and starts as many waiting
        /// ones as the slot limit lets.
        /// </summary>
        public void ReStart()
        {
            if (Tasks.Count > 0)
            {
                foreach (UploadItem item in Tasks)
                {
                    if (item.uStatus != eUploadStatus.usProcess)
                    {
                        if (item is SkyDriveItem)
                        {
                            if (!String.IsNullOrEmpty(SkyDriveFolder))
                            {
                                item.UpdateFolder(SkyDriveFolder);

                                // The active count is checked per item, so after one start the
                                // remaining pending items keep waiting.
                                if (item.uStatus == eUploadStatus.usPending && GetActiveThreads() < UploadHelper.MaxThreads)
                                {
                                    item.Start(this.Session, UploadMode);

                                    PhoneApplicationService.Current.UserIdleDetectionMode = IdleDetectionMode.Disabled; 
                                }
                            }
                         }
                    }
                }
            }
        }
    }
    
}
