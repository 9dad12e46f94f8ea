// Stand-in for the phone's bitmaps (System.Windows.Media.ImageSource, System.Windows.Media.Imaging:
// BitmapSource, BitmapImage, WriteableBitmap, the SaveJpeg extension) decoding and encoding real
// pictures with StbImageSharp/StbImageWriteSharp, and for XNA's media library
// (Microsoft.Xna.Framework.Media), which keeps saved pictures in a "Pictures" folder beside the store.
// Nothing is drawn, so every image counts as shown: a UriSource loads at once (with DelayCreation,
// once a list shows it through its item's picture property), and drawing an element into a bitmap
// leaves it blank.
using System.IO;
using System.Threading.Tasks;
using StbImageSharp;
using StbImageWriteSharp;

namespace System.Windows.Media
{
    public abstract class ImageSource : DependencyObject { }
}

namespace System.Windows.Media.Imaging
{
    [Flags]
    public enum BitmapCreateOptions { None = 0, DelayCreation = 2, IgnoreImageCache = 8, BackgroundCreation = 16 }

    public abstract class BitmapSource : ImageSource
    {
        internal int[] px = new int[0];
        public int PixelWidth { get; internal set; }
        public int PixelHeight { get; internal set; }

        /// <summary>Decodes a JPEG or PNG picture into premultiplied ARGB pixels.</summary>
        internal static int[] Decode(byte[] data, out int w, out int h)
        {
            var r = ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
            w = r.Width; h = r.Height;
            var p = new int[w * h]; var d = r.Data;
            for (int i = 0; i < p.Length; i++)
            {
                int a = d[4 * i + 3];
                p[i] = a << 24 | d[4 * i] * a / 255 << 16 | d[4 * i + 1] * a / 255 << 8 | d[4 * i + 2] * a / 255;
            }
            return p;
        }
        internal void Set(int[] p, int w, int h) { px = p; PixelWidth = w; PixelHeight = h; }
        /// <summary>Reads the picture from the stream's current position, as the phone does.</summary>
        public void SetSource(Stream streamSource)
        {
            var m = new MemoryStream();
            streamSource.CopyTo(m);
            int w, h;
            var p = Decode(m.ToArray(), out w, out h);
            Set(p, w, h);
        }
    }

    public class BitmapImage : BitmapSource
    {
        Uri uri; int gen; bool shown, waiting;
        public BitmapImage() { }
        public BitmapImage(Uri uriSource) { UriSource = uriSource; }
        public BitmapCreateOptions CreateOptions { get; set; }
        public event EventHandler<RoutedEventArgs> ImageOpened;
        public event EventHandler<ExceptionRoutedEventArgs> ImageFailed;

        /// <summary>Setting it loads the picture on a pool thread (http(s) through PhoneNet, a
        /// relative address from the app's folder) and raises ImageOpened or ImageFailed on the UI thread;
        /// with DelayCreation it waits until the picture is shown.</summary>
        public Uri UriSource
        {
            get { return uri; }
            set
            {
                uri = value;
                int g = ++gen;
                if (value == null) return;
                Deployment.Current.Dispatcher.BeginInvoke(() => { if (shown || (CreateOptions & BitmapCreateOptions.DelayCreation) == 0) Load(g, value); else waiting = true; });
            }
        }

        /// <summary>What a list's item template does: shows the pictures its item exposes (public BitmapImage properties).</summary>
        internal static void ShowIn(object item)
        {
            if (item != null) foreach (var p in item.GetType().GetProperties())
                if (p.PropertyType == typeof(BitmapImage) && p.GetIndexParameters().Length == 0 && p.GetValue(item) is BitmapImage b && !b.shown)
                {
                    b.shown = true;
                    if (b.waiting) { b.waiting = false; b.Load(b.gen, b.uri); }
                }
        }

