// Stand-in for the Silverlight runtime of Windows Phone 8 (System.Windows core): dependency
// objects, the UI thread's Dispatcher, elements, routed events, Application and MessageBox.
// Nothing is drawn; the element tree, its properties and events are real.
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace System.Windows.Threading
{
    public class Dispatcher
    {
        readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        internal Thread Thread;
        public bool CheckAccess() { return Thread.CurrentThread == Thread; }
        public DispatcherOperation BeginInvoke(Action a) { queue.Add(a); return new DispatcherOperation(); }
        public DispatcherOperation BeginInvoke(Delegate d, params object[] args) { queue.Add(() => d.DynamicInvoke(args)); return new DispatcherOperation(); }
        /// <summary>Runs f on the UI thread and waits for its result (for the start and the tests).</summary>
        public T Invoke<T>(Func<T> f)
        {
            if (CheckAccess()) return f();
            T r = default(T); Exception err = null;
            using (var done = new ManualResetEventSlim())
            {
                queue.Add(() => { try { r = f(); } catch (Exception e) { err = e; } finally { done.Set(); } });
                done.Wait();
            }
            if (err != null) throw new System.Reflection.TargetInvocationException(err);
            return r;
        }
        public void Invoke(Action a) { Invoke<object>(() => { a(); return null; }); }
        internal void Run()
        {
            Thread = Thread.CurrentThread;
            SynchronizationContext.SetSynchronizationContext(new DispatcherSynchronizationContext(this));
            foreach (var a in queue.GetConsumingEnumerable())
            {
                try { a(); }
                catch (Exception e) { Application.RaiseUnhandled(e); }
            }
        }
    }
    public class DispatcherOperation { }
    public class DispatcherSynchronizationContext : SynchronizationContext
    {
        readonly Dispatcher d;
        public DispatcherSynchronizationContext(Dispatcher d) { this.d = d; }
        public override void Post(SendOrPostCallback cb, object state) { d.BeginInvoke(() => cb(state)); }
        public override void Send(SendOrPostCallback cb, object state) { d.Invoke(() => cb(state)); }
        public override SynchronizationContext CreateCopy() { return this; }
    }
}

namespace System.Windows
{
    using System.Windows.Threading;

    public class Deployment
    {
        public static readonly Deployment Current = new Deployment();
        public Dispatcher Dispatcher { get; } = new Dispatcher();
    }

