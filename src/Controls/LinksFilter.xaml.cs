/*
 * A filter panel with five check boxes that reports how it was closed through DialogDismissed: OK
 * leaves the boxes as set, while Cancel clears them first.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace LANDAVEL.Controls
{
    public partial class LinksFilter : UserControl
    {


        /// <summary>
        /// True while the control is shown; nothing in this class changes Visibility, so the value
        /// follows whatever code hosts the panel.
        /// </summary>
        public bool isOpen
        {
            get { return this.Visibility == System.Windows.Visibility.Visible; }
        }

        public LinksFilter()
        {
            InitializeComponent();
        }

        public event EventHandler<CancelEventArgs> DialogDismissed;

        public string StrTag
        {
            get;
            set;
        }

        private void OnOkButtonClick(object sender, RoutedEventArgs e)
        {
            if (DialogDismissed != null)
            {
                DialogDismissed(this, new CancelEventArgs());
            }
        }

        /// <summary>
        /// Handlers tell the two buttons apart by e.Cancel, which is false from OK and true from
        /// here.
        /// </summary>
        private void OnCancelButtonlick(object sender, System.Windows.RoutedEventArgs e)
        {
            chbAll.IsChecked = false;
            chbArchives.IsChecked = false;
            chbDocs.IsChecked = false;
            chbHtml.IsChecked = false;
            chbSoftware.IsChecked = false;

            if (DialogDismissed != null)
            {
                DialogDismissed(this, new CancelEventArgs(true));
            }
        }
    }
}
