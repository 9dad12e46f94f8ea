/*
 * A dialog control whose two buttons both raise DialogDismissed, passing Cancel false for OK and
 * true for Cancel, so the host tells the two apart by args.Cancel.
 */
namespace LANDAVEL.Controls
{
    using System;
    using System.ComponentModel;
    using System.Windows;
    using System.Windows.Controls;
    using Microsoft.Phone.Controls;

    public partial class BookmarksEdit : UserControl
    {
        public event EventHandler<CancelEventArgs> DialogDismissed;
       
        public string StrTag { get; set; }
       
        public BookmarksEdit()
        {
            InitializeComponent();  
        }
      
        private void OnOkButtonClick(object sender, RoutedEventArgs e)
        {
            if (this.DialogDismissed != null)
            {
                // A default CancelEventArgs leaves Cancel false, which marks an OK dismissal; with
                // no subscriber the click has no effect.
                CancelEventArgs args = new CancelEventArgs();              
                this.DialogDismissed(this, args);
            }
        }

        private void OnCancelButtonlick(object sender, RoutedEventArgs e)
        {
            if (this.DialogDismissed != null)
            {
                CancelEventArgs args = new CancelEventArgs(true);
                this.DialogDismissed(this, args);
            }
        }
    }
}
