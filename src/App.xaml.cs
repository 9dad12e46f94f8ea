/*
 * Lists images and media found at remote links with small thumbnails, runs a queue of file
 * downloads into isolated storage, and hosts the phone application that owns the downloader, the
 * uploader and the network state. RemotePicture loads each image lazily and swaps in placeholder
 * icons from App for audio, video or failed loads. Downloader accepts up to 50 tasks through
 * AddTask and starts new transfers only while fewer than three are transferring. On each
 * completion it removes the finished task and starts the next eligible ones, gated by network
 * checks that read App's cached connection type. App creates these helpers on launch or
 * reactivation, saves their state on deactivation or closing, and starts the restored queue once
 * the first background network-type query returns.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.ComponentModel;
using System.IO;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Microsoft.Phone.Info;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;
using System.Diagnostics;

using Microsoft.Phone.Net.NetworkInformation;
using System.IO.IsolatedStorage;
using Microsoft.Xna.Framework.Media;

namespace LANDAVEL
{
/// <summary>
/// Bindable entry for one link. It raises PropertyChanged for selected, Size, Picture and
/// CanDownload, so a list view updates as the image loads or fails.
/// </summary>
public class RemotePicture : INotifyPropertyChanged
{
    private bool isSelected;
    public event PropertyChangedEventHandler PropertyChanged;
    
    /// <summary>
    /// Fixed at construction; the two-argument constructor makes every entry an Image.
    /// </summary>
    private RPMediaType MediaType {get;set;}
    /// <summary>
    /// Null until GetPicture runs; after a successful load it holds the re-encoded thumbnail, not
    /// the original.
    /// </summary>
    private BitmapImage bmp {get;set;}

    public string href     {get;set;}
    public string filename {get;set;}
    public string anchor   {get;set;}
    public string Size     {get;set;}

    public int    Width    {get;set;}
    public int    Height   {get;set;}
    public bool   CanDownload {get;set;}

    /// <summary>
    /// Placeholder icons for non-image entries are shown at their natural size; images are scaled
    /// uniformly to fit.
    /// </summary>
    public Stretch stretch
    {
        get 
        { 
            if(MediaType != RPMediaType.Image)
              return System.Windows.Media.Stretch.None; 
            return System.Windows.Media.Stretch.Uniform; 
        }
    }
    
    public bool isMedia 
    {
        get
        {
            return MediaType != RPMediaType.Image;
        }
    } 
    
    /// <summary>
    /// Raises a change only when the value actually differs.
    /// </summary>
    public bool selected
    {
        get { return isSelected; }
        set 
        {    
            if (isSelected != value)
            {
                isSelected = value;
                OnPropertyChanged("selected");
            }
        }
    }

    /// <summary>
    /// Picks in this order: video icon, audio icon, the loaded image while CanDownload holds,
    /// otherwise the shared failure icon. For an image whose GetPicture has not run, this returns
    /// null.
    /// </summary>
    public BitmapImage Picture
    {
        get
        { 
            if (MediaType == RPMediaType.Video)
                return (App.Current as App).VideoImage;
            else if (MediaType == RPMediaType.Audio)
                return (App.Current as App).AudioImage;
            else if (CanDownload)
                return bmp;
            else
                return (App.Current as App).FailImage;
        }
    }

    public RemotePicture(string link, string title)
    {
        href     = link;
        filename = Helper.GetFileNameFromLink(link);
        anchor   = title;
        Width    = 0;
        Height = 0;
        CanDownload = true; 
        // Placeholder text until ImageOpened reports the real pixel size.
        Size     = "Width: 0px, Height: 0px";
        isSelected = false;
        MediaType = RPMediaType.Image;
    }
    
    /// <summary>
    /// Must be called before Picture is useful for images. DelayCreation defers fetching until the
    /// bitmap is first needed, and the handlers then fill in the size and thumbnail or switch to
    /// the failure icon.
    /// </summary>
    public void GetPicture()
    {
        bmp = new BitmapImage(new Uri(href, UriKind.RelativeOrAbsolute));
        bmp.CreateOptions = BitmapCreateOptions.DelayCreation;
        bmp.ImageOpened += new EventHandler<RoutedEventArgs>(bmp_ImageOpened);
        bmp.ImageFailed += new EventHandler<ExceptionRoutedEventArgs>(bmp_ImageFailed);
    }

    public RemotePicture(string link, string title, RPMediaType mtype)
    {
        href     = link;
        filename = Helper.GetFileNameFromLink(link);
        anchor   = title;
        Width    = 0;
        Height = 0;
        CanDownload = true; 
        // Shows the enum name followed by " file", since media entries are never decoded for
        // dimensions.
        Size = mtype.ToString() +" file";
        isSelected = false;
        MediaType = mtype;
    }
    
    /// <summary>
    /// Records the decoded size, then shrinks the image to fit a 100x100 box while keeping its
    /// aspect ratio. Example: 640x480 has Width &gt; Height, so nw = 100 and nh = 480*100/640 = 75;
    /// 300x300 becomes 100x100; 80x60 is under the box on both sides and keeps its size; 50x200
    /// gives nh = 100 and nw = 25.
    /// </summary>
    void bmp_ImageOpened (object sender, RoutedEventArgs e)
    {
        Width = (sender as BitmapImage).PixelWidth;
        Height = (sender as BitmapImage).PixelHeight;
        CanDownload = true; 
        Size = string.Format("Width: {0}px, Height: {1}px", Width, Height);
        OnPropertyChanged("Size");

        int nw = 0, nh = 0;
        if(Width < 100 && Height < 100)
        {
            nw = Width;
            nh = Height;
        }
        else if(Width > Height)
        {
            nw = 100;
            nh = (Height*100/Width);
        } 
        else if(Width < Height)
        {
            nh = 100;
            nw = (Width*100/Height);
        }
        else 
        {
            nh = 100;
            nw = 100;
        }
        // Integer division can round a thin side to zero, e.g. 1000x5 gives nh = 5*100/1000 = 0.
        // In that case the original size is used instead.
        if(nw*nh == 0)
        {
            nw = Width;
            nh = Height;
        }
        // Re-encodes the decoded pixels as a JPEG at the target size with quality 95, then loads
        // that stream back into the same bmp, so Picture shows the thumbnail.
        WriteableBitmap map = new WriteableBitmap(sender as BitmapImage);
        
        using (MemoryStream stream = new MemoryStream())
        {
            map.SaveJpeg(stream, nw, nh, 0, 95);
            // Rewinds after writing so SetSource reads the JPEG from its start.
            stream.Position = 0;
            bmp.SetSource(stream);
        }

    }
    /// <summary>
    /// Marks the entry as failed. Raising Picture makes bindings re-read the getter, which now
    /// returns FailImage because CanDownload is false.
    /// </summary>
    void bmp_ImageFailed (object sender, ExceptionRoutedEventArgs e)
    {
        Width = 0;
        Height = 0;
        CanDownload = false;
        OnPropertyChanged("Picture");
        OnPropertyChanged("CanDownload");

    }

    protected virtual void OnPropertyChanged(string propChanged)
    {
        if(PropertyChanged != null)
            PropertyChanged(this, new PropertyChangedEventArgs(propChanged));
    }

}

/// <summary>
/// Download queue persisted in tasks.xml in isolated storage. AddTask, Start, StartDownload and the
/// completion handler all start tasks after checking CanStart and the three-transfer limit, and
/// each start records the target folder in GuardDirectories.
/// </summary>
public class Downloader
{
   public delegate void OnDownloadComplete(int count);
   
   /// <summary>
   /// Upper bound on the queue; AddTask refuses new tasks once 50 exist.
   /// </summary>
   private  const int maxcount = 50;
   private const string TaskFile = "tasks.xml";
   private const string root = "shared\\transfers";
   private const string bkFile = "shared\\favorites.xml";
   private const string hsFile = "shared\\history.xml";
   /// <summary>
   /// Counts items in the transferring state; new starts are refused once three are transferring.
   /// </summary>
   private const int MaxThreads = 3; 
   private const int MaxHist = 20;
   private static Downloader _inst;

   
   /// <summary>
   /// Lower-cased folders of started downloads. It is a list, so two downloads into the same folder
   /// add it twice, and it stays guarded until both entries are removed.
   /// </summary>
   private  List<string> GuardDirectories = new List<string>();
   private  ObservableCollection<DownloadItem> Tasks; //list of downloads
   public   Bookmarks bookmarks = new Bookmarks(bkFile, 0); 
   /// <summary>
   /// History is built with MaxHist (20) as its second argument, bookmarks with 0.
   /// </summary>
   public   Bookmarks history = new Bookmarks(hsFile, MaxHist);

   public   int         TasksCount {get{return Tasks.Count;}}
   public   bool      WifiOnly {get; set;}
   public   bool    ExternalPower {get; set;}
   public   string        PageSource {get;set;}
   public   string           ImageSrc {get;set;}
   public   string          ImageName {get;set;}
   public   string      ImageSaveDir {get;set;}

   private object Locker = new Object();
   /// <summary>
   /// Passed to every StartDownload call; when true, SaveTasks leaves transferring items out of the
   /// saved file.
   /// </summary>
   private bool BackgroundDownload;

   /// <summary>
   /// Called at the end of DownloadCompleted with the number of tasks left; may be null.
   /// </summary>
   public OnDownloadComplete DownloadComplete;

   /// <summary>
   /// True when at least one task is transferring; an empty queue returns false.
   /// </summary>
   public bool isActive{
       get { 
            if(Tasks.Count == 0) return false;
            bool bactive = false;
            for (int i=0; i < Tasks.Count; i++)
            { 
                if(Tasks[i].CurrentState == DownloadState.transferring)
                {
                    bactive = true;
                }
            }
            return bactive;
       }
   }

   public ObservableCollection<DownloadItem> Downloads {
       get { return Tasks;}
   }

   /// <summary>
   /// Creates a shared instance on the first call. App's downloader field is created with new, so
   /// it is a separate object from this one.
   /// </summary>
   public static Downloader GetInstance() { 
       if(_inst == null) {
            _inst = new Downloader();
            } return _inst; }

/// <summary>
/// The network must be up. When the WifiChecked setting is on, App's cached connection type must
/// also be Wi-Fi or Ethernet; before App's first network query completes, that cached type holds
/// its default value.
/// </summary>
private bool CanStart() {
    if(!(Application.Current as App).isNetworkAvailable) return false;
    if(! (Application.Current as App).settings.WifiChecked) return true;
    return (Application.Current as App).isWifiAvailable;
}

/// <summary>
/// Makes sure shared\transfers and its default subfolder exist, then restores the saved tasks into
/// the new, empty queue without starting them.
/// </summary>
public Downloader()
{
    string dir = (Application.Current as App).settings.DefaultDirectory;
    using (IsolatedStorageFile shfile = IsolatedStorageFile.GetUserStoreForApplication())
        {
            if(!shfile.DirectoryExists(root))
              shfile.CreateDirectory(root);
            
            if(!shfile.DirectoryExists(Helper.BuildPath(root, dir)))
              shfile.CreateDirectory(Helper.BuildPath(root,dir));
        }
    
    Tasks = new ObservableCollection<DownloadItem>();
    LoadTasks(TaskFile, false);
    WifiOnly = false;
    ExternalPower = false;
    DownloadComplete = null;
}

/// <summary>
/// Saves bookmarks, history and tasks, in that order. An exception silently ends the sequence, so a
/// failing bookmark save also skips the later two.
/// </summary>
public void SaveState()
{
   try
   {
     BookmarksSave();
     HistorySave();
     SaveTasks(TaskFile);
   }
   catch{}
}

    public bool TaskExists(string href)
    {
        bool exists = false;
        if (Tasks.Count > 0)
        foreach(DownloadItem dl in Tasks)
        {
            // Case-insensitive ordinal match, so links that differ only in letter case count as
            // the same task.
            if (href.Equals(dl.remote, StringComparison.OrdinalIgnoreCase))
            { exists = true; break;}
        }
        return exists;
    }

    private int GetActiveThreads() 
    {
        int count = Tasks.Count;
        int ret = 0;
        for (int i=0; i<count; i++)
        {
            if(Tasks[i].CurrentState == DownloadState.transferring)
            {  
                ret++;
            }
        }
        return ret;
    }

public bool HistoryAdd(string h, string t) { return history.Insert(h,t);}
public void HistoryRemove(BookmarkItem item) {history.Remove(item);}
public void HistoryClear() {history.Clear();}
public void HistorySave() { history.SaveToFile(hsFile);}

public bool BookmarkAdd(string h, string t) { return bookmarks.Add(h,t);}
public void BookmarkRemove(BookmarkItem item) {bookmarks.Remove(item);}
public void BookmarksClear() { bookmarks.Clear();}
public void BookmarkUpdate(BookmarkItem item, string href, string anchor)
{
    bookmarks.Update(item, href, anchor);
}
public void BookmarksSave() { bookmarks.SaveToFile(bkFile);}


/// <summary>
/// Matches against the lower-cased entries, so the check ignores letter case.
/// </summary>
public bool isGuardedDirectory(string dir)
{
  return GuardDirectories.Contains(dir.ToLower());
}

/// <summary>
/// Reads the DefaultDirectory setting on every call, so a settings change takes effect for new
/// paths at once.
/// </summary>
public string GetDefSaveDir()
{
   string dir = Helper.BuildPath(root,(Application.Current as App).settings.DefaultDirectory);
   return dir;
}


public string GetSaveDir(string dir) //custom directory save path
{
   string path = Helper.BuildPath(root,dir);
   return path;
}

public string BuildDefSavePath(string filename)
{
   string path = Helper.BuildPath(GetDefSaveDir(), filename);
   return path; 
}

/// <summary>
/// Both dir and filename go under the transfers root; dir "music" gives the root, then music, then
/// the file name, joined by Helper.BuildPath.
/// </summary>
public string BuildCustomPath(string dir, string filename) // custom location to save
{
   string path = Helper.BuildPath(root, dir);
   path = Helper.BuildPath(path, filename);
   return path;
}

/// <summary>
/// Asks every transferring item to abort; items in other states are left as they are.
/// </summary>
public void AbortDownload()
{
    if(Tasks.Count > 0)
        foreach(DownloadItem item in Tasks)
        {
            if(item.CurrentState == DownloadState.transferring)
            {    
                item.AbortAsync();
            }
        }
}

    /// <summary>
    /// A running item is only told to stop and stays in Tasks; an idle one is removed at once,
    /// together with its guard entry.
    /// </summary>
    public void RemoveDownload(DownloadItem item)
    {
        if (item.CurrentState == DownloadState.transferring)
        {
            item.StopDownload();
        }
        else 
            RemoveItem(item);

    }

    public bool HaveSelected()
    {
        bool bhave = false;
        foreach (DownloadItem item in Tasks)
        {
            if(item.selected)
            {
                bhave = true;
                break;
            }
        }
        return bhave;
    }

    /// <summary>
    /// Selected items are copied to a separate list first, because removing from Tasks while
    /// enumerating it would throw. Exceptions are swallowed, so a failure part way leaves the
    /// remaining items in place.
    /// </summary>
    public void RemoveSelected()
    {
        if (Tasks.Count > 0)
        {
                try
                {
                    List<DownloadItem> lst = new List<DownloadItem>();
                    foreach (DownloadItem item in Tasks)
                    {
                        if (item.selected)
                        {
                            lst.Add(item);
                        }

                    }
                    if (lst.Count > 0)
                    {
                        foreach (DownloadItem item in lst)
                        {
                            RemoveDownload(item);
                        }
                        lst.Clear();
                    }
                }
                catch { }
        }
    }
    /// <summary>
    /// Each selected item goes through StartDownload's network and thread-limit checks; items that
    /// fail them stay queued.
    /// </summary>
    public void StartSelected()
    {
        if (Tasks.Count > 0)
        {
            foreach (DownloadItem item in Tasks)
            {
                if (item.selected)
                    StartDownload(item);
            }
        }
    }

/// <summary>
/// Removes one guard occurrence for the item's folder before dropping the item. If an exception
/// occurs before Tasks.Remove, it is ignored and the item stays in the list.
/// </summary>
public void RemoveItem(DownloadItem item)
{
  if(Tasks.Contains(item))
    try
    {
        string dir = Helper.GetFileDirectory(item.local);
        GuardDirectories.Remove(dir.ToLower());
        Tasks.Remove(item);
    }catch{}
}

    /// <summary>
    /// Only a transferring item can be paused; other states are ignored.
    /// </summary>
    public void Pause(DownloadItem item)
    { 
        if(item.CurrentState == DownloadState.transferring)
        {
            item.Pause();
        }
    }

    public void PauseSelected()
    {
         if(Tasks.Count > 0)
            foreach(DownloadItem item in Tasks)
            {
                if(item.selected)
                {
                    Pause(item);
                }
            }
    }

    /// <summary>
    /// A user-paused item resumes only while fewer than three transfers run. Every other case,
    /// including a paused item while three are busy, is marked pending instead.
    /// </summary>
    public void Resume(DownloadItem item)
    {
        if (item.CurrentState == DownloadState.UserPaused && 
            GetActiveThreads() < MaxThreads)
            item.Resume();
        else
            item.Pending();
    }

    /// <summary>
    /// Unlike Resume, selected items that cannot resume now are left untouched rather than marked
    /// pending. The active count is read again for each item.
    /// </summary>
    public void ResumeSelected()
    {
         if (Tasks.Count > 0)
             foreach (DownloadItem item in Tasks)
                {
                    if (item.selected && item.CurrentState == DownloadState.UserPaused && GetActiveThreads() < MaxThreads)
                        item.Resume();
                }
    }

/// <summary>
/// Completion callback for an item. It runs under Locker, so two finishing transfers do not
/// interleave their removal and restart steps.
/// </summary>
public void DownloadCompleted(DownloadItem item)
{
  lock(Locker)
  {
    string dir = string.Empty;
   
    // A system-paused item is resumed and stays queued. An aborted item stays in Tasks with its
    // guard entry. For neither of them does the cleanup or restart below run.
    if (item.CurrentState == DownloadState.SystemPaused)
    {
        item.Resume();
    }
    else if(item.CurrentState == DownloadState.abort)
    {
           //do nothing
    }
    else
    {
        if (item.CurrentState == DownloadState.canceled || item.CurrentState == DownloadState.error)
        {
            // Partial files from canceled or failed transfers are deleted, so a retry does not
            // find a truncated file at the same path. Only a file the transfer opened itself goes:
            // before the answer, local may still name another download's finished file.
            using (IsolatedStorageFile shfile = IsolatedStorageFile.GetUserStoreForApplication())
            {
                try
                {
                    if (item.opened && shfile.FileExists(item.local))
                        shfile.DeleteFile(item.local);
                }
                catch { }
            }
        }

        // Frees one guard occurrence for the folder. A user-paused item stays queued so it can be
        // resumed later; any other finished state drops it.
        if (Tasks.Contains(item))
        { 
            dir = Helper.GetFileDirectory(item.local);
            GuardDirectories.Remove(dir.ToLower());
            if(item.CurrentState != DownloadState.UserPaused)
                Tasks.Remove(item);
        }

        // Fills free slots in queue order, skipping paused, running, canceled, failed and complete
        // items. CanStart and the active count are re-checked for every candidate, so losing the
        // network part way stops further starts.
        if(Tasks.Count > 0)
        {
            foreach(DownloadItem i in Tasks)
            {
                if(CanStart() && 
                   GetActiveThreads() < MaxThreads && 
                        i.CurrentState != DownloadState.UserPaused &&
                        i.CurrentState != DownloadState.transferring &&
                        i.CurrentState != DownloadState.canceled &&
                        i.CurrentState != DownloadState.error &&
                        i.CurrentState != DownloadState.complete)
                {
                    dir = Helper.GetFileDirectory(i.local);
                    GuardDirectories.Add(dir.ToLower());
                    Helper.CreateDirectory(dir);
                    i.StartDownload(BackgroundDownload);
                }
            }
        }
        else
        {
            // With no tasks left, no folder can be in use, so any leftover guard entries are
            // dropped.
            GuardDirectories.Clear();
        }
        // Reports the remaining queue length, e.g. 0 once the last download has finished and been
        // removed.
        if(DownloadComplete != null)
            DownloadComplete(Tasks.Count);
    }
  }
}

/// <summary>
/// Starts queued items in order until three are transferring. It stops at the first item already
/// transferring, so items after it wait for DownloadCompleted; no other state is checked before
/// starting.
/// </summary>
public void Start()
{
    if (CanStart() && Tasks.Count > 0)
    {
        string dir = string.Empty;
        foreach (DownloadItem item in Tasks)
        {
            if (GetActiveThreads() >= MaxThreads || item.CurrentState == DownloadState.transferring)
                break;

            dir = Helper.GetFileDirectory(item.local);
            GuardDirectories.Add(dir.ToLower());
            Helper.CreateDirectory(dir);
            item.StartDownload(BackgroundDownload);
        }  
    }
}

/// <summary>
/// Single-item start with the same checks as AddTask, plus a guard against restarting an item that
/// is already transferring.
/// </summary>
public void StartDownload(DownloadItem item)
{
    if(CanStart() && GetActiveThreads() < MaxThreads && item.CurrentState != DownloadState.transferring)
    {
        string dir = Helper.GetFileDirectory(item.local);
        GuardDirectories.Add(dir.ToLower());
        Helper.CreateDirectory(dir);
        item.StartDownload(BackgroundDownload);
    }
}

/// <summary>
/// Stops running transfers, then empties the queue regardless of state; GuardDirectories is left as
/// it is.
/// </summary>
public void ClearTransferRequests()
{
    foreach(DownloadItem dl in Tasks)
    {
        if(dl.CurrentState == DownloadState.transferring)
            dl.StopDownload();
    }

    Tasks.Clear();
}

/// <summary>
/// Deletes the old file first because FileMode.OpenOrCreate does not truncate, so a shorter list
/// would otherwise leave stale XML behind it. With an empty queue nothing is written and the file
/// stays absent.
/// </summary>
public void SaveTasks(string FileName)
{
using (IsolatedStorageFile shfile = IsolatedStorageFile.GetUserStoreForApplication())
    {
        if(shfile.FileExists(FileName))
            shfile.DeleteFile(FileName);
        
        if(Tasks.Count > 0)
        try
        {
            List<TaskItem> list = new List<TaskItem>();
            foreach(DownloadItem item in Tasks)
            {
                // A transferring item is saved only when BackgroundDownload is off; every other
                // item is saved with its sizes and start date.
                if(item.CurrentState == DownloadState.transferring)
                {
                   if(!BackgroundDownload)
                   list.Add(new TaskItem(item.remote, item.local, 
                                         item.TotalBytesToReceive,
                                         item.BytesReceived,
                                         item.StartDate));
                }
                else 
                  list.Add(new TaskItem(item.remote, item.local,
                                         item.TotalBytesToReceive,
                                         item.BytesReceived,
                                         item.StartDate));
            }
            
            // If serialization fails part way, the half-written file remains; LoadTasks then fails
            // to parse it and deletes it.
            using(IsolatedStorageFileStream shstream = new IsolatedStorageFileStream 
                    (FileName,FileMode.OpenOrCreate, FileAccess.Write, shfile))
            {
            var serializer = new System.Xml.Serialization.XmlSerializer(typeof(List<TaskItem>));
            serializer.Serialize(shstream, list);
            }

        }catch{}
    }
}

/// <summary>
/// Appends the tasks from FileName to the queue, clearing the queue first only when clear is true.
/// Saved tasks come back as new DownloadItems with their sizes and start dates, and none is started
/// here.
/// </summary>
public void LoadTasks(string FileName, bool clear)
{
  bool  bcorrupted = false;
  if(clear)
     Tasks.Clear();

  IsolatedStorageFile shfile = IsolatedStorageFile.GetUserStoreForApplication();
  if(shfile.FileExists(FileName))
  {
      // The using statement wraps the try, so the stream is closed before the corrupted file is
      // deleted below. Items added before an exception in the loop stay in Tasks.
      using(IsolatedStorageFileStream shstream = shfile.OpenFile(FileName, FileMode.Open))
      try
      {
        var serializer = new System.Xml.Serialization.XmlSerializer(typeof(List<TaskItem>));
        List<TaskItem> list = (List<TaskItem>)serializer.Deserialize(shstream);
        for (int i=0; i < list.Count; i++)
        {
            Tasks.Add(new DownloadItem (list[i].Remote, 
                                        list[i].Local,
                                        list[i].TotalSize,
                                        list[i].LoadedSize,
                                        list[i].StartDate));
        }

      }catch { bcorrupted = true;}
  }

    if(bcorrupted)
    {
        shfile.DeleteFile(FileName);
    }
    shfile.Dispose();
}


/// <summary>
/// Returns true whenever the task is queued, even if no slot is free to start it now. Returns false
/// when 50 tasks exist or the link is already queued. The item copies WifiOnly and ExternalPower at
/// the moment it is created.
/// </summary>
public bool AddTask(string link, string local)
{
  bool bret = false; 

  if (Tasks.Count < maxcount && !TaskExists(link))
  {   
      DownloadItem item = new DownloadItem(link, local, WifiOnly, ExternalPower);
      Tasks.Add(item);
      
      bret = true;
      
      if (CanStart() && 
          GetActiveThreads() < MaxThreads)
      {
          string dir = Helper.GetFileDirectory(item.local);
          GuardDirectories.Add(dir.ToLower());
          Helper.CreateDirectory (dir);
          item.StartDownload(BackgroundDownload);
      }
  }
  return bret;
}

}

public partial class App : Application
{
/***********************************/
  public SessionRatings Ratings = new SessionRatings();
  /// <summary>
  /// Created in Application_Launching, again after tombstoning, or by the first network result if
  /// it is still null.
  /// </summary>
  public Downloader downloader;
  public UploadHelper Uploader;
