using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Controls;
using System.Windows.Resources;
using Microsoft.Phone.Tasks;
using Microsoft.Live;

using Microsoft.Phone.Shell;
using System.Windows.Threading;
using System.Xml.Serialization;
using DownloadTask;
using Microsoft.Phone.BackgroundTransfer;
using VideoServices;
using Microsoft.Phone.Info;
using Microsoft.Xna.Framework.Media;


namespace LANDAVEL
{
    /// <summary>
    /// Main page item. For data binding from xaml
    /// </summary>
    public class MainPageItem : System.Windows.DependencyObject
    {
        /// <summary>
        /// Caption
        /// </summary>
        public string Caption
        {
            // The four values are dependency properties so that XAML bindings on main page tiles
            // pick up changes.
            get { return (string)GetValue(CaptionProperty); }
            set { SetValue(CaptionProperty, value); }
        }

        /// <summary>
        /// Image source
        /// </summary>
        public string ImageSrc
        {
            get { return (string)GetValue(ImageSrcProperty); }
            set { SetValue(ImageSrcProperty, value); }
        }

        /// <summary>
        /// Click event name
        /// </summary>
        public string ClickEvent
        {
            get { return (string)GetValue(ClickEventProperty); }
            set { SetValue(ClickEventProperty, value); }
        }

        /// <summary>
        /// URL of panel
        /// </summary>
        public string Href
        {
            get { return (string)GetValue(HrefProperty); }
            set { SetValue(HrefProperty, value); }
        }

        /// <summary>
        /// Caption
        /// </summary>
        public static readonly DependencyProperty CaptionProperty = DependencyProperty.Register("Caption", typeof(string), typeof(MainPageItem), null);

        /// <summary>
        /// Image source
        /// </summary>
        public static readonly DependencyProperty ImageSrcProperty = DependencyProperty.Register("ImageSrc", typeof(string), typeof(MainPageItem), null);

        /// <summary>
        /// Click event name
        /// </summary>
        public static readonly DependencyProperty ClickEventProperty = DependencyProperty.Register("ClickEvent", typeof(string), typeof(MainPageItem), null);

        /// <summary>
        /// URL of panel
        /// </summary>
        public static readonly DependencyProperty HrefProperty = DependencyProperty.Register("Href", typeof(string), typeof(MainPageItem), null);
    }
}
