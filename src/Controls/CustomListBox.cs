/*
 * Extends the list box to raise EndScrolling when a scroll finishes with the view at its bottom.
 * On load it searches the template breadth-first for the ScrollViewer. It then takes that viewer's
 * first visual child and hooks that child's ScrollStates visual state group. When that group
 * changes from scrolling to notscrolling while ScrollListen is on, the handler compares the
 * vertical offset with the scrollable height. The Loaded handler removes itself, so the hook is
 * attached only once.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Collections.Generic;
using System.Collections;
using System.Windows.Media;

namespace LANDAVEL.Controls {
    public class CustomListBox : ListBox
    {
        /// <summary>
        /// Raised on the control itself, with plain EventArgs, only when a scroll ends at or past
        /// the bottom.
        /// </summary>
        public event EventHandler EndScrolling;

        /// <summary>
        /// Set to true by the constructor; setting it false stops EndScrolling without removing the
        /// state listener.
        /// </summary>
        public bool ScrollListen { get; set; }
        public CustomListBox()
        {
            ScrollListen = true;
            this.Loaded += OnListBoxLoaded;
        }
        private void OnListBoxLoaded(object sender, RoutedEventArgs e)
        {
            FrameworkElement listBox = (FrameworkElement)sender;
            // Unsubscribing first keeps the hook from being attached again if the control is
            // loaded a second time.
            listBox.Loaded -= OnListBoxLoaded;

            // Find the ScrollViewer that is part of the ListBox's template
            ScrollViewer scrollViewer = FindChildOfType<ScrollViewer>(listBox);
            // If the template has no ScrollViewer, loading the control throws here.
            if (scrollViewer == null)
                throw new InvalidOperationException("ScrollViewer not found.");

            // Visual state groups are attached to a template's root element, so ScrollStates is
            // looked up on the viewer's first visual child rather than on the viewer.
            FrameworkElement root = VisualTreeHelper.GetChild(scrollViewer, 0) as FrameworkElement;
            if (root != null)
            {
                VisualStateGroup presentationGroup = FindVisualState(root, "ScrollStates");
                if (presentationGroup != null)
                {
                    presentationGroup.CurrentStateChanging += (s, ev) =>
                    {
                        if (ScrollListen && ev.OldState.Name.Equals("scrolling", StringComparison.OrdinalIgnoreCase)
                                            && ev.NewState.Name.Equals("notscrolling", StringComparison.OrdinalIgnoreCase))
                        {
                            // Both values are truncated to whole pixels before comparing. For
                            // example, an offset of 499.6 against a scrollable height of 499.9
                            // still counts as bottom, because 499 >= 499.
                            bool bottom = (int)scrollViewer.VerticalOffset >= (int)scrollViewer.ScrollableHeight;
                            if (bottom && EndScrolling != null)
                                EndScrolling(this,new EventArgs());
                        }
                    };
                }
            }
        }
        /// <summary>
        /// Returns the first group on the element whose name matches exactly (case-sensitive), or
        /// null for a null element or no match.
        /// </summary>
        public static VisualStateGroup FindVisualState(FrameworkElement element, string name)
        {
            if (element == null)
                return null;

            IList groups = VisualStateManager.GetVisualStateGroups(element);
            foreach (VisualStateGroup group in groups)
                if (group.Name == name)
                    return group;

            return null;
        }

        /// <summary>
        /// Breadth-first search below root that returns the first descendant assignable to T; root
        /// itself is never tested. Siblings are visited from last to first, so among matching
        /// siblings the one with the highest index wins. Returns null when nothing matches.
        /// </summary>
        public static T FindChildOfType<T>(DependencyObject root) where T : class
        {
            var queue = new Queue<DependencyObject>();
            queue.Enqueue(root);
            while (queue.Count > 0)
            {
                DependencyObject current = queue.Dequeue();
                for (int i = VisualTreeHelper.GetChildrenCount(current) - 1; 0 <= i; i--)
                {
                    var child = VisualTreeHelper.GetChild(current, i);
                    var typedChild = child as T;
                    if (typedChild != null)
                    {
                        return typedChild;
                    }
                    queue.Enqueue(child);
                }
            }
            return null;
        }

        /// <summary>
        /// Starts with the element itself and follows only each element's first child, returning
        /// the first one that is a T.
        /// </summary>
        private T FindSimpleVisualChild<T>(DependencyObject element) where T : class
        {
            while (element != null)
            {
                if (element is T)
                {
                    return element as T;
                }
                element = VisualTreeHelper.GetChild(element, 0);
            }
            return null;
        }
    }
}
