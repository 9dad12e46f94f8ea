// Stand-in for Silverlight's System.Windows.Controls (and Shapes, Primitives) on Windows Phone 8:
// the controls the app's pages and dialogs hold, with their properties, events and the template
// parts the code looks up. Nothing is drawn.
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows.Input;
using System.Windows.Media;

namespace System.Windows.Controls
{
    public enum Orientation { Vertical, Horizontal }
    public enum SelectionMode { Single, Multiple, Extended }

    public class UIElementCollection : Collection<UIElement>
    {
        readonly UIElement owner;
        internal UIElementCollection(UIElement owner) { this.owner = owner; }
        protected override void InsertItem(int i, UIElement e) { base.InsertItem(i, e); owner.Attach(e); }
        protected override void SetItem(int i, UIElement e) { owner.Detach(this[i]); base.SetItem(i, e); owner.Attach(e); }
        protected override void RemoveItem(int i) { var e = this[i]; base.RemoveItem(i); owner.Detach(e); }
        protected override void ClearItems() { var all = this.ToList(); base.ClearItems(); foreach (var e in all) owner.Detach(e); }
    }

    public class Panel : FrameworkElement
    {
        public Panel() { Children = new UIElementCollection(this); }
        public UIElementCollection Children { get; private set; }
        public Brush Background { get; set; }
        internal override IEnumerable<UIElement> VisualChildren { get { return Children; } }
    }
    /// <summary>
    /// Height and Width default to a GridLength of 0 Auto in this stub, while Silverlight's row and
    /// column definitions default to one star.
    /// </summary>
    public class RowDefinition : DependencyObject { public GridLength Height { get; set; } }
    public class ColumnDefinition : DependencyObject { public GridLength Width { get; set; } }
    public class Grid : Panel
    {
        public static readonly DependencyProperty RowProperty = DependencyProperty.RegisterAttached("Row", typeof(int), typeof(Grid), null);
        public static readonly DependencyProperty ColumnProperty = DependencyProperty.RegisterAttached("Column", typeof(int), typeof(Grid), null);
        public List<RowDefinition> RowDefinitions { get; } = new List<RowDefinition>();
        public List<ColumnDefinition> ColumnDefinitions { get; } = new List<ColumnDefinition>();
        public static void SetRow(UIElement e, int v) { e.SetValue(RowProperty, v); }
        public static void SetColumn(UIElement e, int v) { e.SetValue(ColumnProperty, v); }
    }
    public class StackPanel : Panel { public Orientation Orientation { get; set; } }
    public class Canvas : Panel
    {
        /// <summary>
        /// SetZIndex has an empty body in this stub and stores nothing, whereas Silverlight sets
        /// the Canvas.ZIndex attached property on the element.
        /// </summary>
        public static void SetZIndex(UIElement e, int v) { }
    }
    public class Border : FrameworkElement
    {
        UIElement child;
        public UIElement Child { get { return child; } set { Detach(child); child = value; Attach(value); } }
        public Brush Background { get; set; }
        public Brush BorderBrush { get; set; }
        public Thickness BorderThickness { get; set; }
        public CornerRadius CornerRadius { get; set; }
        public Thickness Padding { get; set; }
        internal override IEnumerable<UIElement> VisualChildren { get { if (child != null) yield return child; } }
    }

    public class Control : FrameworkElement
    {
        public Brush Foreground { get; set; }
        public Brush Background { get; set; }
        public Brush BorderBrush { get; set; }
        public Thickness BorderThickness { get; set; }
        public Thickness Padding { get; set; }
        public double FontSize { get; set; }
        public FontFamily FontFamily { get; set; }
        bool enabled = true;
        public bool IsEnabled
        {
            get { return enabled; }
            set { if (enabled == value) return; enabled = value; if (IsEnabledChanged != null) IsEnabledChanged(this, new DependencyPropertyChangedEventArgs { NewValue = value, OldValue = !value }); }
        }
        public event DependencyPropertyChangedEventHandler IsEnabledChanged;
        public bool Focus() { if (!IsEnabled || Visibility != Visibility.Visible) return false; MoveFocus(); return true; }
    }
    public delegate void DependencyPropertyChangedEventHandler(object sender, DependencyPropertyChangedEventArgs e);
    public class DataTemplate : DependencyObject
    {
        internal Func<DependencyObject> Load;
        /// <summary>A new copy of the template's elements, handlers wired to the page that holds it.</summary>
        public DependencyObject LoadContent() { return Load == null ? null : Load(); }
    }
    public class ItemsPanelTemplate : DependencyObject { }

