// Stand-in for the Windows Phone 8 SDK and toolkit: pages, the frame and its navigation,
// PhoneApplicationService (state and lifetime events), the application bar, SystemTray,
// Pivot, and the toolkit's ListPicker, ContextMenu and AutoCompleteBox. Nothing is drawn.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace System.Windows.Navigation
{
    public enum NavigationMode { New, Back, Forward, Refresh, Reset }
    public class NavigationEventArgs : EventArgs
    {
        public NavigationEventArgs(object content, Uri uri, NavigationMode mode) { Content = content; Uri = uri; NavigationMode = mode; }
        public object Content { get; private set; }
        public Uri Uri { get; private set; }
        public NavigationMode NavigationMode { get; private set; }
    }
    public delegate void NavigatedEventHandler(object sender, NavigationEventArgs e);
    public class NavigatingCancelEventArgs : System.ComponentModel.CancelEventArgs
    {
        public Uri Uri { get; set; }
        public NavigationMode NavigationMode { get; set; }
    }
    public class NavigationFailedEventArgs : EventArgs
    {
        public Uri Uri { get; set; }
        public Exception Exception { get; set; }
        public bool Handled { get; set; }
    }
    public delegate void NavigationFailedEventHandler(object sender, NavigationFailedEventArgs e);
    public class NavigationContext { public IDictionary<string, string> QueryString { get; internal set; } = new Dictionary<string, string>(); }
    public class JournalEntry { public Uri Source { get; internal set; } internal Microsoft.Phone.Controls.PhoneApplicationPage Page; }

    /// <summary>The frame's navigation, as a page sees it.</summary>
    public class NavigationService
    {
        readonly Microsoft.Phone.Controls.PhoneApplicationFrame frame;
        internal NavigationService(Microsoft.Phone.Controls.PhoneApplicationFrame f) { frame = f; }
        public bool Navigate(Uri uri) { return frame.Navigate(uri); }
        public bool CanGoBack { get { return frame.CanGoBack; } }
        public void GoBack() { frame.GoBack(); }
        public Uri CurrentSource { get { return frame.CurrentSource; } }
        public IEnumerable<JournalEntry> BackStack { get { return frame.BackStack; } }
        public JournalEntry RemoveBackEntry() { return frame.RemoveBackEntry(); }
    }
}

namespace Microsoft.Phone.Controls
{
    public enum PageOrientation { None = 0, Portrait = 1, Landscape = 2, PortraitUp = 5, PortraitDown = 9, LandscapeLeft = 18, LandscapeRight = 34 }
    public enum SupportedPageOrientation { Portrait = 1, Landscape = 2, PortraitOrLandscape = 3 }
    public class OrientationChangedEventArgs : EventArgs { public PageOrientation Orientation { get; set; } }

    public class PhoneApplicationPage : UserControl
    {
        public PhoneApplicationPage() { Orientation = PageOrientation.PortraitUp; }
        public Shell.IApplicationBar ApplicationBar { get; set; }
        public string Title { get; set; }
        public NavigationService NavigationService { get; internal set; }
        public NavigationContext NavigationContext { get; internal set; } = new NavigationContext();
        public IDictionary<string, object> State { get; } = new Dictionary<string, object>();
        public PageOrientation Orientation { get; set; }
        public SupportedPageOrientation SupportedOrientations { get; set; }
        /// <summary>
        /// Nothing in this stub ever raises this event, since nothing here rotates the page or
        /// calls OnOrientationChanged, while the real page raises it when the device turns.
        /// </summary>
        public event EventHandler<OrientationChangedEventArgs> OrientationChanged;
        protected virtual void OnNavigatedTo(NavigationEventArgs e) { }
        protected virtual void OnNavigatedFrom(NavigationEventArgs e) { }
        protected virtual void OnNavigatingFrom(NavigatingCancelEventArgs e) { }
        protected virtual void OnBackKeyPress(System.ComponentModel.CancelEventArgs e) { }
        internal void NavigatedTo(NavigationEventArgs e) { OnNavigatedTo(e); }
        internal void NavigatedFrom(NavigationEventArgs e) { OnNavigatedFrom(e); }
        internal void NavigatingFrom(NavigatingCancelEventArgs e) { OnNavigatingFrom(e); }
        internal void BackKeyPress(System.ComponentModel.CancelEventArgs e) { OnBackKeyPress(e); }
        protected virtual void OnOrientationChanged(OrientationChangedEventArgs e) { if (OrientationChanged != null) OrientationChanged(this, e); }
    }

