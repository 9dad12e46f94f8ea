// Stand-in for Silverlight's System.Windows.Media (brushes, transforms, geometry, the visual
// tree and visual states) and System.Windows.Media.Animation (storyboards). Nothing is drawn:
// a storyboard only reports its end, visual states only change state and raise their events.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace System.Windows.Media
{
    public struct Color
    {
        public byte A, R, G, B;
        public static Color FromArgb(byte a, byte r, byte g, byte b) { return new Color { A = a, R = r, G = g, B = b }; }
    }
    public static class Colors
    {
        public static Color Black { get { return Color.FromArgb(255, 0, 0, 0); } }
        public static Color Red { get { return Color.FromArgb(255, 255, 0, 0); } }
        public static Color Green { get { return Color.FromArgb(255, 0, 128, 0); } }
        public static Color DarkGray { get { return Color.FromArgb(255, 169, 169, 169); } }
        public static Color Transparent { get { return Color.FromArgb(0, 255, 255, 255); } }
    }
    public class Brush : DependencyObject { public double Opacity { get; set; } = 1; }
    public class SolidColorBrush : Brush
    {
        public SolidColorBrush() { }
        public SolidColorBrush(Color c) { Color = c; }
        public Color Color { get; set; }
    }
    public enum Stretch { None, Fill, Uniform, UniformToFill }
    public class ImageBrush : Brush { public ImageSource ImageSource { get; set; } public Stretch Stretch { get; set; } }
    public class FontFamily { public FontFamily(string name) { Source = name; } public string Source { get; private set; } }
    public class Transform : DependencyObject { }
    public class CompositeTransform : Transform { }
    public class Geometry : DependencyObject { }
    public class RectangleGeometry : Geometry { public Rect Rect { get; set; } }

    public static class VisualTreeHelper
    {
        public static int GetChildrenCount(DependencyObject o) { var e = o as UIElement; return e == null ? 0 : e.VisualChildren.Count(); }
        public static DependencyObject GetChild(DependencyObject o, int index)
        {
            var e = o as UIElement;
            return e == null ? null : e.VisualChildren.ElementAtOrDefault(index);
        }
    }
}

namespace System.Windows
{
    public class VisualState : DependencyObject { public string Name { get; set; } public Media.Animation.Storyboard Storyboard { get; set; } }
    public class VisualStateChangedEventArgs : EventArgs
    {
        public VisualState OldState { get; set; }
        public VisualState NewState { get; set; }
        public Controls.Control Control { get; set; }
    }
    public class VisualStateGroup : DependencyObject
    {
        public string Name { get; set; }
        public IList States { get; } = new List<VisualState>();
        public VisualState CurrentState { get; private set; }
        public event EventHandler<VisualStateChangedEventArgs> CurrentStateChanging, CurrentStateChanged;
        internal void GoTo(string name)
        {
            var next = States.Cast<VisualState>().FirstOrDefault(s => s.Name == name);
            if (next == null || next == CurrentState) return;
            // Control is never set here, so handlers get null where Silverlight passes the control
            // whose state is changing.
            var args = new VisualStateChangedEventArgs { OldState = CurrentState ?? next, NewState = next };
            if (CurrentStateChanging != null) CurrentStateChanging(this, args);
            CurrentState = next;
            if (CurrentStateChanged != null) CurrentStateChanged(this, args);
        }
    }
    public static class VisualStateManager
    {
        static readonly DependencyProperty GroupsProperty = DependencyProperty.RegisterAttached("VisualStateGroups", typeof(IList), typeof(VisualStateManager), null);
        public static IList GetVisualStateGroups(FrameworkElement e)
        {
            var l = e.GetValue(GroupsProperty) as IList;
            if (l == null) e.SetValue(GroupsProperty, l = new List<VisualStateGroup>());
            return l;
        }
    }
}

namespace System.Windows.Media.Animation
{
    public class Timeline : DependencyObject
    {
        public Duration Duration { get; set; }
        public event EventHandler Completed;
        internal void RaiseCompleted() { if (Completed != null) Completed(this, EventArgs.Empty); }
    }
    public class DoubleAnimation : Timeline
    {
        public double? From { get; set; }
        public double? To { get; set; }
    }
    public class Storyboard : Timeline
    {
        static readonly DependencyProperty TargetProperty = DependencyProperty.RegisterAttached("Target", typeof(DependencyObject), typeof(Storyboard), null);
        public List<Timeline> Children { get; } = new List<Timeline>();
        public static void SetTarget(Timeline t, DependencyObject target) { t.SetValue(TargetProperty, target); }
        /// <summary>Nothing is drawn, so the animation ends at once, reported on the UI thread.</summary>
        public void Begin() { Deployment.Current.Dispatcher.BeginInvoke(() => RaiseCompleted()); }
        /// <summary>
        /// Stop does nothing in this stub, and a Completed already queued by Begin still fires.
        /// Silverlight's Stop halts the storyboard and returns the animated properties to their
        /// base values.
        /// </summary>
        public void Stop() { }
    }
}
