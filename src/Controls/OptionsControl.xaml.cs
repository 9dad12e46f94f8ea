/*
 * Options dialog for choosing the name of a save folder. When either check box is ticked, the name
 * is built from the domain and currdate fields and the text box is locked. With both boxes
 * cleared, the box is editable again and reset to defsavedir. The owner should set these three
 * fields before the user clicks a check box, since they are read only at that moment. Both buttons
 * raise DialogDismissed, and handlers tell OK from Cancel by the event's Cancel flag.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;

namespace LANDAVEL.Controls
{
    public partial class OptionsControl : UserControl
    {
        // Fires the Cancel and OK events.
        public event EventHandler<CancelEventArgs> DialogDismissed;

        // Gets the open/closed status of the dialog.
        public bool isOpen
        {
            // True only when Visibility is Visible; Collapsed and Hidden both count as closed.
            get { return Visibility == Visibility.Visible; }
        }

        /// <summary>
        /// Sources of the folder name, all starting empty: ticking both boxes before they are set
        /// writes the name "-".
        /// </summary>
        public string domain = "";
        public string currdate = "";
        public string defsavedir = "";

        public OptionsControl()
        {
            InitializeComponent();
        }

        // OK button event: raise the DialogDismissed event.
        private void OnOkButtonClick(object sender, RoutedEventArgs e)
        {
            if (DialogDismissed != null)
            {
                DialogDismissed(this, new CancelEventArgs());
            }
        }

        // Cancel button event: raise the DialogDismissed event with the cancel flag set.
        private void OnCancelButtonlick(object sender, RoutedEventArgs e)
        {
            if (DialogDismissed != null)
            {
                DialogDismissed(this, new CancelEventArgs(true));
            }
        }

        private void OnOptionsCheckBox_Click(object sender, RoutedEventArgs e)
        {
            // IsChecked is a nullable bool, so reading .Value needs each box to be checked or
            // unchecked, not indeterminate.
            bool anyChecked = (chbDate.IsChecked.Value || chbDomain.IsChecked.Value);
            txFolderName.IsEnabled = !anyChecked;

            if (!anyChecked)
            {
                txFolderName.Text = defsavedir;
            }
            else if (anyChecked)
            {
                string folder = string.Empty;
                // The domain comes first: with domain "site" and currdate "d", both boxes give
                // "site-d", and only the date box gives "d".
                if (chbDomain.IsChecked.Value)
                {
                    folder = domain;
                    if (chbDate.IsChecked.Value)
                    {
                        folder = string.Format("{0}-{1}", folder, currdate);
                    }
                }
                else if (chbDate.IsChecked.Value)
                {
                    folder = currdate;
                }

                txFolderName.Text = folder;
            }
        }

        /// <summary>
        /// Performs the same steps as OnOptionsCheckBox_Click, bringing the text box in line with
        /// the current check box states without a click.
        /// </summary>
        private void SetSavingOptions()
        {
            bool anyChecked = (chbDate.IsChecked.Value || chbDomain.IsChecked.Value);
            txFolderName.IsEnabled = !anyChecked;

            if (!anyChecked)
            {
                txFolderName.Text = defsavedir;
            }
            else if (anyChecked)
            {
                string folder = string.Empty;
                if (chbDomain.IsChecked.Value)
                {
                    folder = domain;
                    if (chbDate.IsChecked.Value)
                    {
                        folder = string.Format("{0}-{1}", folder, currdate);
                    }
                }
                else if (chbDate.IsChecked.Value)
                {
                    folder = currdate;
                }

                txFolderName.Text = folder;
            }
        }
    }
}
