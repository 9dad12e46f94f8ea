/*
 * Holds a bookmark or history entry as a link, a title and a count, in two shapes. One raises
 * PropertyChanged when Link or Title changes so bound views refresh; the lighter one has plain
 * properties and no notification. Both have a parameterless constructor and one that fills all
 * three values.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.IsolatedStorage;
using System.Xml.Serialization;
using System.Windows;

namespace LANDAVEL
{
    public class BookmarkItem : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        private string fLink;
        public int count { get; set; }
        public string Link
        {
            get { return fLink; }
            set
            {
                // The new value must not be null, since Equals is called on it; setting the
                // current value again raises no event.
                if (!value.Equals(fLink))
                {
                    fLink = value;
                    OnPropertyChanged("Link");
                }
            }
        }
        private string fTitle;
        public string Title
        {
            get { return fTitle; }
            set
            {
                if (!value.Equals(fTitle))
                {
                    fTitle = value;
                    OnPropertyChanged("Title");
                }
            }
        }
        public BookmarkItem() { }
        /// <summary>
        /// Writes the backing fields directly, so building an item raises no PropertyChanged.
        /// </summary>
        public BookmarkItem(string href, string anchor, int c)
        {
            fLink = href;
            fTitle = anchor;
            count = c;
        }

        protected virtual void OnPropertyChanged(string propChanged) { if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(propChanged)); }
    }
    /// <summary>
    /// LiteBookmarkItem is simpler than BookmarkItem, because no INotifyPropertyChanged is supported and used.
    /// </summary>
    public class LiteBookmarkItem
    {
        public int count { get; set; }
        public string Link { get; set; }
        public string Title { get; set; }
        public LiteBookmarkItem() { }
        public LiteBookmarkItem(string href, string anchor, int c)
        {
            Link = href;
            Title = anchor;
            count = c;
        }

    }
}