    public delegate void PropertyChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e);
    public class DependencyPropertyChangedEventArgs : EventArgs
    {
        public DependencyProperty Property { get; internal set; }
        public object OldValue { get; internal set; }
        public object NewValue { get; internal set; }
    }
    public class PropertyMetadata
    {
        public object DefaultValue;
        public PropertyChangedCallback Callback;
        public PropertyMetadata(object defaultValue) { DefaultValue = defaultValue; }
        public PropertyMetadata(PropertyChangedCallback cb) { Callback = cb; }
        public PropertyMetadata(object defaultValue, PropertyChangedCallback cb) { DefaultValue = defaultValue; Callback = cb; }
    }
    public class DependencyProperty
    {
        internal string Name; internal Type Type; internal PropertyMetadata Meta;
        public static DependencyProperty Register(string name, Type type, Type owner, PropertyMetadata meta)
        {
            return new DependencyProperty { Name = name, Type = type, Meta = meta ?? new PropertyMetadata(null) };
        }
        public static DependencyProperty RegisterAttached(string name, Type type, Type owner, PropertyMetadata meta) { return Register(name, type, owner, meta); }
        internal object Default()
        {
            if (Meta.DefaultValue != null) return Meta.DefaultValue;
            return Type.IsValueType ? Activator.CreateInstance(Type) : null;
        }
    }

    public class DependencyObject
    {
        readonly Dictionary<DependencyProperty, object> values = new Dictionary<DependencyProperty, object>();
        public Dispatcher Dispatcher { get { return Deployment.Current.Dispatcher; } }
        public bool CheckAccess() { return Dispatcher.CheckAccess(); }
        public object GetValue(DependencyProperty p) { object v; return values.TryGetValue(p, out v) ? v : p.Default(); }
        /// <summary>
        /// This stub checks neither the value's type nor the calling thread, while Silverlight
        /// throws on a value of the wrong type and on a call from a thread other than the UI
        /// thread.
        /// </summary>
        public void SetValue(DependencyProperty p, object value)
        {
            object old = GetValue(p);
            values[p] = value;
            if (p.Meta.Callback != null && !Equals(old, value))
                p.Meta.Callback(this, new DependencyPropertyChangedEventArgs { Property = p, OldValue = old, NewValue = value });
        }
    }

    public enum Visibility { Visible, Collapsed }
    public enum HorizontalAlignment { Left, Center, Right, Stretch }
    public enum VerticalAlignment { Top, Center, Bottom, Stretch }
    public enum TextWrapping { NoWrap, Wrap }
    public enum TextAlignment { Center, Left, Right, Justify }
    public struct FontWeight { internal int Weight; }
    public static class FontWeights { public static FontWeight Bold { get { return new FontWeight { Weight = 700 }; } } }
    public enum GridUnitType { Auto, Pixel, Star }
    public enum MessageBoxButton { OK, OKCancel }
    public enum MessageBoxResult { None = 0, OK = 1, Cancel = 2, Yes = 6, No = 7 }

    public struct Thickness
    {
        public double Left, Top, Right, Bottom;
        public Thickness(double all) { Left = Top = Right = Bottom = all; }
        public Thickness(double l, double t, double r, double b) { Left = l; Top = t; Right = r; Bottom = b; }
    }
    /// <summary>
    /// The one-value constructor sets only TopLeft here, whereas Silverlight's CornerRadius(double)
    /// sets all four corners.
    /// </summary>
    public struct CornerRadius { public double TopLeft; public CornerRadius(double r) { TopLeft = r; } }
    public struct Point { public double X, Y; public Point(double x, double y) { X = x; Y = y; } }
    public struct Size { public double Width, Height; public Size(double w, double h) { Width = w; Height = h; } }
    public struct Rect
    {
        public double X, Y, Width, Height;
        public Rect(double x, double y, double w, double h) { X = x; Y = y; Width = w; Height = h; }
    }
    public struct GridLength
    {
        public double Value; public GridUnitType GridUnitType;
        public GridLength(double v) { Value = v; GridUnitType = GridUnitType.Pixel; }
        public GridLength(double v, GridUnitType t) { Value = v; GridUnitType = t; }
    }
    public struct Duration { public TimeSpan TimeSpan; public Duration(TimeSpan t) { TimeSpan = t; } }

    public class RoutedEventArgs : EventArgs { public object OriginalSource { get; set; } }
    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);
    public class ExceptionRoutedEventArgs : RoutedEventArgs { public Exception ErrorException { get; set; } }
    public class SizeChangedEventArgs : RoutedEventArgs { public Size NewSize { get; set; } }
    public delegate void SizeChangedEventHandler(object sender, SizeChangedEventArgs e);
    public class ApplicationUnhandledExceptionEventArgs : EventArgs
    {
        public ApplicationUnhandledExceptionEventArgs(Exception e) { ExceptionObject = e; }
        public Exception ExceptionObject { get; private set; }
        public bool Handled { get; set; }
    }

    public class ResourceDictionary : Dictionary<object, object>
    {
        public new object this[object key]
        {
            get { object v; if (TryGetValue(key, out v)) return v; throw new KeyNotFoundException(key.ToString()); }
            set { base[key] = value; }
        }
        public bool Contains(object key) { return ContainsKey(key); }
    }

    public class UIElement : DependencyObject
    {
        internal FrameworkElement VisualParent;
        internal bool IsLoaded;
        public Visibility Visibility { get; set; }
        public double Opacity { get; set; } = 1;
        public bool IsHitTestVisible { get; set; } = true;
        public Transform RenderTransform { get; set; }
        public Geometry Clip { get; set; }
        public event EventHandler<GestureEventArgs> Tap, DoubleTap;
        public event KeyEventHandler KeyUp;
        public event RoutedEventHandler GotFocus, LostFocus;
        public event EventHandler<ManipulationStartedEventArgs> ManipulationStarted;
        public event EventHandler<ManipulationDeltaEventArgs> ManipulationDelta;
        public event EventHandler<ManipulationCompletedEventArgs> ManipulationCompleted;

        static UIElement focused;
        internal static UIElement Focused { get { return focused; } }
        internal void MoveFocus()
        {
            if (focused == this) return;
            var old = focused; focused = this;
            if (old != null) old.RaiseLostFocus();
            if (GotFocus != null) GotFocus(this, new RoutedEventArgs { OriginalSource = this });
        }
        internal void RaiseLostFocus() { if (focused == this) focused = null; if (LostFocus != null) LostFocus(this, new RoutedEventArgs { OriginalSource = this }); }

        // Raised the way the phone's input does (routed up from the touched element).
        public void RaiseTap(object originalSource = null) { Route(e => e.Tap, new GestureEventArgs { OriginalSource = originalSource ?? this }); }
        public void RaiseDoubleTap(object originalSource = null) { Route(e => e.DoubleTap, new GestureEventArgs { OriginalSource = originalSource ?? this }); }
        void Route(Func<UIElement, EventHandler<GestureEventArgs>> pick, GestureEventArgs args)
        {
            for (UIElement e = this; e != null && !args.Handled; e = e.VisualParent)
            {
                var h = pick(e);
                if (h != null) h(e, args);
            }
        }
        public void RaiseKeyUp(Key key)
        {
            var args = new KeyEventArgs { Key = key, OriginalSource = this };
            for (UIElement e = this; e != null && !args.Handled; e = e.VisualParent)
                if (e.KeyUp != null) e.KeyUp(e, args);
        }
        public void RaiseManipulation(double dx, double dy)
        {
            if (ManipulationStarted != null) ManipulationStarted(this, new ManipulationStartedEventArgs());
            var t = new ManipulationDelta { Translation = new Point(dx, dy) };
            if (ManipulationDelta != null) ManipulationDelta(this, new ManipulationDeltaEventArgs { DeltaManipulation = t, CumulativeManipulation = t });
            if (ManipulationCompleted != null) ManipulationCompleted(this, new ManipulationCompletedEventArgs { TotalManipulation = t });
        }

        internal virtual IEnumerable<UIElement> VisualChildren { get { yield break; } }
        internal void Attach(UIElement child)
        {
            if (child == null) return;
            child.VisualParent = this as FrameworkElement;
            if (IsLoaded) Deployment.Current.Dispatcher.BeginInvoke(() => { if (child.VisualParent != null && IsLoaded) child.RaiseLoaded(); });
        }
        internal void Detach(UIElement child) { if (child != null && child.VisualParent == this) { child.VisualParent = null; child.RaiseUnloaded(); } }
        internal virtual void RaiseLoaded()
        {
            if (IsLoaded) return;
            IsLoaded = true;
            var fe = this as FrameworkElement;
            if (fe != null) fe.OnLoaded();
            foreach (var c in VisualChildren.ToList()) c.RaiseLoaded();
        }
        internal void RaiseUnloaded()
        {
            if (!IsLoaded) return;
            IsLoaded = false;
            foreach (var c in VisualChildren.ToList()) c.RaiseUnloaded();
            var fe = this as FrameworkElement;
            if (fe != null) fe.OnUnloaded();
        }
    }

    public class FrameworkElement : UIElement
    {
        internal Dictionary<string, object> NameScope;
        object dataContext; bool hasDataContext;
        public string Name { get; set; }
        public object Tag { get; set; }
        public double Width { get; set; } = double.NaN;
        public double Height { get; set; } = double.NaN;
        /// <summary>
        /// No layout runs in this stub: the actual size is the set Width or Height, otherwise the
        /// parent's, ending at 480 by 800 at the root, whereas Silverlight reports the size from
        /// the layout pass, 0 before it has run.
        /// </summary>
        public double ActualWidth { get { return double.IsNaN(Width) ? (VisualParent != null ? VisualParent.ActualWidth : 480) : Width; } }
        public double ActualHeight { get { return double.IsNaN(Height) ? (VisualParent != null ? VisualParent.ActualHeight : 800) : Height; } }
        public Thickness Margin { get; set; }
        public HorizontalAlignment HorizontalAlignment { get; set; }
        public VerticalAlignment VerticalAlignment { get; set; }
        public ResourceDictionary Resources { get; set; } = new ResourceDictionary();
        public DependencyObject Parent { get { return VisualParent; } }
        public object DataContext
        {
            get { return hasDataContext ? dataContext : (VisualParent != null ? VisualParent.DataContext : null); }
            set { dataContext = value; hasDataContext = true; }
        }
        public event RoutedEventHandler Loaded, Unloaded;
        public event EventHandler LayoutUpdated;
        public event SizeChangedEventHandler SizeChanged;
        internal void OnLoaded()
        {
            if (Loaded != null) Loaded(this, new RoutedEventArgs { OriginalSource = this });
            if (LayoutUpdated != null) LayoutUpdated(this, EventArgs.Empty);
            // LayoutUpdated and SizeChanged fire once here, straight after Loaded, whereas
            // Silverlight raises them after layout passes, which can happen many times.
            if (SizeChanged != null) SizeChanged(this, new SizeChangedEventArgs { NewSize = new Size(ActualWidth, ActualHeight) });
        }
        internal void OnUnloaded() { if (Unloaded != null) Unloaded(this, new RoutedEventArgs { OriginalSource = this }); }
        public object FindName(string name)
        {
            for (FrameworkElement e = this; e != null; e = e.VisualParent)
            {
                object v;
                if (e.NameScope != null && e.NameScope.TryGetValue(name, out v)) return v;
                if (e.NameScope != null) break;
            }
            return null;
        }
    }

    public class Application
    {
        public static Application Current { get; private set; }
        public Application()
        {
            Current = this;
            // Only these four theme brushes are put into Resources in this stub; the phone's theme
            // supplies many more.
            foreach (var t in new[] { ("PhoneAccentBrush", 0xFF1BA1E2u), ("PhoneInactiveBrush", 0x33FFFFFFu), ("PhoneTextBoxReadOnlyBrush", 0x77000000u), ("PhoneTextCaretBrush", 0xFF000000u) })
                Resources[t.Item1] = new Media.SolidColorBrush(Media.Color.FromArgb((byte)(t.Item2 >> 24), (byte)(t.Item2 >> 16), (byte)(t.Item2 >> 8), (byte)t.Item2));
        }
        public ResourceDictionary Resources { get; set; } = new ResourceDictionary();
        public IList ApplicationLifetimeObjects { get; } = new List<object>();
        public UIElement RootVisual { get; set; }
        public SilverlightHost Host { get; } = new SilverlightHost();
        public event EventHandler<ApplicationUnhandledExceptionEventArgs> UnhandledException;
        public static void LoadComponent(object component, Uri uri)
        {
            // The assembly named before ";component/" is ignored: the XAML is looked up among the
            // manifest resources of the assembly holding this Application type, while Silverlight
            // loads it from the resources of the named assembly.
            string name = uri.OriginalString.Substring(uri.OriginalString.IndexOf(";component/") + 11);
            using (var s = typeof(Application).Assembly.GetManifestResourceStream(name))
            {
                if (s == null) throw new ArgumentException("No XAML resource " + name);
                XamlLoader.Load(component, s);
            }
        }
        internal static void RaiseUnhandled(Exception e)
        {
            var args = new ApplicationUnhandledExceptionEventArgs(e);
            if (Current != null && Current.UnhandledException != null) Current.UnhandledException(Current, args);
            Console.Error.WriteLine("Unhandled: " + e);
            if (!args.Handled && OnUnhandled != null) OnUnhandled(e);
        }
        /// <summary>The start's hook for an exception no handler took (the phone would end the app).</summary>
        public static Action<Exception> OnUnhandled;
    }
    public class SilverlightHost { public HostSettings Settings { get; } = new HostSettings(); }
    public class HostSettings { public bool EnableFrameRateCounter { get; set; } }

    public static class MessageBox
    {
        /// <summary>What the next boxes answer (tests set it); OK when empty.</summary>
        public static readonly ConcurrentQueue<MessageBoxResult> Answers = new ConcurrentQueue<MessageBoxResult>();
        /// <summary>Every text shown, in order.</summary>
        public static readonly List<string> Shown = new List<string>();
        public static event Action<string> Showing;
        public static MessageBoxResult Show(string text) { return Show(text, "", MessageBoxButton.OK); }
        /// <summary>
        /// No box appears and nothing waits for the user, as the phone's MessageBox would; an
        /// OK-only box still takes one entry from Answers but always returns OK.
        /// </summary>
        public static MessageBoxResult Show(string text, string caption, MessageBoxButton button)
        {
            lock (Shown) Shown.Add(text);
            Console.WriteLine("MessageBox: " + (string.IsNullOrEmpty(caption) ? "" : caption + ": ") + text);
            if (Showing != null) Showing(text);
            MessageBoxResult r;
            if (!Answers.TryDequeue(out r)) r = MessageBoxResult.OK;
            return button == MessageBoxButton.OK ? MessageBoxResult.OK : r;
        }
    }
}

