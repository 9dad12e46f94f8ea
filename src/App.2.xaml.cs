using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using System.ComponentModel;
using System.Diagnostics;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Microsoft.Phone.Info;
using System.Windows.Resources;
using System.Windows.Media.Imaging;

using Microsoft.Phone.Net.NetworkInformation;
using System.IO.IsolatedStorage;
using Microsoft.Xna.Framework.Media;

namespace LANDAVEL
{
public partial class App : Application
{
/***********************************/
  public SessionRatings Ratings = new SessionRatings();
  public Downloader downloader;
  public UploadHelper Uploader;
/***********************************/

   public BitmapImage FailImage;
   public BitmapImage VideoImage;
   public BitmapImage AudioImage;
   public BitmapImage SearchImage;
   public BitmapImage HistoryImage;
   public bool sendreport = false;
/***********************************/
    public string LastNavigatedURL = "";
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
    
    networkWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(networkWorker_RunWorkerCompleted);
    networkWorker.DoWork += new DoWorkEventHandler(networkWorker_DoWork);

    // Show graphics profiling information while debugging.
    if (Debugger.IsAttached)
    {
        Application.Current.Host.Settings.EnableFrameRateCounter = true;
    }
}
 
private void Application_Launching(object sender, LaunchingEventArgs e)
{
   downloader = new Downloader();
   Uploader = new UploadHelper();

   Uploader.SetOverWrite(settings.uploadOverWrite);
   Uploader.DropBoxToken = settings.DropBoxToken;
   // An empty string is set instead of null when no sync password is stored.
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
   
   // IsBusy is checked because RunWorkerAsync throws if the worker is already running.
   if (!networkWorker.IsBusy)
       networkWorker.RunWorkerAsync(); 
}

public void NetworkChange_NetworkAddressChanged(object sender, EventArgs e)
{
    if (!networkWorker.IsBusy)
        networkWorker.RunWorkerAsync();
}

private void Application_Activated(object sender, ActivatedEventArgs e)
{
   try
   {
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

private void Application_Deactivated(object sender, DeactivatedEventArgs e)
{
   try
   {
        // Both helpers save on deactivation as well as on close. The app may be tombstoned and
        // never get a Closing event.
        downloader.SaveState();
        Uploader.SaveAndQuit();
   }
   catch (Exception ex)
   {
       if (sendreport)
           Report("Application_Deactivated", ex.Message, e.ToString());
   }
}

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
/// NetworkType is filled in by networkWorker. Until its first run it keeps the default value, so
/// this reads false.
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

public void Report(string subj, string body, string args)
  {
      if (sendreport)
          new BugReporter(subj, "func: " + subj + "\r\nargs: " + args + "\r\n\r\n" + body);
}


#region Phone application initialization

private bool phoneApplicationInitialized = false;
private bool _first = true;
BackgroundWorker networkWorker = new BackgroundWorker();

public PhoneApplicationFrame RootFrame { get; private set; }

private void InitializePhoneApplication()
{
if (phoneApplicationInitialized)
    return;

RootFrame = new PhoneApplicationFrame();
RootFrame.Navigated += CompleteInitializePhoneApplication;
RootFrame.NavigationFailed += RootFrame_NavigationFailed;
phoneApplicationInitialized = true;
}

private void CompleteInitializePhoneApplication(object sender, NavigationEventArgs e)
{
    // The frame is made the root visual only after the first navigation, so the splash screen
    // stays until a page is ready. The handler then unhooks itself.
    if (RootVisual != RootFrame)
        RootVisual = RootFrame;
    
    RootFrame.Navigated -= CompleteInitializePhoneApplication;
}

private void networkWorker_DoWork(object sender, DoWorkEventArgs e)
{
    // Reading the network type can block, so it runs on a worker thread. The completed handler
    // then stores the result back on the UI thread.
    e.Result = Microsoft.Phone.Net.NetworkInformation.NetworkInterface.NetworkInterfaceType;
}

private void networkWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
{
    NetworkType = (NetworkInterfaceType)e.Result;
    // Queued downloads start only once, after the first network check, so CanStart sees a real
    // network type. Later network changes only refresh NetworkType.
    if (_first == true)
    {
        _first = false;
        {
        // If this check finishes before Launching has run, the downloader is created here.
        // Launching then replaces it.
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
