/*
 * A small user control that reports its own dismissal through DialogDismissed. The OK handler
 * raises it with Cancel false and the cancel handler with Cancel true, so one subscriber can tell
 * the two apart. The tag properties carry caller data through to that subscriber.
 */
using System;
using System.ComponentModel;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace LANDAVEL.Controls
{
    public partial class InputBox : UserControl
    {
        #region Events & Properties
        /// <summary>
        /// This Event is raised when the input box is dismissed.
        /// Cancel is set when the user pressed the cancel button
        /// </summary>
        public event EventHandler<CancelEventArgs> DialogDismissed;
        /// <summary>
        /// Free values that the caller sets and reads back in its DialogDismissed handler; this
        /// control never reads them itself.
        /// </summary>
        public string StrTag { get; set; }
        public bool BoolTag { get; set; }
        public Int32 IntTag { get; set; }
        #endregion

        #region Constructor
        public InputBox()
        {
            InitializeComponent();
        }
        #endregion

        #region Button Events
        private void OnOkButtonClick(object sender, System.Windows.RoutedEventArgs e)
        {
            if (DialogDismissed != null)
                DialogDismissed(this, new CancelEventArgs());
        }

        private void OnCancelButtonlick(object sender, System.Windows.RoutedEventArgs e)
        {
            if (DialogDismissed != null)
                DialogDismissed(this, new CancelEventArgs(true));
        }
        #endregion

        private void LayoutRoot_LayoutUpdated(object sender, EventArgs e)
        {
            // This runs on every layout pass, so while the box is visible and txInput holds text,
            // focus is pulled back to it each time; an empty box is not focused.
            if (Visibility == System.Windows.Visibility.Visible && txInput.Text.Length > 0)
                txInput.Focus();
        }
    }
}