/***********************************/

   public BitmapImage FailImage;
   public BitmapImage VideoImage;
   public BitmapImage AudioImage;
   public BitmapImage SearchImage;
   public BitmapImage HistoryImage;
   /// <summary>
   /// Report does nothing unless this is true.
   /// </summary>
   public bool sendreport = false;
/***********************************/
    public string LastNavigatedURL = "";
    /// <summary>
    /// Last connection type reported by networkWorker; isWifiAvailable reads this cached value
    /// rather than querying.
    /// </summary>
    NetworkInterfaceType NetworkType;
    public AppSettings settings = new AppSettings();
/***********************************/

public App()
{
    // Global handler for uncaught exceptions.
    UnhandledException += Application_UnhandledException;
    
    // Standard Silverlight initialization
    InitializeComponent();

    // Phone-specific initialization
    InitializePhoneApplication();
    
    // The connection type is read on the worker, and each address change requests a fresh read.
    networkWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(networkWorker_RunWorkerCompleted);
    networkWorker.DoWork += new DoWorkEventHandler(networkWorker_DoWork);
    System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged += NetworkChange_NetworkAddressChanged;

    // Show graphics profiling information while debugging.
    if (Debugger.IsAttached)
    {
        Application.Current.Host.Settings.EnableFrameRateCounter = true;
    }
}
 