    public class ContentControl : Control
    {
        object content;
        public object Content
        {
            get { return content; }
            set { Detach(content as UIElement); content = value; Attach(value as UIElement); }
        }
        DataTemplate template; UIElement shown;
        /// <summary>Shows a copy of the template's elements for a content that is no element (their DataContext is inherited).</summary>
        public DataTemplate ContentTemplate { get { return template; } set { template = value; Detach(shown); shown = value == null ? null : value.LoadContent() as UIElement; Attach(shown); } }
        internal override IEnumerable<UIElement> VisualChildren { get { if (content is UIElement) yield return (UIElement)content; else if (shown != null) yield return shown; } }
    }
    public class UserControl : Control
    {
        UIElement content;
        public UIElement Content { get { return content; } set { Detach(content); content = value; Attach(value); } }
        internal override IEnumerable<UIElement> VisualChildren { get { if (content != null) yield return content; } }
    }
    public class ScrollViewer : ContentControl
    {
        // The template's root, which carries the "ScrollStates" group (Scrolling, NotScrolling).
        readonly Grid templateRoot = new Grid();
        readonly VisualStateGroup states = new VisualStateGroup { Name = "ScrollStates" };
        public ScrollViewer()
        {
            states.States.Add(new VisualState { Name = "Scrolling" });
            states.States.Add(new VisualState { Name = "NotScrolling" });
            states.GoTo("NotScrolling");
            VisualStateManager.GetVisualStateGroups(templateRoot).Add(states);
            Attach(templateRoot);
        }
        public double VerticalOffset { get; private set; }
        /// <summary>Nothing is laid out: the extent is what the owner reports (rows of 100 px for a list).</summary>
        public double ExtentHeight { get; set; }
        public double ViewportHeight { get { return ActualHeight; } }
        public double ScrollableHeight { get { return Math.Max(0, ExtentHeight - ViewportHeight); } }
        /// <summary>A scroll plays Scrolling then NotScrolling, as a flick that comes to rest.</summary>
        public void ScrollToVerticalOffset(double offset)
        {
            VerticalOffset = Math.Max(0, Math.Min(offset, ScrollableHeight));
            states.GoTo("Scrolling");
            states.GoTo("NotScrolling");
        }
        internal override IEnumerable<UIElement> VisualChildren
        {
            get { yield return templateRoot; foreach (var c in base.VisualChildren) yield return c; }
        }
    }

    public class TextChangedEventArgs : RoutedEventArgs { }
    public delegate void TextChangedEventHandler(object sender, TextChangedEventArgs e);
    public class SelectionChangedEventArgs : RoutedEventArgs
    {
        public SelectionChangedEventArgs(IList removed, IList added) { RemovedItems = removed; AddedItems = added; }
        public IList AddedItems { get; private set; }
        public IList RemovedItems { get; private set; }
    }
    public delegate void SelectionChangedEventHandler(object sender, SelectionChangedEventArgs e);

    public class TextBlock : FrameworkElement
    {
        public string Text { get; set; } = "";
        public Brush Foreground { get; set; }
        public double FontSize { get; set; }
        public FontFamily FontFamily { get; set; }
        public FontWeight FontWeight { get; set; }
        public TextWrapping TextWrapping { get; set; }
        public TextAlignment TextAlignment { get; set; }
        public TextTrimming TextTrimming { get; set; }
        public Thickness Padding { get; set; }
    }
    public enum TextTrimming { None, WordEllipsis }
    public class TextBox : Control
    {
        string text = "";
        public string Text
        {
            get { return text; }
            set { value = value ?? ""; if (text == value) return; text = value; SelectionStart = Math.Min(SelectionStart, text.Length); if (TextChanged != null) TextChanged(this, new TextChangedEventArgs { OriginalSource = this }); }
        }
        public event TextChangedEventHandler TextChanged;
        public int SelectionStart { get; set; }
        public int SelectionLength { get; set; }
        public bool AcceptsReturn { get; set; }
        public TextWrapping TextWrapping { get; set; }
        public TextAlignment TextAlignment { get; set; }
        public InputScope InputScope { get; set; }
        public void Select(int start, int length) { SelectionStart = start; SelectionLength = length; }
        public void SelectAll() { Select(0, text.Length); }
    }
    public class PasswordBox : Control
    {
        string pw = "";
        public string Password { get { return pw; } set { pw = value ?? ""; if (PasswordChanged != null) PasswordChanged(this, new RoutedEventArgs { OriginalSource = this }); } }
        public event RoutedEventHandler PasswordChanged;
    }
    public class Image : FrameworkElement
    {
        public ImageSource Source { get; set; }
        public Stretch Stretch { get; set; } = Stretch.Uniform;
        public event EventHandler<ExceptionRoutedEventArgs> ImageFailed;
        public event EventHandler<RoutedEventArgs> ImageOpened;
    }
    public class ProgressBar : Control
    {
        /// <summary>
        /// Value is stored exactly as given here, unlike Silverlight's RangeBase, which keeps it
        /// between Minimum and Maximum.
        /// </summary>
        public double Value { get; set; }
        public double Minimum { get; set; }
        public double Maximum { get; set; } = 100;
        public bool IsIndeterminate { get; set; }
    }