namespace System.Windows.Input
{
    public class GestureEventArgs : RoutedEventArgs
    {
        public bool Handled { get; set; }
    }
    public enum Key { None, Back, Tab, Enter, Shift, Ctrl, Alt, Escape, Space, Unknown }
    public class KeyEventArgs : RoutedEventArgs { public Key Key { get; set; } public bool Handled { get; set; } }
    public delegate void KeyEventHandler(object sender, KeyEventArgs e);
    public struct ManipulationDelta { public Point Translation { get; set; } }
    public class ManipulationStartedEventArgs : RoutedEventArgs { public bool Handled { get; set; } }
    public class ManipulationDeltaEventArgs : RoutedEventArgs
    {
        public bool Handled { get; set; }
        public ManipulationDelta DeltaManipulation { get; set; }
        public ManipulationDelta CumulativeManipulation { get; set; }
        /// <summary>
        /// Complete has an empty body in this stub, whereas Silverlight's Complete ends the
        /// manipulation without inertia.
        /// </summary>
        public void Complete() { }
    }
    public class ManipulationCompletedEventArgs : RoutedEventArgs
    {
        public bool Handled { get; set; }
        public ManipulationDelta TotalManipulation { get; set; }
    }
    public class InputScope { }
    public static class FocusManager { public static object GetFocusedElement() { return UIElement.Focused; } }
}