/// <summary>
/// Builds the downloader and uploader, copies the upload settings, loads the placeholder icons used
/// by RemotePicture, then starts a connection-type query. Activated also calls this with null
/// arguments, so it must not use e.
/// </summary>
private void Application_Launching(object sender, LaunchingEventArgs e)
{
   downloader = new Downloader();
   Uploader = new UploadHelper();

   Uploader.SetOverWrite(settings.uploadOverWrite);
   Uploader.DropBoxToken = settings.DropBoxToken;
   // An empty or missing sync password becomes an empty SyncKey.
   if (!string.IsNullOrEmpty(settings.SyncPassword))
   {
       Uploader.SyncKey = settings.SyncPassword;
   }
   else Uploader.SyncKey = string.Empty;

   FailImage = new BitmapImage(new Uri("/Images/appbar.close.rest.png", UriKind.RelativeOrAbsolute)); 
   VideoImage = new BitmapImage(new Uri("/Images/icon.video.png", UriKind.RelativeOrAbsolute));
   AudioImage = new BitmapImage(new Uri("/Images/icon.music.png", UriKind.RelativeOrAbsolute));
   HistoryImage = new BitmapImage(new Uri("/Images/appbar.history.png", UriKind.RelativeOrAbsolute));
   SearchImage = new BitmapImage(new Uri("/Images/appbar.feature.search.black.png", UriKind.RelativeOrAbsolute));
   
   if (!networkWorker.IsBusy)
       networkWorker.RunWorkerAsync(); 
}

