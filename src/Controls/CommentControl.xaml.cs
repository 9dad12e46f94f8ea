/*
 * Dialog body whose OK and Cancel buttons both raise DialogDismissed, told apart by the Cancel
 * flag: false for OK, true for Cancel. It neither shows nor hides itself. isOpen only reports
 * whether it is visible, and StrTag is a free string for the caller.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Controls.Primitives;
using System.ComponentModel;

namespace LANDAVEL.Controls
{
    public partial class CommentControl : UserControl
    {
        public event EventHandler<CancelEventArgs> DialogDismissed;

        public string StrTag { get; set; }

        public bool isOpen
        {
            get { return this.Visibility == Visibility.Visible; }
        }

        public CommentControl()
        { InitializeComponent(); }

        private void OnOkButtonClick(object sender, RoutedEventArgs e)
        {
            if (this.DialogDismissed != null)
                this.DialogDismissed(this, new CancelEventArgs(false));
        }

        private void OnCancelButtonlick(object sender, RoutedEventArgs e)
        {
            if (this.DialogDismissed != null)
                this.DialogDismissed(this, new CancelEventArgs(true));
        }   
    }
}
