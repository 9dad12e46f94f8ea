using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows;
using LANDAVEL.Services;
using Microsoft.Phone.Controls;
using Xunit;

namespace LANDAVEL.Tests
{
    /// <summary>Starts the services' stand-in, points the phone's store at a fresh folder and launches App once.</summary>
    public class AppFixture
    {
        public readonly string Storage = Path.Combine(Path.GetTempPath(), "landavel-test-" + Guid.NewGuid().ToString("N"), "store");
        public readonly string ServiceState;
        public readonly string Services;
        public readonly App App;
        public readonly string PcPasscode = "2468";
        /// <summary>The PC receiver's address: a loopback address of its own, so that test runs side by side don't share port 5080.</summary>
        public readonly string PcAddress = "127.0.0." + new Random().Next(2, 250);

        public AppFixture()
        {
            ThreadPool.SetMinThreads(64, 64); // the app's network code blocks pool threads that the test servers need too
            Directory.CreateDirectory(Storage);
            ServiceState = Storage + "-services";
            Environment.SetEnvironmentVariable("PHONE_STORAGE", Storage);
            Services = ServiceStandIn.Start(ServiceState, 0, 5080, PcPasscode, PcAddress);
            Environment.SetEnvironmentVariable("PHONE_WEB_SERVICES", Services);
            App = (App)PhoneStart.Launch();
            Wait(() => Frame.CurrentPage is MainPage);
        }

        public PhoneApplicationFrame Frame { get { return PhoneStart.Frame; } }

        /// <summary>Runs f on the UI thread.</summary>
        public T Ui<T>(Func<T> f) { return Deployment.Current.Dispatcher.Invoke(f); }
        public void Ui(Action a) { Deployment.Current.Dispatcher.Invoke(a); }

        /// <summary>Waits, up to a time limit, for a condition checked on the UI thread.</summary>
        public void Wait(Func<bool> condition, int seconds = 20)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (!Ui(condition))
            {
                if (DateTime.UtcNow > end) throw new TimeoutException("condition not met in " + seconds + " s");
                Thread.Sleep(20);
            }
        }

        /// <summary>Opens a page the way the app does and waits for it.</summary>
        public T Open<T>(string uri) where T : PhoneApplicationPage
        {
            Ui(() => Frame.Navigate(new Uri(uri, UriKind.Relative)));
            Wait(() => Frame.CurrentPage is T);
            return (T)Ui(() => Frame.CurrentPage);
        }

        /// <summary>Serves HTTP on a free loopback port, each request handled on its own thread until it stops; the prefix is "http://127.0.0.1:port/".</summary>
        public static HttpListener Serve(Action<HttpListenerContext> handle)
        {
            var t = new TcpListener(IPAddress.Loopback, 0); t.Start();
            var l = new HttpListener(); l.Prefixes.Add("http://127.0.0.1:" + ((IPEndPoint)t.LocalEndpoint).Port + "/"); t.Stop(); l.Start();
            new Thread(() => { try { while (true) { var c = l.GetContext(); new Thread(() => handle(c)) { IsBackground = true }.Start(); } } catch (HttpListenerException) { } catch (ObjectDisposedException) { } }) { IsBackground = true }.Start();
            return l;
        }

        /// <summary>Double-taps the file manager's row of that name, as opening a folder or file does.</summary>
        public void DoubleTap(pFiles p, string name)
        {
            Ui(() => { var row = p.lbFiles.Items.Cast<isoFileInfo>().First(i => i.FileName == name); p.lbFiles.SelectedItem = row; ((UIElement)p.lbFiles.ItemContainerGenerator.ContainerFromItem(row)).RaiseDoubleTap(new System.Windows.Controls.TextBlock()); });
        }

        /// <summary>The path on disk of a phone store path.</summary>
        public string OnDisk(string phonePath) { return Path.Combine(Storage, phonePath.Replace('\\', '/').TrimStart('/')); }

        /// <summary>The message box texts shown since the mark.</summary>
        public int Mark() { lock (MessageBox.Shown) return MessageBox.Shown.Count; }
        public string[] ShownSince(int mark) { lock (MessageBox.Shown) return MessageBox.Shown.Skip(mark).ToArray(); }
    }

    [CollectionDefinition("app")]
    public class AppCollection : ICollectionFixture<AppFixture> { }
}