    public class PhoneApplicationFrame : ContentControl
    {
        readonly List<JournalEntry> back = new List<JournalEntry>();
        PhoneApplicationPage current;
        public event NavigatedEventHandler Navigated;
        public event NavigationFailedEventHandler NavigationFailed;
        public event EventHandler<NavigatingCancelEventArgs> Navigating;
        /// <summary>Raised when Back leaves the first page: the app ends.</summary>
        public event EventHandler Exited;
        public Uri CurrentSource { get; private set; }
        public bool CanGoBack { get { return back.Count > 0; } }
        public IEnumerable<JournalEntry> BackStack { get { return back.AsEnumerable().Reverse().ToList(); } }
        public PhoneApplicationPage CurrentPage { get { return current; } }
        /// <summary>
        /// Always reports PortraitUp in this stub, whatever the pages set or support, while the
        /// real frame reports the orientation the device is currently in.
        /// </summary>
        public PageOrientation Orientation { get { return PageOrientation.PortraitUp; } }

        public bool Navigate(Uri uri)
        {
            Deployment.Current.Dispatcher.BeginInvoke(() => DoNavigate(uri));
            return true;
        }
        void DoNavigate(Uri uri)
        {
            string s = uri.OriginalString;
            int q = s.IndexOf('?');
            string path = q < 0 ? s : s.Substring(0, q);
            string name = path.TrimStart('/');
            Type type = null;
            using (var r = typeof(PhoneApplicationFrame).Assembly.GetManifestResourceStream(name))
                if (r != null) type = PageTypeOf(r);
            if (type == null)
            {
                var args = new NavigationFailedEventArgs { Uri = uri, Exception = new InvalidOperationException("No page " + path) };
                Console.WriteLine("NavigationFailed: " + s);
                if (NavigationFailed != null) NavigationFailed(this, args);
                return;
            }
            var cancel = new NavigatingCancelEventArgs { Uri = uri, NavigationMode = NavigationMode.New };
            if (Navigating != null) Navigating(this, cancel);
            if (current != null) current.NavigatingFrom(cancel);
            if (cancel.Cancel) return;
            var page = (PhoneApplicationPage)Activator.CreateInstance(type);
            page.NavigationContext.QueryString = ParseQuery(q < 0 ? "" : s.Substring(q + 1));
            if (current != null) back.Add(new JournalEntry { Source = CurrentSource, Page = current });
            Show(page, uri, NavigationMode.New);
        }
        static Type PageTypeOf(System.IO.Stream xaml)
        {
            var root = System.Xml.Linq.XDocument.Load(xaml).Root;
            var cls = (string)root.Attribute(System.Xml.Linq.XName.Get("Class", "http://schemas.microsoft.com/winfx/2006/xaml"));
            return cls == null ? null : typeof(PhoneApplicationFrame).Assembly.GetType(cls);
        }
        internal static IDictionary<string, string> ParseQuery(string q)
        {
            var d = new Dictionary<string, string>();
            foreach (var part in q.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = part.IndexOf('=');
                d[Uri.UnescapeDataString(eq < 0 ? part : part.Substring(0, eq))] = eq < 0 ? "" : Uri.UnescapeDataString(part.Substring(eq + 1));
            }
            return d;
        }
        void Show(PhoneApplicationPage page, Uri uri, NavigationMode mode)
        {
            var old = current;
            var args = new NavigationEventArgs(page, uri, mode);
            if (old != null) old.NavigatedFrom(args);
            if (old != null) old.RaiseUnloaded();
            Content = null;
            current = page;
            CurrentSource = uri;
            page.NavigationService = new NavigationService(this);
            Content = page;
            Console.WriteLine("Navigated: " + uri.OriginalString);
            if (Navigated != null) Navigated(this, args);
            page.NavigatedTo(args);
            Deployment.Current.Dispatcher.BeginInvoke(() => { if (current == page) page.RaiseLoaded(); });
        }
        public void GoBack()
        {
            if (back.Count == 0) return;
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                if (back.Count == 0) return;
                var cancel = new NavigatingCancelEventArgs { Uri = back.Last().Source, NavigationMode = NavigationMode.Back };
                if (Navigating != null) Navigating(this, cancel);
                if (current != null) current.NavigatingFrom(cancel);
                if (cancel.Cancel) return;
                var entry = back.Last();
                back.RemoveAt(back.Count - 1);
                Show(entry.Page, entry.Source, NavigationMode.Back);
            });
        }
        public JournalEntry RemoveBackEntry()
        {
            if (back.Count == 0) return null;
            var e = back.Last(); back.RemoveAt(back.Count - 1); return e;
        }
        /// <summary>The hardware Back key: the page may cancel; else back, or the app ends on the first page.</summary>
        public void PressBack()
        {
            var args = new System.ComponentModel.CancelEventArgs();
            if (current != null) current.BackKeyPress(args);
            if (args.Cancel) return;
            if (CanGoBack) GoBack();
            else if (Exited != null) Exited(this, EventArgs.Empty);
        }
    }

    public class RoutedPropertyChangingEventArgs<T> : RoutedEventArgs
    {
        public RoutedPropertyChangingEventArgs(T oldValue, T newValue) { OldValue = oldValue; NewValue = newValue; }
        public T OldValue { get; private set; }
        public T NewValue { get; private set; }
        public bool Cancel { get; set; }
    }
    public delegate void RoutedPropertyChangingEventHandler<T>(object sender, RoutedPropertyChangingEventArgs<T> e);

    public class Pivot : System.Windows.Controls.Primitives.Selector
    {
        public object Title { get; set; }
        /// <summary>The first item is selected once the pivot is shown, when the page's fields are set.</summary>
        public Pivot() { Loaded += (s, e) => SelectFirst(); }
        void SelectFirst() { if (SelectedItem == null && Items.Count > 0) SelectedIndex = 0; }
        internal override void OnItemsChanged() { base.OnItemsChanged(); if (IsLoaded) SelectFirst(); }
    }
    public class PivotItem : ContentControl { public object Header { get; set; } }

    public class ListPickerItem : ContentControl { }
    public class ListPicker : System.Windows.Controls.Primitives.Selector
    {
        public object Header { get; set; }
        internal override void OnItemsChanged() { base.OnItemsChanged(); if (SelectedItem == null && Items.Count > 0) SelectedIndex = 0; }
    }

    public class MenuItem : System.Windows.Controls.Primitives.ButtonBase
    {
        public object Header { get; set; }
        protected override void OnClick() { base.OnClick(); }
    }
    public class ContextMenu : ItemsControl { }
    public static class ContextMenuService
    {
        static readonly DependencyProperty MenuProperty = DependencyProperty.RegisterAttached("ContextMenu", typeof(ContextMenu), typeof(ContextMenuService), null);
        public static ContextMenu GetContextMenu(DependencyObject o) { return (ContextMenu)o.GetValue(MenuProperty); }
        public static void SetContextMenu(DependencyObject o, ContextMenu m) { o.SetValue(MenuProperty, m); var e = o as UIElement; if (e != null) e.Attach(m); }
    }

    public delegate bool AutoCompleteFilterPredicate<T>(string search, T item);
    /// <summary>A text box with a drop-down of its ItemsSource entries.</summary>
    public class AutoCompleteBox : System.Windows.Controls.Primitives.Selector
    {
        string text = "";
        bool open;
        public string Text
        {
            get { return text; }
            set { value = value ?? ""; if (text == value) return; text = value; if (TextChanged != null) TextChanged(this, new RoutedEventArgs { OriginalSource = this }); }
        }
        public event RoutedEventHandler TextChanged;
        public event RoutedPropertyChangingEventHandler<bool> DropDownOpening;
        public event RoutedPropertyChangedEventHandler<bool> DropDownClosed;
        /// <summary>
        /// This stub stores the filter but never applies it, and typing into Text neither filters
        /// ItemsSource nor opens the drop-down, while the real AutoCompleteBox filters its entries
        /// with this predicate and opens the drop-down as the user types.
        /// </summary>
        public AutoCompleteFilterPredicate<object> ItemFilter { get; set; }
        public System.Windows.Input.InputScope InputScope { get; set; }
        public bool IsDropDownOpen
        {
            get { return open; }
            set
            {
                if (open == value) return;
                if (value)
                {
                    var c = new RoutedPropertyChangingEventArgs<bool>(false, true);
                    if (DropDownOpening != null) DropDownOpening(this, c);
                    if (c.Cancel) return;
                }
                open = value;
                if (!value && DropDownClosed != null) DropDownClosed(this, new RoutedPropertyChangedEventArgs<bool>(!value, value));
            }
        }
        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            base.OnSelectionChanged(e);
            // Here, picking an item only closes the drop-down and leaves Text unchanged, while the
            // real AutoCompleteBox also writes the chosen item's text into Text.
            if (SelectedItem != null) IsDropDownOpen = false;
        }
    }

}