/// <summary>
/// A change that arrives while a query is already running starts no new one.
/// </summary>
public void NetworkChange_NetworkAddressChanged(object sender, EventArgs e)
{
    if (!networkWorker.IsBusy)
        networkWorker.RunWorkerAsync();
}

private void Application_Activated(object sender, ActivatedEventArgs e)
{
   try
   {
    // After tombstoning the instance is new and Launching did not run, so the helpers are made here.
    if (!e.IsApplicationInstancePreserved)
        Application_Launching(sender, null);
    // Re-checks the connection type, which may have changed while the app was inactive.
    if(networkWorker != null)
        if(!networkWorker.IsBusy)
            networkWorker.RunWorkerAsync(); 
   }
   catch (Exception ex) 
   {
       if (sendreport)
           Report("Application_Activated", ex.Message, e.ToString());
   }

}

/// <summary>
/// Persists the download queue, bookmarks and history and lets the uploader save, so that a rebuilt
/// Downloader can reload the tasks in Activated.
/// </summary>
private void Application_Deactivated(object sender, DeactivatedEventArgs e)
{
   try
   {
        downloader.SaveState();
        Uploader.SaveAndQuit();
   }
   catch (Exception ex)
   {
       if (sendreport)
           Report("Application_Deactivated", ex.Message, e.ToString());
   }
}

