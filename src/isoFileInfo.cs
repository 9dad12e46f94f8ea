/*
 * Bindable row for a file list. The path is kept whole and also cut to the name after its last
 * slash or backslash. Each settable display property raises PropertyChanged, so a bound view
 * updates. Size is text only for files and empty for folders. iSize stores the byte count and
 * notifies under "Size", the name the view reads.
 */
using System;
using System.ComponentModel;
using System.Windows;

namespace LANDAVEL
{
    /// <summary>
    /// One row of the file manager: a folder, or a file with its size in bytes (-1 when unknown).
    /// </summary>
    public class isoFileInfo : INotifyPropertyChanged
    {
        private bool _selected;
        private long _size;
        private int _progress;
        private Visibility _pgsVisible = Visibility.Collapsed;

        public event PropertyChangedEventHandler PropertyChanged;

        public isoFileInfo(string path)
        {
            FilePath = path;
            // With no separator LastIndexOfAny returns -1, so the whole path becomes the name. A
            // path that ends in a separator gives an empty name.
            FileName = path.Substring(path.LastIndexOfAny(new[] { '\\', '/' }) + 1);
        }

        public isoFileInfo(string path, DateTimeOffset created, bool file, long size) : this(path)
        {
            isFile = file;
            _size = size;
        }

        public string FilePath { get; private set; }
        public string FileName { get; private set; }
        public bool isFile { get; private set; }
        public bool isLocked { get; set; }

        public string Size
        {
            get { return isFile ? Helper.BytesToString(_size) : string.Empty; }
        }

        public long iSize
        {
            get { return _size; }
            set { _size = value; OnPropertyChanged("Size"); }
        }

        public bool selected
        {
            get { return _selected; }
            set { _selected = value; OnPropertyChanged("selected"); }
        }

        public int Progress
        {
            get { return _progress; }
            set { _progress = value; OnPropertyChanged("Progress"); }
        }

        public Visibility PgsVisible
        {
            get { return _pgsVisible; }
            set { _pgsVisible = value; OnPropertyChanged("PgsVisible"); }
        }

        protected virtual void OnPropertyChanged(string name)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(name));
        }
    }
}