namespace System.Windows
{
    public class RoutedPropertyChangedEventArgs<T> : RoutedEventArgs
    {
        public RoutedPropertyChangedEventArgs(T oldValue, T newValue) { OldValue = oldValue; NewValue = newValue; }
        public T OldValue { get; private set; }
        public T NewValue { get; private set; }
    }
    public delegate void RoutedPropertyChangedEventHandler<T>(object sender, RoutedPropertyChangedEventArgs<T> e);
}

namespace Microsoft.Phone.Shell
{
    public enum IdleDetectionMode { Enabled, Disabled }
    public enum ApplicationBarMode { Default, Minimized }
    public class LaunchingEventArgs : EventArgs { }
    public class ActivatedEventArgs : EventArgs { public bool IsApplicationInstancePreserved { get; set; } }
    public class DeactivatedEventArgs : EventArgs { }
    public class ClosingEventArgs : EventArgs { }

    public class PhoneApplicationService
    {
        public PhoneApplicationService() { Current = this; }
        public static PhoneApplicationService Current { get; private set; }
        public IDictionary<string, object> State { get; } = new Dictionary<string, object>();
        public IdleDetectionMode UserIdleDetectionMode { get; set; }
        public event EventHandler<LaunchingEventArgs> Launching;
        public event EventHandler<ActivatedEventArgs> Activated;
        public event EventHandler<DeactivatedEventArgs> Deactivated;
        public event EventHandler<ClosingEventArgs> Closing;
        public void RaiseLaunching() { if (Launching != null) Launching(this, new LaunchingEventArgs()); }
        public void RaiseActivated(bool preserved = true) { if (Activated != null) Activated(this, new ActivatedEventArgs { IsApplicationInstancePreserved = preserved }); }
        public void RaiseDeactivated() { if (Deactivated != null) Deactivated(this, new DeactivatedEventArgs()); }
        public void RaiseClosing() { if (Closing != null) Closing(this, new ClosingEventArgs()); }
    }

