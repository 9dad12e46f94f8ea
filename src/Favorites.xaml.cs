/*
 * Lists the downloader's bookmarks and lets the user open, edit, delete or clear them. The list is
 * bound each time the page is entered and saved through BookmarksSave when it is left. Editing
 * shows the favEdit panel filled from the context-menu item and keeps that item in edited until
 * the panel is dismissed. The application bar is hidden while the panel is open. The Back key
 * closes the panel instead of leaving the page.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;

namespace LANDAVEL {
    public partial class Favorites : PhoneApplicationPage {
        private BookmarkItem edited;

        private Downloader downloader { get { return (Application.Current as App).downloader; } }

        public Favorites() {
            InitializeComponent();
        }

        protected override void OnNavigatedTo(NavigationEventArgs e) {
            base.OnNavigatedTo(e);
            lbFavorites.ItemsSource = downloader.bookmarks.ListItems;
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e) {
            downloader.BookmarksSave();
        }

        /// <summary>
        /// The link goes to the browser through page state under "bookmark": back to it when it
        /// opened this page, else to a new browser page.
        /// </summary>
        private void onFavorites_Tap(object sender, System.Windows.Input.GestureEventArgs e) {
            BookmarkItem item = lbFavorites.SelectedItem as BookmarkItem;
            if (item == null) return;
            PhoneApplicationService.Current.State["bookmark"] = item.Link;
            // CanGoBack is tested first, so First() never runs on an empty back stack. Only the
            // newest back-stack entry is examined.
            if (NavigationService.CanGoBack && NavigationService.BackStack.First().Source.OriginalString.StartsWith("/BrowserPage.xaml"))
                NavigationService.GoBack();
            else
                NavigationService.Navigate(new Uri("/BrowserPage.xaml", UriKind.Relative));
        }

        private void onMenuEdit_Click(object sender, RoutedEventArgs e) {
            edited = (sender as MenuItem).DataContext as BookmarkItem;
            if (edited == null) return;
            favEdit.tbTitle.Text = edited.Title;
            favEdit.tbLink.Text = edited.Link;
            favEdit.Visibility = Visibility.Visible;
            ApplicationBar.IsVisible = false;
        }

        private void OnEditDismissed(object sender, CancelEventArgs e) {
            // A cancelled dismissal drops the typed text. In both cases the panel closes and the
            // bar returns.
            if (!e.Cancel)
                downloader.BookmarkUpdate(edited, favEdit.tbLink.Text, favEdit.tbTitle.Text);
            HideEdit();
        }

        private void HideEdit() {
            favEdit.Visibility = Visibility.Collapsed;
            ApplicationBar.IsVisible = true;
        }

        private void onMenuDelete_Click(object sender, RoutedEventArgs e) {
            BookmarkItem item = (sender as MenuItem).DataContext as BookmarkItem;
            if (item != null)
                downloader.BookmarkRemove(item);
        }

        private void onClear_Click(object sender, EventArgs e) {
            // With an empty list the prompt is skipped, so nothing is asked and nothing is
            // cleared.
            if (lbFavorites.Items.Count > 0 && MessageBox.Show("Are you sure to clear favorites?", "Confirmation", MessageBoxButton.OKCancel) == MessageBoxResult.OK)
                downloader.BookmarksClear();
        }

        protected override void OnBackKeyPress(CancelEventArgs e) {
            if (favEdit.Visibility == Visibility.Visible) {
                // Cancelling the back press keeps the user on this page and only closes the edit
                // panel.
                e.Cancel = true;
                HideEdit();
            }
        }
    }
}