        void Load(int g, Uri value)
        {
                var d = Deployment.Current.Dispatcher;
                Task.Run(() =>
                {
                    Exception err = null; int[] p = null; int w = 0, h = 0;
                    try
                    {
                        byte[] data;
                        if (value.IsAbsoluteUri && (value.Scheme == "http" || value.Scheme == "https"))
                            using (var rs = PhoneNet.Request(value).GetResponse())
                            using (var m = new MemoryStream()) { rs.GetResponseStream().CopyTo(m); data = m.ToArray(); }
                        else
                            data = File.ReadAllBytes(value.IsAbsoluteUri ? value.LocalPath : Path.Combine(AppContext.BaseDirectory, value.OriginalString.TrimStart('/')));
                        p = Decode(data, out w, out h);
                    }
                    catch (Exception e) { err = e; }
                    d.BeginInvoke(() =>
                    {
                        if (g != gen) return;
                        if (err == null) { Set(p, w, h); if (ImageOpened != null) ImageOpened(this, new RoutedEventArgs { OriginalSource = this }); }
                        else if (ImageFailed != null) ImageFailed(this, new ExceptionRoutedEventArgs { OriginalSource = this, ErrorException = err });
                    });
                });
        }
    }

    public class WriteableBitmap : BitmapSource
    {
        public WriteableBitmap(BitmapSource source) { Set((int[])source.px.Clone(), source.PixelWidth, source.PixelHeight); }
        public WriteableBitmap(int pixelWidth, int pixelHeight) { Set(new int[pixelWidth * pixelHeight], pixelWidth, pixelHeight); }
        public WriteableBitmap(UIElement element, Transform transform)
        {
            var f = element as FrameworkElement;
            int w = f == null ? 0 : (int)f.ActualWidth, h = f == null ? 0 : (int)f.ActualHeight;
            Set(new int[w * h], w, h);
        }
        public int[] Pixels { get { return px; } }
        public void Render(UIElement element, Transform transform) { }
        public void Invalidate() { }
    }

    public static class Extensions
    {
        /// <summary>Writes the bitmap, scaled to targetWidth x targetHeight, as a JPEG.</summary>
        public static void SaveJpeg(this WriteableBitmap bitmap, Stream targetStream, int targetWidth, int targetHeight, int orientation, int quality)
        {
            int sw = bitmap.PixelWidth, sh = bitmap.PixelHeight;
            var rgb = new byte[targetWidth * targetHeight * 3];
            for (int y = 0; y < targetHeight; y++)
                for (int x = 0; x < targetWidth; x++)
                {
                    int v = sw * sh == 0 ? 0 : bitmap.Pixels[(int)((long)y * sh / targetHeight) * sw + (int)((long)x * sw / targetWidth)], o = 3 * (y * targetWidth + x);
                    rgb[o] = (byte)(v >> 16); rgb[o + 1] = (byte)(v >> 8); rgb[o + 2] = (byte)v;
                }
            new ImageWriter().WriteJpg(rgb, targetWidth, targetHeight, StbImageWriteSharp.ColorComponents.RedGreenBlue, targetStream, quality);
        }
    }
}

namespace Microsoft.Xna.Framework.Media
{
    public sealed class Picture
    {
        internal Picture(string name) { Name = name; }
        public string Name { get; private set; }
    }

    public sealed class MediaLibrary
    {
        /// <summary>Stores the picture in the Pictures folder beside the store, under a new name if taken.</summary>
        public Picture SavePicture(string name, Stream source)
        {
            var dir = Path.Combine(Path.GetDirectoryName(System.IO.IsolatedStorage.IsolatedStorageFile.RootPath.TrimEnd('/')), "Pictures");
            Directory.CreateDirectory(dir);
            var f = Path.Combine(dir, name);
            for (int i = 1; File.Exists(f); i++) f = Path.Combine(dir, Path.GetFileNameWithoutExtension(name) + " (" + i + ")" + Path.GetExtension(name));
            using (var o = File.Create(f)) source.CopyTo(o);
            return new Picture(Path.GetFileName(f));
        }
    }
}