    public interface IApplicationBar
    {
        bool IsVisible { get; set; }
        bool IsMenuEnabled { get; set; }
        double Opacity { get; set; }
        ApplicationBarMode Mode { get; set; }
        IList Buttons { get; }
        IList MenuItems { get; }
    }
    public interface IApplicationBarMenuItem { string Text { get; set; } bool IsEnabled { get; set; } event EventHandler Click; }
    public interface IApplicationBarIconButton : IApplicationBarMenuItem { Uri IconUri { get; set; } }

    public class ApplicationBar : IApplicationBar
    {
        public bool IsVisible { get; set; } = true;
        public bool IsMenuEnabled { get; set; } = true;
        public double Opacity { get; set; } = 1;
        public ApplicationBarMode Mode { get; set; }
        /// <summary>
        /// Both lists take any number of entries in this stub, while the real application bar
        /// allows at most four icon buttons and throws when more are added.
        /// </summary>
        public IList Buttons { get; } = new List<object>();
        public IList MenuItems { get; } = new List<object>();
    }
    public class ApplicationBarMenuItem : IApplicationBarMenuItem
    {
        public ApplicationBarMenuItem() { }
        public ApplicationBarMenuItem(string text) { Text = text; }
        public string Text { get; set; }
        public bool IsEnabled { get; set; } = true;
        public event EventHandler Click;
        /// <summary>A press of the item, as the user's finger gives it (a disabled one does nothing).</summary>
        public void RaiseClick() { if (IsEnabled && Click != null) Click(this, EventArgs.Empty); }
    }
    public class ApplicationBarIconButton : ApplicationBarMenuItem, IApplicationBarIconButton
    {
        public ApplicationBarIconButton() { }
        public ApplicationBarIconButton(Uri icon) { IconUri = icon; }
        public Uri IconUri { get; set; }
    }
    public static class SystemTray
    {
        public static bool IsVisible { get; set; }
        /// <summary>
        /// The element argument is ignored, so this sets one global flag shared by every page,
        /// while the real SystemTray keeps visibility per page as an attached property.
        /// </summary>
        public static void SetIsVisible(DependencyObject o, bool v) { IsVisible = v; }
    }
}
