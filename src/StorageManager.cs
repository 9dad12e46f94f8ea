/*
 * Browses and edits the application's isolated storage below the shared\transfers folder for a
 * file list. Browse fills the observable Items collection with sorted subfolders followed by
 * sorted files, and records whether the listed folder is below the root. isoPath holds the folder
 * being shown; CurrentDirectory and GoBack change it only when Browse succeeds. Moving files takes
 * two steps: Cut or SingleCut captures paths and their source folder, then Paste moves them into
 * the current folder under unique names. Renames and deletions show failures in a message box and,
 * when enabled, send them through the app's Report.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;

using System.IO.IsolatedStorage;

namespace LANDAVEL {
    public class StorageManager {
        /// <summary>
        /// One store object, opened for the application, serves every operation of this instance.
        /// </summary>
        private IsolatedStorageFile Storage = IsolatedStorageFile.GetUserStoreForApplication();
        /// <summary>
        /// Root of the browsable tree. CurrentDirectory is reported relative to it, and canGoBack
        /// is false only when this exact path is browsed.
        /// </summary>
        private const string isoDefPath = "shared\\transfers";
        private string isoPath = "shared\\transfers";
        private bool canGoBack;
        /// <summary>
        /// Folder that was current at the last Cut or SingleCut; CanPaste refuses pasting back into
        /// it.
        /// </summary>
        private string _CutFrom = string.Empty;

        public bool CanGoBack {
            get {
                return canGoBack;
            }
        }

        public string CurrentDirectory {
            get {
                // Example: with isoPath shared\transfers\music, the Substring drops the
                // 16-character root and yields \music.
                if (isoPath == isoDefPath) return "\\";
                return isoPath.Substring(isoDefPath.Length, isoPath.Length - isoDefPath.Length);
            }
            set {
                // The setter expects a full store path, not the relative form the getter returns.
                // Browse runs first, and isoPath is updated only if the folder exists; setting the
                // current value does nothing.
                if (isoPath != value && Browse(value)) {
                    isoPath = value;
                }
            }
        }
        /// <summary>
        /// A file counts as locked when its flag is set or when its size text is the placeholder ".
        /// . .".
        /// </summary>
        private bool isFileLocked(string s, bool b) {
            return (b || s.Equals(". . ."));
        }
        /// <summary>
        /// Replaces the cut list with the selected, unlocked files of the current listing; selected
        /// folders are ignored. Returns true if at least one file was taken. Sets msg when any
        /// selected file was skipped as locked, so both can happen together.
        /// </summary>
        public bool Cut(out string msg) {
            bool failed = false;
            msg = string.Empty;
            CutList.Clear();

            _CutFrom = isoPath;
            foreach (isoFileInfo item in Items) {
                if (item.selected && item.isFile) {
                    if (!isFileLocked(item.Size, item.isLocked)) {
                        CutList.Add(item.FilePath);
                    } else
                        failed = true;
                }
            }
            if (failed)
                msg = "Note. You can not move temporary locked files";
            return (CutList.Count > 0);
        }
        /// <summary>
        /// Cuts one path without selection or lock checks, recording the current folder as the
        /// source.
        /// </summary>
        public void SingleCut(string path) {
            CutList.Clear();
            _CutFrom = isoPath;
            CutList.Add(path);
        }
        /// <summary>
        /// Moves every cut path that still exists into the current folder, naming each through
        /// Helper.GetUniqueFileName. Afterwards the cut list is emptied. Returns true if at least
        /// one file moved. Items is left as it was; Refresh rebuilds it.
        /// </summary>
        public bool Paste() {
            bool succ = false;
            string dest = string.Empty;
            if (CutList.Count > 0) {
                foreach (string toMove in CutList) {
                    if (Storage.FileExists(toMove)) {
                        dest = Helper.GetUniqueFileName(isoPath, Path.GetFileNameWithoutExtension(toMove), Path.GetExtension(toMove));
                        Storage.MoveFile(toMove, dest);
                        succ = true;
                    }
                }
                CutList.Clear();
            }
            return succ;
        }

        public bool CanPaste {
            get {
                // Pasting needs a current folder below the root, a non-empty cut list, and a
                // current folder that differs from the source (case-insensitive). Pasting into the
                // root itself is therefore never offered.
                return (canGoBack && (CutList.Count > 0) && !_CutFrom.Equals(isoPath, StringComparison.OrdinalIgnoreCase));
            }
        }

        List<string> CutList = new List<string>();
        
        /// <summary>
        /// Bound list of the shown folder's entries. Browse clears and refills it, while DeleteFile
        /// and DeleteDirectory remove single entries.
        /// </summary>
        public ObservableCollection<isoFileInfo> Items = new ObservableCollection<isoFileInfo>();

        /// <summary>
        /// Starts at the root folder.
        /// </summary>
        public StorageManager() {
            Browse(isoPath);
        }

        /// <summary>
        /// Constructor for regular files
        /// </summary>
        /// <param name="dir"></param>
        public StorageManager(string dir) {
            // Unlike the CurrentDirectory setter, this sets isoPath even when Browse finds no such
            // folder.
            isoPath = dir;
            Browse(dir);
        }

        public void Refresh() {
            Browse(isoPath);
        }

        /// <summary>
        /// Lists a folder without changing isoPath; callers decide whether to adopt it. A missing
        /// folder leaves Items untouched and returns false, but canGoBack is still updated from the
        /// requested path.
        /// </summary>
        public bool Browse(string directory) {
            bool success = false;
            if (Storage.DirectoryExists(directory)) {
                success = true;
                long fsize = 0;
                // The \* pattern lists the entries directly inside the folder.
                string[] dirs = Storage.GetDirectoryNames(directory + "\\*");
                string[] files = Storage.GetFileNames(directory + "\\*");
                Items.Clear();
                string fpath;
                if (dirs.Length > 0) {
                    Array.Sort(dirs);
                    for (int i = 0; i < dirs.Length; i++) {
                        fpath = Helper.BuildPath(directory, dirs[i]);
                        Items.Add(new isoFileInfo(fpath));
                    }
                }
                if (files.Length > 0) {
                    Array.Sort(files);
                    for (int i = 0; i < files.Length; i++) {
                        fpath = Helper.BuildPath(directory, files[i]);
                        fsize = GetIsoFileSize(fpath);
                        // Zero-byte files are hidden. A size of -1 means it could not be read, and
                        // such files are still listed.
                        if (fsize > 0 || fsize == -1) {
                            // The creation time from the store is converted to local time for
                            // display.
                            Items.Add(new isoFileInfo(fpath, Storage.GetCreationTime(fpath).ToLocalTime(),true, fsize));
                        }
                    }
                }
            }
            canGoBack = (directory != isoDefPath);
            return success;
        }

        public void GoBack() {
            if (canGoBack) {
                // Path.GetDirectoryName drops the last segment, so shared\transfers\music\live
                // becomes shared\transfers\music. isoPath follows only if that folder can be
                // listed.
                string dir = Path.GetDirectoryName(isoPath);
                if (Browse(dir)) {
                    isoPath = dir;
                }
            }
        }

        /// <summary>
        /// oldName is a full path and newName a bare name, so the file is moved within its own
        /// folder. Failures are shown and optionally reported rather than thrown.
        /// </summary>
        public void Rename(string oldName, string newName) {
            try {
                string dir = Path.GetDirectoryName(oldName);
                string newPath = Helper.BuildPath(dir, newName);
                Storage.MoveFile(oldName, newPath);
            } catch (Exception e) {
                MessageBox.Show(e.Message);
                if ((Application.Current as App).sendreport) {
                    (Application.Current as App).
                        Report("StorageManager.Rename", e.Message, string.Format("{0}\r\n{1}", oldName, newName));
                }
            }
        }

        /// <summary>
        /// Same pattern as Rename, but moves a whole folder within its parent.
        /// </summary>
        public void RenameDirectory(string oldName, string newName) {
            try {
                string dir = Path.GetDirectoryName(oldName);
                string newPath = Helper.BuildPath(dir, newName);
                Storage.MoveDirectory(oldName, newPath);
            } catch (Exception e) {
                MessageBox.Show(e.Message);
                if ((Application.Current as App).sendreport) {
                    (Application.Current as App).
                        Report("StorageManager.RenameDirectory", e.Message, string.Format("{0}\r\n{1}", oldName, newName));
                }
            }
        }

        /// <summary>
        /// Does nothing when the file is absent, and never touches Items.
        /// </summary>
        public void DeleteFile(string filename) {
            try {
                if (Storage.FileExists(filename)) {
                    Storage.DeleteFile(filename);
                }
            } catch (Exception e) {
                MessageBox.Show(e.Message);
                if ((Application.Current as App).sendreport) {
                    (Application.Current as App).
                        Report("StorageManager.Rename", e.Message, string.Format("{0}", filename));
                }
            }
        }

        /// <summary>
        /// The entry is removed from Items only after the store delete succeeds.
        /// </summary>
        public void DeleteFile(isoFileInfo fi) {
            if (Storage.FileExists(fi.FilePath)) {
                try {
                    Storage.DeleteFile(fi.FilePath);
                    Items.Remove(fi);
                } catch (Exception e) {
                    MessageBox.Show(e.Message);
                    if ((Application.Current as App).sendreport) {
                        (Application.Current as App).
                            Report("StorageManager.Deletefile", e.Message, string.Format("{0}", fi.FilePath));
                    }
                }
            }
        }

        /// <summary>
        /// dir is taken relative to the current folder.
        /// </summary>
        public bool DirectoryExists(string dir) {
            string _path = Helper.BuildPath(isoPath, dir);
            return Storage.DirectoryExists(_path);
        }

        /// <summary>
        /// RemoveDirectory swallows its own errors. Success is therefore judged by checking whether
        /// the folder still exists before dropping its entry.
        /// </summary>
        public void DeleteDirectory(isoFileInfo fi) {
            if (Storage.DirectoryExists(fi.FilePath)) {
                try {
                    RemoveDirectory(fi.FilePath);
                    if (!Storage.DirectoryExists(fi.FilePath)) Items.Remove(fi);
                }
                catch (Exception e) {
                    MessageBox.Show(e.Message);
                    if ((Application.Current as App).sendreport) {
                        (Application.Current as App).
                            Report("StorageManager.DeleteDirectory", e.Message, string.Format("{0}", fi.FilePath));
                    }
                }
            }
        }


        /// <summary>
        /// The store's DeleteDirectory removes only empty folders, so a folder with content fails
        /// here and is reported. RemoveDirectory clears the contents first.
        /// </summary>
        public void DeleteDirectory(string filename) {
            if (Storage.DirectoryExists(filename)) {
                try {
                    Storage.DeleteDirectory(filename);
                } catch (Exception e) {
                    MessageBox.Show(e.Message);
                    if ((Application.Current as App).sendreport) {
                        (Application.Current as App).
                            Report("StorageManager.DeleteDirectoy", e.Message, string.Format("{0}", filename));
                    }
                }
            }
        }

        /// <summary>
        /// Depth-first delete: first the files of this folder, then each subfolder recursively,
        /// then the folder itself. An exception stops the rest of this level without any message.
        /// </summary>
        public void RemoveDirectory(string directory) {
            string[] dirs = Storage.GetDirectoryNames(directory + "\\*");
            string[] files = Storage.GetFileNames(directory + "\\*");            
            try {
                if (files.Length > 0) {
                    for (int i = 0; i < files.Length; i++) {
                        Storage.DeleteFile(Helper.BuildPath(directory, files[i]));
                    }
                }
                if (dirs.Length > 0) {
                    for (int i = 0; i < dirs.Length; i++) {
                        RemoveDirectory(Helper.BuildPath(directory, dirs[i]));
                    }
                }
                Storage.DeleteDirectory(directory);
            } catch { }
        }

        /// <summary>
        /// Creates the folder under the current one, then relists so the new entry appears.
        /// </summary>
        public void MakeDirectory(string directory) {
            Storage.CreateDirectory(Helper.BuildPath(isoPath, directory));
            Browse(isoPath);
        }

        /// <summary>
        /// Opens the file to read its length. Returns -1 if the file does not exist or cannot be
        /// opened.
        /// </summary>
        private long GetIsoFileSize(string file) {
            long result = -1;
            try {
                if (Storage.FileExists(file)) {
                    using (IsolatedStorageFileStream stream
                                    = new IsolatedStorageFileStream(file, FileMode.Open, Storage)) {
                        result = stream.Length;
                        stream.Close();
                    }
                }
            } catch { }
            return result;
        }
    }
    
}