/// <summary>
/// Saves the same state as on deactivation; exceptions are reported only when sendreport is on.
/// </summary>
private void Application_Closing(object sender, ClosingEventArgs e)
{
    try
    {
        downloader.SaveState();
        Uploader.SaveAndQuit();
    }
    catch (Exception ex)
    {
        if (sendreport)
            Report("Application_Closing", ex.Message, e.ToString());
    }
}

public bool isNetworkAvailable { get { return System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable(); } }  
/// <summary>
/// Ethernet counts as Wi-Fi here, so a wired connection satisfies the Wi-Fi-only setting.
/// </summary>
public bool isWifiAvailable { get { return (NetworkType == NetworkInterfaceType.Wireless80211 || NetworkType == NetworkInterfaceType.Ethernet); } }

private void RootFrame_NavigationFailed(object sender, NavigationFailedEventArgs e)
{
    if (Debugger.IsAttached)
    {
        Debugger.Break();
    }
}

private void Application_UnhandledException(object sender, ApplicationUnhandledExceptionEventArgs e)
{
    if (Debugger.IsAttached)
    {
        Debugger.Break();
    }
}

/// <summary>
/// Builds a message from "func: " and subj, "args: " and args, a blank line, then the body, and
/// hands it to a new BugReporter.
/// </summary>
public void Report(string subj, string body, string args)
  {
      if (sendreport)
          new BugReporter(subj, "func: " + subj + "\r\nargs: " + args + "\r\n\r\n" + body);
}


