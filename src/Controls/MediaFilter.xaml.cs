/*
 * A media-type filter dialog: OK and Cancel both raise DialogDismissed with args.Cancel false or
 * true. Cancel first clears all four checkboxes, so a cancelled filter leaves nothing selected,
 * while OK leaves the boxes as the user set them for the host to read. isOpen reports whether the
 * control is currently visible.
 */
namespace LANDAVEL.Controls
{
    using System;
    using System.ComponentModel;
    using System.Windows;
    using System.Windows.Controls;
    using Microsoft.Phone.Controls;

    public partial class MediaFilter : UserControl
    {
        public event EventHandler<CancelEventArgs> DialogDismissed;

        public string StrTag { get; set; }

        /// <summary>
        /// Derived from Visibility alone; no code here sets Visibility, so showing and hiding the
        /// dialog is up to the host.
        /// </summary>
        public bool isOpen
        {
            get
            {
                if (this.Visibility == Visibility.Visible)
                    return true;

                return false;
            }
        }

        public MediaFilter()
        {
            InitializeComponent();
        }
   
        private void OnOkButtonClick(object sender, RoutedEventArgs e)
        {
            if (this.DialogDismissed != null)
            {
                CancelEventArgs args = new CancelEventArgs();              
                this.DialogDismissed(this, args);
            }
        }

        private void OnCancelButtonlick(object sender, RoutedEventArgs e)
        {
            // Clearing happens before the event is raised, so a handler reading the boxes on
            // cancel already sees them all unchecked.
            chbAll.IsChecked = false;
            chbAudio.IsChecked = false;
            chbImages.IsChecked =false;
            chbVideo.IsChecked = false;

            if (this.DialogDismissed != null)
            {
                CancelEventArgs args = new CancelEventArgs(true);
                this.DialogDismissed(this, args);
            }
        }
    }
}