    namespace Primitives
    {
        public class ButtonBase : ContentControl
        {
            public event RoutedEventHandler Click;
            protected virtual void OnClick() { RaiseClickEvent(); }
            protected void RaiseClickEvent() { if (Click != null) Click(this, new RoutedEventArgs { OriginalSource = this }); }
            /// <summary>A press of the button, as the user's finger gives it.</summary>
            public void RaiseClick() { if (IsEnabled) OnClick(); }
        }
        public class ToggleButton : ButtonBase
        {
            bool? isChecked = false;
            public bool? IsChecked
            {
                get { return isChecked; }
                set
                {
                    if (isChecked == value) return;
                    isChecked = value;
                    var h = value == true ? Checked : value == false ? Unchecked : Indeterminate;
                    if (h != null) h(this, new RoutedEventArgs { OriginalSource = this });
                }
            }
            public event RoutedEventHandler Checked, Unchecked, Indeterminate;
            protected override void OnClick() { IsChecked = !(IsChecked == true); base.OnClick(); }
        }
        public class Selector : ItemsControl
        {
            public event SelectionChangedEventHandler SelectionChanged;
            object selected;
            public object SelectedItem
            {
                get { return selected; }
                set
                {
                    if (Equals(selected, value)) return;
                    var old = selected; selected = value;
                    OnSelectionChanged(new SelectionChangedEventArgs(old == null ? new object[0] : new[] { old }, value == null ? new object[0] : new[] { value }) { OriginalSource = this });
                }
            }
            public int SelectedIndex
            {
                get { return selected == null ? -1 : Items.IndexOf(selected); }
                set { SelectedItem = value >= 0 && value < Items.Count ? Items[value] : null; }
            }
            protected virtual void OnSelectionChanged(SelectionChangedEventArgs e) { if (SelectionChanged != null) SelectionChanged(this, e); }
            internal override void OnItemsChanged() { if (selected != null && !Items.Contains(selected)) SelectedItem = null; base.OnItemsChanged(); }
        }
    }

    public class Button : Primitives.ButtonBase { }
    public class CheckBox : Primitives.ToggleButton { }
    public class RadioButton : Primitives.ToggleButton
    {
        public string GroupName { get; set; }
        protected override void OnClick()
        {
            IsChecked = true;
            // Grouping here only looks at siblings in the same Panel with an equal GroupName; in
            // Silverlight a RadioButton with a GroupName unchecks the others of that name across
            // the whole visual tree, not just one panel.
            var parent = VisualParent as Panel;
            if (parent != null)
                foreach (var r in parent.Children.OfType<RadioButton>())
                    if (r != this && r.GroupName == GroupName) r.IsChecked = false;
            RaiseClickEvent();
        }
    }

