/*
 * Wraps a web browser control as a browsing tab with its own back and forward history, a progress
 * bar and three owner callbacks, raised only while the tab is visible. Navigate starts a load, and
 * OnNavigated records the new address and pushes it onto NavigationStack. OnLoadCompleted clears
 * the busy flag, reads the page title and injects a click handler into the page. That handler
 * passes each clicked link to OnScriptNotify, which loads it in the same control. goBack and
 * GoForward move entries between the two stacks, and goBack sets BackNavigation so the next
 * OnNavigated does not push again.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.IO.IsolatedStorage;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Phone.Controls;
using System.Windows.Media.Imaging;

namespace LANDAVEL.Controls
{
    public partial class BrowserTab : UserControl
    {
        public delegate void DL_Navigated(string location);
        public delegate void DL_LoadCompleted(string location, string title);
        /// <summary>
        /// Lets the owner claim a navigation: returning true makes OnNavigating cancel it in the
        /// browser.
        /// </summary>
        public delegate bool DL_Navigating(Uri u);

        public DL_Navigating On_Navigating;
        public DL_Navigated On_Navigated;
        public DL_LoadCompleted On_LoadCompleted;

        /// <summary>
        /// True from a started navigation until load completion, a stop or a claimed navigation.
        /// StopOrStart and StopOrRefresh use it to choose between stopping and loading.
        /// </summary>
        private bool CanStopBrowsing = false;
        /// <summary>
        /// goBack sets this so the next OnNavigated skips pushing the page it returns to, which is
        /// already on top. OnNavigated clears it again.
        /// </summary>
        private bool BackNavigation = false;
        private string FLocation = string.Empty;
        private string FTitle = string.Empty;
        /// <summary>
        /// Visited pages, newest at index 0. ForwardStack holds pages left by goBack, newest also
        /// at index 0.
        /// </summary>
        private List<string> NavigationStack = new List<string>();
        private List<string> ForwardStack = new List<string>();

        public string Location
        {
            get
            {
                return string.IsNullOrEmpty(FLocation) ? "" : FLocation;
            }
        }

        public string Title
        {
            get
            {
                // When no title is cached it is fetched lazily through script. If the script call
                // throws, the text depends on whether a load is still running.
                if (string.IsNullOrEmpty(FTitle))
                {
                    if (Browser.Source != null)
                        try
                        {
                            FTitle = (string)Browser.InvokeScript("eval", new string[] { "document.title.toString()" });
                        }
                        catch { FTitle = CanStopBrowsing ? "loading..." : "Blank Page"; }
                    else
                        FTitle = "Blank Page";
                }

                return FTitle;
            }
        }
        public bool Navigating { get { return CanStopBrowsing; } }
        public bool CanGoBack
        {
            get
            {
                bool back = false;
                // A single entry that is the current page, compared ignoring case, leaves nowhere
                // to go back to. For example, a stack holding only the page shown gives false.
                if (NavigationStack.Count > 0)
                    back = !((NavigationStack.Count == 1) && string.Equals(FLocation, NavigationStack[0], StringComparison.OrdinalIgnoreCase));
                return back;
            }
        }
        public bool CanGoForward { get { return ForwardStack.Count > 0; } }

        public string Source { get { return Browser.SaveToString(); } }

        private string UserAgent { get; set; }

        public BrowserTab()
        {
            InitializeComponent();
            this.Browser.IsScriptEnabled = true;
            UserAgent = string.Empty;
        }

        public bool Navigate(string link)
        {
            bool ret = false;
            // Blank or whitespace links return false without touching the browser.
            if (!string.IsNullOrWhiteSpace(link) && link.Trim().Length > 0)
            {
                try
                {
                    // Only absolute addresses are accepted. A relative one throws here, is caught
                    // below and makes the method return false.
                    Uri goHere = new Uri(link, UriKind.Absolute);
                    Browser.IsScriptEnabled = true;
                    // Clearing the cached title makes the Title getter ask the new page for it.
                    FTitle = string.Empty;
                    if (string.IsNullOrEmpty(UserAgent))
                        Browser.Navigate(goHere);
                    else
                        Browser.Navigate(goHere, null, "User-Agent: " + UserAgent);
                    CanStopBrowsing = true;
                    ret = true;
                }
                catch (Exception ex)
                {
                    // Failures are reported only when the app has reporting turned on, and they
                    // are not rethrown to the caller.
                    if ((App.Current as App).sendreport)
                        (App.Current as App).Report("BrowserTab.Navigate", ex.Message, link);
                }
            }
            return ret;
        }

        public void SetDefaultValues(string url, string title)
        {
            // Sets the address and title without loading anything, so Location and Title show them
            // until a navigation replaces them.
            FLocation = url;
            FTitle = title;
        }

        public WriteableBitmap ScreenShot(int w, int h)
        {
            // Renders the whole control at its current on-screen size. Invalidate makes the
            // rendered pixels available in the bitmap.
            WriteableBitmap wb = new WriteableBitmap((int)this.ActualWidth, (int)this.ActualHeight);
            wb.Render(this, null);
            wb.Invalidate();
            return wb;
        }

        /// <summary>
        /// Shows the progress bar unless a visible tab's handler claims the navigation, which then
        /// is cancelled and leaves the tab not loading.
        /// </summary>
        private void OnNavigating(object sender, NavigatingEventArgs e)
        {
            bool dowait = true;

            if (this.Visibility == Visibility.Visible && On_Navigating != null)
                dowait = !On_Navigating(e.Uri);

            e.Cancel = !dowait;
            if (!dowait)
                CanStopBrowsing = false;
            this.ProgBar.Visibility = dowait ? Visibility.Visible : Visibility.Collapsed;
        }

        private void OnNavigated(object sender, NavigationEventArgs e)
        {
            if (e.Uri != null && Browser.Source != null)
            {
                try
                {
                    // FLocation is set first because PushLocation stores FLocation.
                    FLocation = Browser.Source.AbsoluteUri;

                    if (!BackNavigation)
                        PushLocation();
                    BackNavigation = false;

                    if (this.Visibility == Visibility.Visible && On_Navigated != null)
                        On_Navigated(FLocation);
                }
                catch (Exception ex)
                {
                    if ((App.Current as App).sendreport)
                        (App.Current as App).Report("BrowserTab.Navigated", ex.Message, e.ToString() + "\r\n" + FLocation);
                }
            }
        }

        /// <summary>
        /// Pushes the current page only when it differs from the top entry, ignoring case, so
        /// reloads do not stack duplicates.
        /// </summary>
        private void PushLocation()
        {
            if (NavigationStack.Count == 0 || !string.Equals(NavigationStack[0], FLocation, StringComparison.OrdinalIgnoreCase))
                NavigationStack.Insert(0, FLocation);
        }

        private void OnLoadCompleted(object sender, NavigationEventArgs e)
        {
            ProgBar.Visibility = Visibility.Collapsed;
            CanStopBrowsing = false;

            FTitle = string.Empty;
            if (Browser.Source != null)
            {
                try
                {
                    // The title read after the load replaces any cached value. Pages where script
                    // fails end with an empty title.
                    FTitle = (string)Browser.InvokeScript("eval", new string[] { "document.title.toString()" });
                }
                catch { FTitle = string.Empty; }
                // Script for a click handler: it walks from the clicked element up through its
                // parents to the nearest anchor, cancels the click and hands the anchor's raw href
                // attribute to the host, which raises ScriptNotify.
                string toeval = "var src = e.srcElement; var link = null; if (src.tagName == \"A\") {link = src;} else { var e = src.parentNode; while (e) { if (e.tagName == \"A\") { link = e; break; } e = e.parentNode; } } if( link ){ event.stopPropagation(); event.preventDefault(); window.external.notify(link.getAttribute(\"href\"));}";
                try
                {
                    // The handler is defined on the page and then attached to the body. Pages that
                    // refuse script keep their normal link behavior, since these failures are
                    // ignored.
                    Browser.InvokeScript("eval", "this.newfunc_eventHandler = function(e) { " + toeval + "}");
                    Browser.InvokeScript("eval", "document.body.addEventListener('click', newfunc_eventHandler, false);");
                }
                catch { }
            }

            if (this.Visibility == Visibility.Visible && On_LoadCompleted != null)
                On_LoadCompleted(FLocation, FTitle);
        }

        private void OnScriptNotify(object sender, NotifyEventArgs e)
        {
            // The raw href is passed with the current address to Helper.GetFullLink, and
            // navigation happens only if that gives a non-blank result.
            string link = Helper.GetFullLink(FLocation, e.Value);
            if (!string.IsNullOrWhiteSpace(link) && link.Trim().Length > 0)
            {
                try
                {
                    // Navigates the control directly rather than through Navigate, so the busy
                    // flag and cached title are not reset here, and a bad address is silently
                    // ignored.
                    Uri goHere = new Uri(link, UriKind.RelativeOrAbsolute);
                    if (string.IsNullOrEmpty(UserAgent))
                        Browser.Navigate(goHere);
                    else
                        Browser.Navigate(goHere, null, "User-Agent: " + UserAgent);
                }
                catch { }
            }
        }

        public bool Stop()
        {
            bool ret = false;

            try
            {
                // Asks the page to stop through script. If that throws, the page is replaced by an
                // empty document instead, so the method returns true either way.
                Browser.InvokeScript("eval", "document.execCommand('Stop');");
                CanStopBrowsing = false;
                ret = true;
            }
            catch
            {
                Browser.NavigateToString("<html></html>");
                CanStopBrowsing = false;
                ret = true;
            }

            ProgBar.Visibility = Visibility.Collapsed;
            return ret;
        }
        public void StopOrStart(string link)
        {
            if (CanStopBrowsing)
            {
                Stop();
            }
            else
                if (!string.IsNullOrWhiteSpace(link) && link.Trim().Length > 0)
            {
                Navigate(link);
            }
        }
        public void StopOrRefresh(string link)
        {
            if (CanStopBrowsing)
            {
                Stop(); return;
            }

            if (!string.IsNullOrEmpty(FLocation))
            {
                if (!FLocation.Contains("://"))
                    FLocation = "http://" + FLocation;

                Navigate(FLocation);
            }
        }

        /// <summary>
        /// If the current page is on top of the history, it is dropped first so the next entry is
        /// the previous page, which stays on top as the page shown. The current page moves to the
        /// front of ForwardStack. Returns the link navigated to, or empty when there is none.
        /// </summary>
        public string goBack()
        {
            string retlink = string.Empty;

            if (NavigationStack.Count() > 0)
            {
                if (Browser.Source != null)
                {
                    // Example: history C, B, A with C shown. C is removed, B becomes the target
                    // and stays on top, and C goes to the front of ForwardStack.
                    if (string.Equals(Browser.Source.AbsoluteUri, NavigationStack[0], StringComparison.OrdinalIgnoreCase))
                        NavigationStack.Remove(NavigationStack[0]);
                }

                string link = string.Empty;
                if (NavigationStack.Count() > 0)
                    link = NavigationStack[0];

                if (!string.IsNullOrWhiteSpace(link))
                {
                    if (!string.IsNullOrEmpty(FLocation))
                        ForwardStack.Insert(0, FLocation);

                    retlink = link;

                    FLocation = retlink;

                    // Keeps the next OnNavigated from pushing the target, which is already on top.
                    BackNavigation = true;

                    try
                    {
                        Navigate(retlink);
                    }
                    catch
                    {
                        Navigate(retlink);
                    }
                }
            }

            return retlink;
        }

        /// <summary>
        /// Mirrors goBack, but BackNavigation stays false. The current page and, in OnNavigated, the
        /// new page are pushed through PushLocation, whose top-entry check prevents a duplicate.
        /// </summary>
        public string GoForward()
        {
            string retlink = string.Empty;

            if (ForwardStack.Count() > 0)
            {
                string link = ForwardStack[0];
                ForwardStack.Remove(ForwardStack[0]);

                if (!string.IsNullOrWhiteSpace(link))
                {
                    // Continuing the goBack example: ForwardStack holds C and history holds B, A.
                    // C is taken off, PushLocation leaves B alone as it is already on top, and
                    // OnNavigated later pushes C, giving C, B, A again.
                    if (!string.IsNullOrEmpty(FLocation))
                        PushLocation();

                    retlink = link;

                    FLocation = retlink;

                    try
                    {
                        Navigate(retlink);
                    }
                    catch
                    {
                        Navigate(retlink);
                    }

                }
            }

            return retlink;
        }

        private void OnNavigationFailed(object sender, NavigationFailedEventArgs e)
        {
            ProgBar.Visibility = Visibility.Collapsed;
        }
    }
}
