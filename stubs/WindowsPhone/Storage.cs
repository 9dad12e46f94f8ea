// Stand-in for Windows Phone's isolated storage (System.IO.IsolatedStorage: IsolatedStorageFile,
// IsolatedStorageFileStream, IsolatedStorageSettings). The store is one folder on disk, PHONE_STORAGE
// (default ~/.landavel-phone/store), read at each GetUserStoreForApplication; phone paths use '\' or
// '/' and, as on the phone, letter case does not matter.
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace System.IO.IsolatedStorage
{
    public sealed class IsolatedStorageFile : IDisposable
    {
        internal readonly string Root;
        IsolatedStorageFile(string root) { Root = root; Directory.CreateDirectory(root); }
        internal static string RootPath
        {
            get
            {
                var r = Environment.GetEnvironmentVariable("PHONE_STORAGE");
                return Path.GetFullPath(string.IsNullOrEmpty(r) ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".landavel-phone", "store") : r);
            }
        }
        public static IsolatedStorageFile GetUserStoreForApplication() { return new IsolatedStorageFile(RootPath); }

        internal string Full(string path)
        {
            var cur = Root;
            foreach (var s in (path ?? "").Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries))
            {
                if (s == ".") continue;
                var n = Path.Combine(cur, s);
                if (!Path.Exists(n) && Directory.Exists(cur))
                    n = Directory.EnumerateFileSystemEntries(cur).FirstOrDefault(e => string.Equals(Path.GetFileName(e), s, StringComparison.OrdinalIgnoreCase)) ?? n;
                cur = n;
            }
            return cur;
        }
        string[] Find(string pattern, bool dirs)
        {
            var p = (pattern ?? "").Replace('\\', '/');
            int i = p.LastIndexOf('/');
            var dir = Full(i < 0 ? "" : p.Substring(0, i));
            var name = i < 0 ? p : p.Substring(i + 1);
            if (name == "") name = "*";
            if (!Directory.Exists(dir)) return new string[0];
            var o = new EnumerationOptions { MatchCasing = MatchCasing.CaseInsensitive };
            return (dirs ? Directory.GetDirectories(dir, name, o) : Directory.GetFiles(dir, name, o)).Select(Path.GetFileName).ToArray();
        }

        public bool FileExists(string path) { return File.Exists(Full(path)); }
        public bool DirectoryExists(string path) { return Directory.Exists(Full(path)); }
        public void CreateDirectory(string dir) { Directory.CreateDirectory(Full(dir)); }
        public void DeleteFile(string file)
        {
            var f = Full(file);
            if (!File.Exists(f)) throw new IsolatedStorageException("Unable to delete file.");
            File.Delete(f);
        }
        public void DeleteDirectory(string dir)
        {
            var d = Full(dir);
            if (!Directory.Exists(d) || Directory.EnumerateFileSystemEntries(d).Any()) throw new IsolatedStorageException("Unable to delete directory.");
            Directory.Delete(d);
        }
        public string[] GetFileNames(string searchPattern) { return Find(searchPattern, false); }
        public string[] GetDirectoryNames(string searchPattern) { return Find(searchPattern, true); }
        public void MoveFile(string sourceFileName, string destinationFileName) { File.Move(Full(sourceFileName), Full(destinationFileName)); }
        public void MoveDirectory(string sourceDirectoryName, string destinationDirectoryName) { Directory.Move(Full(sourceDirectoryName), Full(destinationDirectoryName)); }
        public DateTimeOffset GetCreationTime(string path) { return new DateTimeOffset(File.GetCreationTime(Full(path))); }
        public long AvailableFreeSpace { get { return new DriveInfo(Root).AvailableFreeSpace; } }
        public IsolatedStorageFileStream OpenFile(string path, FileMode mode) { return new IsolatedStorageFileStream(path, mode, this); }
        public IsolatedStorageFileStream OpenFile(string path, FileMode mode, FileAccess access) { return new IsolatedStorageFileStream(path, mode, access, this); }
        /// <summary>
        /// Disposing does nothing in this stub, so the store stays usable afterwards, while the
        /// real IsolatedStorageFile throws ObjectDisposedException once it has been disposed.
        /// </summary>
        public void Dispose() { }
    }

    public class IsolatedStorageFileStream : FileStream
    {
        public IsolatedStorageFileStream(string path, FileMode mode, IsolatedStorageFile isf)
            : this(path, mode, mode == FileMode.Append ? FileAccess.Write : FileAccess.ReadWrite, isf) { }
        public IsolatedStorageFileStream(string path, FileMode mode, FileAccess access, IsolatedStorageFile isf)
            : base(Check(isf.Full(path), mode), mode, access, FileShare.Read) { }
        static string Check(string full, FileMode mode)
        {
            if (!Directory.Exists(Path.GetDirectoryName(full)) || ((mode == FileMode.Open || mode == FileMode.Truncate) && !File.Exists(full)) || (mode == FileMode.CreateNew && File.Exists(full)))
                throw new IsolatedStorageException("Operation not permitted on IsolatedStorageFileStream.");
            return full;
        }
    }

    /// <summary>The application's settings, kept in the store's "__ApplicationSettings" file with each value's type.</summary>
    public sealed class IsolatedStorageSettings
    {
        static IsolatedStorageSettings app;
        readonly Dictionary<string, object> d = new Dictionary<string, object>();
        readonly string file;
        IsolatedStorageSettings(string root)
        {
            file = Path.Combine(root, "__ApplicationSettings");
            if (!File.Exists(file)) return;
            foreach (var e in XElement.Load(file).Elements("Item"))
            {
                var t = (string)e.Attribute("Type");
                d[(string)e.Attribute("Key")] = t == null ? null : new XmlSerializer(Type.GetType(t, true)).Deserialize(e.Elements().First().CreateReader());
            }
        }
        public static IsolatedStorageSettings ApplicationSettings
        {
            get
            {
                var r = IsolatedStorageFile.RootPath;
                lock (typeof(IsolatedStorageSettings))
                {
                    if (app == null || Path.GetDirectoryName(app.file) != r) { Directory.CreateDirectory(r); app = new IsolatedStorageSettings(r); }
                    return app;
                }
            }
        }
        public bool Contains(string key) { return d.ContainsKey(key); }
        public object this[string key] { get { return d[key]; } set { d[key] = value; } }
        public void Add(string key, object value) { d.Add(key, value); }
        /// <summary>
        /// Values reach the file only when Save is called here, while the real settings are also
        /// saved automatically when the application closes.
        /// </summary>
        public void Save()
        {
            var x = new XElement("Settings");
            foreach (var kv in d)
            {
                var e = new XElement("Item", new XAttribute("Key", kv.Key));
                if (kv.Value != null)
                {
                    e.Add(new XAttribute("Type", kv.Value.GetType().FullName + ", " + kv.Value.GetType().Assembly.GetName().Name));
                    var doc = new XDocument();
                    // This stub stores each value with XmlSerializer, so a type needs a public
                    // parameterless constructor and public members, while the real settings use
                    // DataContractSerializer.
                    using (var w = doc.CreateWriter()) new XmlSerializer(kv.Value.GetType()).Serialize(w, kv.Value);
                    e.Add(doc.Root);
                }
                x.Add(e);
            }
            x.Save(file);
        }
    }
}
