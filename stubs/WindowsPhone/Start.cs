// Stand-in for the phone launching the app: creates the App on the UI thread, raises Launching,
// navigates to the start page and runs the UI thread. A line "back" on standard input presses
// the Back key; end of input, or leaving the first page, raises Closing and ends the program.
using System.Linq;
using System.Threading;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;

namespace System.Windows
{
    public static class PhoneStart
    {
        const string StartPage = "/MainPage.xaml";
        static readonly ManualResetEventSlim closed = new ManualResetEventSlim();
        public static PhoneApplicationFrame Frame { get; private set; }

        public static int Main(string[] args)
        {
            Application.OnUnhandled = e => Close();
            Launch();
            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                    if (line.Trim() == "back") Deployment.Current.Dispatcher.BeginInvoke(() => Frame.PressBack());
                Deployment.Current.Dispatcher.BeginInvoke(Close);
            }) { IsBackground = true }.Start();
            closed.Wait();
            return 0;
        }

        /// <summary>Starts the UI thread, creates the App, raises Launching and opens the start page.</summary>
        public static Application Launch()
        {
            PhoneNet.Reroute();
            var d = Deployment.Current.Dispatcher;
            new Thread(d.Run) { Name = "UI", IsBackground = true }.Start();
            return d.Invoke(() =>
            {
                var type = typeof(PhoneStart).Assembly.GetTypes().First(t => t.IsSubclassOf(typeof(Application)));
                var app = (Application)Activator.CreateInstance(type);
                Frame = (PhoneApplicationFrame)type.GetProperty("RootFrame").GetValue(app);
                Frame.Exited += (s, e) => Close();
                PhoneApplicationService.Current.RaiseLaunching();
                Frame.Navigate(new Uri(StartPage, UriKind.Relative));
                return app;
            });
        }

        /// <summary>The app leaves the screen for good: Closing, then the end of the program.</summary>
        public static void Close()
        {
            if (closed.IsSet) return;
            Console.WriteLine("Closing");
            PhoneApplicationService.Current.RaiseClosing();
            closed.Set();
        }
    }
}
