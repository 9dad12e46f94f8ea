/*
 * A user control listing tabs in lbTabs that reports every action through one DialogDismissed
 * event, with IntTag saying which item: a tapped item's index with Cancel false, a deleted item's
 * index with Cancel true, or -100 with Cancel false for the add button. Each action overwrites
 * IntTag, so the subscriber reads it inside its handler.
 */
using System;
using System.ComponentModel;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace LANDAVEL.Controls
{
    public partial class TabViewer : UserControl
    {
        /// <summary>
        /// This is the backing delegate for DialogDismissed; the handlers below invoke it directly.
        /// </summary>
        private event EventHandler<CancelEventArgs> m_Complete;
        public event EventHandler<CancelEventArgs> DialogDismissed
        {
            add { m_Complete += value; }
            remove { m_Complete -= value; }
        }
        public string StrTag { get; set; }
        public Int32 IntTag { get; set; }
        public TabViewer()
        {
            InitializeComponent();        
        }

        private void onTap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            // Only taps whose original source is a TextBlock count, so taps on other elements
            // inside an item are ignored.
            if (
                (sender as ListBox).SelectedItem != null
                &&
                e.OriginalSource is TextBlock)
            {
                IntTag = (sender as ListBox).SelectedIndex;
                if (m_Complete != null)
                    m_Complete(this, new CancelEventArgs());
            }
        }

        private void OnDeleteBtn_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            BookmarkItem it = (sender as Button).DataContext as BookmarkItem;
            // IndexOf gives -1 when the button's DataContext is not in the list, and then nothing
            // is raised.
            int idx = lbTabs.Items.IndexOf(it);
            if (idx != -1)
            {
                IntTag = idx;
                if (m_Complete != null)
                    m_Complete(this, new CancelEventArgs(true));
            }
        }

        private void OnAddButtonClick(object sender, System.Windows.RoutedEventArgs e)
        {
            // Since -100 can never be a list index, the handler can tell an add apart from a
            // selection, which also has Cancel false.
            IntTag = -100;
            if (m_Complete != null)
                m_Complete(this, new CancelEventArgs());
        }

    }
}