    /// <summary>The items of an ItemsControl: its own list, or a view of ItemsSource.</summary>
    public class ItemCollection : ObservableCollection<object> { }
    public class ItemContainerGenerator
    {
        readonly ItemsControl owner;
        internal ItemContainerGenerator(ItemsControl owner) { this.owner = owner; }
        public DependencyObject ContainerFromItem(object item) { return owner.ContainerOf(item); }
    }
    public class ItemsControl : Control
    {
        IEnumerable source;
        readonly Dictionary<object, FrameworkElement> containers = new Dictionary<object, FrameworkElement>();
        /// <summary>
        /// Items are always hosted in this StackPanel, and ItemsPanel is never consulted, whereas
        /// Silverlight builds the host from the ItemsPanel template.
        /// </summary>
        internal readonly StackPanel ItemsHost = new StackPanel();
        public ItemsControl()
        {
            Items = new ItemCollection();
            Items.CollectionChanged += (s, e) => { if (!syncing) OnItemsChanged(); };
            ItemContainerGenerator = new ItemContainerGenerator(this);
            Attach(ItemsHost);
        }
        public ItemCollection Items { get; private set; }
        public ItemContainerGenerator ItemContainerGenerator { get; private set; }
        public DataTemplate ItemTemplate { get; set; }
        public ItemsPanelTemplate ItemsPanel { get; set; }
        bool syncing;
        public IEnumerable ItemsSource
        {
            get { return source; }
            // Setting ItemsSource copies its items into Items, and Items stays writable
            // afterwards; Silverlight's ItemCollection throws on direct changes while ItemsSource
            // is in use.
            set
            {
                var old = source as INotifyCollectionChanged;
                if (old != null) old.CollectionChanged -= OnSourceChanged;
                source = value;
                var n = value as INotifyCollectionChanged;
                if (n != null) n.CollectionChanged += OnSourceChanged;
                OnSourceChanged(null, null);
            }
        }
        void OnSourceChanged(object s, NotifyCollectionChangedEventArgs e)
        {
            syncing = true;
            Items.Clear();
            if (source != null) foreach (var i in source) Items.Add(i);
            syncing = false;
            OnItemsChanged();
        }
        internal virtual void OnItemsChanged()
        {
            foreach (var gone in containers.Keys.Where(k => !Items.Contains(k)).ToList()) { ItemsHost.Children.Remove(containers[gone]); containers.Remove(gone); }
            foreach (var i in Items) { ContainerOf(i); System.Windows.Media.Imaging.BitmapImage.ShowIn(i); }
        }
        internal FrameworkElement ContainerOf(object item)
        {
            if (item == null || !Items.Contains(item)) return null;
            FrameworkElement c;
            if (!containers.TryGetValue(item, out c))
            {
                c = item as FrameworkElement ?? CreateContainer(item);
                containers[item] = c;
                ItemsHost.Children.Add(c);
            }
            return c;
        }
        /// <summary>
        /// ItemTemplate is not handed to this presenter, so a plain ItemsControl ignores it in this
        /// stub, while Silverlight shows each item through the template.
        /// </summary>
        internal virtual FrameworkElement CreateContainer(object item) { return new ContentPresenter { Content = item, DataContext = item }; }
        internal override IEnumerable<UIElement> VisualChildren { get { yield return ItemsHost; } }
    }
    public class ContentPresenter : FrameworkElement { public object Content { get; set; } }
    public class ListBoxItem : ContentControl { }
    public class ListBox : Primitives.Selector
    {
        readonly ScrollViewer scroller = new ScrollViewer();
        public ListBox() { scroller.Content = ItemsHost; Attach(scroller); }
        /// <summary>
        /// SelectionMode is stored but never read: Selector keeps a single SelectedItem whatever
        /// the mode, whereas Silverlight's ListBox in Multiple or Extended mode keeps several items
        /// in SelectedItems.
        /// </summary>
        public SelectionMode SelectionMode { get; set; }
        internal override FrameworkElement CreateContainer(object item) { return new ListBoxItem { Content = item, DataContext = item, ContentTemplate = ItemTemplate }; }
        internal override void OnItemsChanged()
        {
            base.OnItemsChanged();
            // The extent is a fixed 100 px per item, so 7 items give 700, instead of the measured
            // height of the rows that Silverlight's layout would report.
            scroller.ExtentHeight = Items.Count * 100;
        }
        internal override IEnumerable<UIElement> VisualChildren { get { yield return scroller; } }
    }
}

namespace System.Windows.Shapes
{
    using System.Windows.Media;
    public class Shape : FrameworkElement
    {
        public Brush Fill { get; set; }
        public Stretch Stretch { get; set; }
    }
    public class Rectangle : Shape { }
    public class Path : Shape { public Geometry Data { get; set; } }
}