#region Phone application initialization

/// <summary>
/// Guards InitializePhoneApplication against running twice.
/// </summary>
private bool phoneApplicationInitialized = false;
/// <summary>
/// True until the first network result arrives; that result starts the restored downloads.
/// </summary>
private bool _first = true;
BackgroundWorker networkWorker = new BackgroundWorker();

public PhoneApplicationFrame RootFrame { get; private set; }

private void InitializePhoneApplication()
{
if (phoneApplicationInitialized)
    return;

// The frame becomes the root visual only after its first navigation, in
// CompleteInitializePhoneApplication.
RootFrame = new PhoneApplicationFrame();
RootFrame.Navigated += CompleteInitializePhoneApplication;
RootFrame.NavigationFailed += RootFrame_NavigationFailed;
phoneApplicationInitialized = true;
}

private void CompleteInitializePhoneApplication(object sender, NavigationEventArgs e)
{
    if (RootVisual != RootFrame)
        RootVisual = RootFrame;
    
    // Unsubscribes so the root visual is set only once.
    RootFrame.Navigated -= CompleteInitializePhoneApplication;
}

/// <summary>
/// Reading the phone's connection type can block, so it is done on the background worker and passed
/// back as the result.
/// </summary>
private void networkWorker_DoWork(object sender, DoWorkEventArgs e)
{
    e.Result = Microsoft.Phone.Net.NetworkInformation.NetworkInterface.NetworkInterfaceType;
}

/// <summary>
/// Runs when a query finishes. Only the first result starts the queue, so saved downloads begin
/// after CanStart can see the real connection type.
/// </summary>
private void networkWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
{
    NetworkType = (NetworkInterfaceType)e.Result;
    if (_first == true)
    {
        _first = false;
        {
        // Covers a result that arrives before Launching or Activated has created the downloader.
        if (downloader == null)
        {
            downloader = new Downloader();
        }
            downloader.Start();
        }
    }
}
#endregion
}
}
