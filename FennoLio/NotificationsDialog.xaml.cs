/*
 * Lists notifications passed in by the caller and lets the user read, delete or open each one,
 * with texts in Czech or English. Opening a row fills the detail panel and, the first time, asks
 * the server to mark it read. Deleting asks for confirmation, removes the row on the server and
 * then from the caller's list _items. _selected ties the open detail to the Delete and website
 * buttons and is cleared whenever the detail closes. Requests carry _ticket as a bearer token and
 * are skipped when it is blank or the row Id is not positive.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;

namespace FennoLio
{
    public partial class NotificationsDialog : Window
    {
        /// <summary>
        /// Plain row model with no change notification, which is why the dialog calls Items.Refresh
        /// after changing Read or OpenText.
        /// </summary>
        public sealed class NotificationRow
        {
            public int Id { get; set; }
            public string Title { get; set; } = "";
            public string Message { get; set; } = "";
            public string Url { get; set; }
            public bool Read { get; set; }
            public string OpenText { get; set; } = "Open";
        }

        private readonly string _ticket;
        private readonly string _lang;
        private readonly List<NotificationRow> _items;
        private NotificationRow _selected;

        public NotificationsDialog(List<NotificationRow> items, string ticket, string lang = "en")
        {
            InitializeComponent();
            _ticket = ticket ?? "";
            // Any language code starting with "cs", such as "cs-CZ", selects Czech. Everything
            // else, null included, falls back to English.
            _lang = (lang ?? "en").StartsWith("cs", StringComparison.OrdinalIgnoreCase) ? "cs" : "en";
            _items = items ?? new List<NotificationRow>();

            ApplyLanguage();
            RefreshList();
        }

        private void ApplyLanguage()
        {
            bool cs = _lang == "cs";
            HeaderTitle.Text = cs ? "Notifikace" : "Notifications";
            HeaderSubtitle.Text = cs ? "Aktuality Emberfall Realm" : "Emberfall Realm updates";
            EmptyTitle.Text = cs ? "Žádné notifikace" : "No notifications";
            EmptyText.Text = cs ? "Zatím nemáš žádné nové zprávy." : "You are all caught up.";
            DetailPlaceholderTitle.Text = cs ? "Vyber notifikaci" : "Select a notification";
            DetailPlaceholderText.Text = cs ? "Klikni na Otevřít a přečti si celý obsah přímo v launcheru." : "Click Open to read the full message directly in the launcher.";
            OpenWebButton.Content = cs ? "Otevřít na webu" : "Open on website";
            DeleteButton.Content = cs ? "Smazat" : "Delete";
            BackButton.Content = cs ? "Zpět na seznam" : "Back to list";
            FooterText.Text = cs ? "Přečtení a smazání se synchronizuje s webovým dashboardem." : "Read and delete status is synchronized with the web dashboard.";
            // OpenText is stored on each row so the item template can bind to it. Refresh redraws
            // the rows that already exist.
            foreach (var item in _items)
                item.OpenText = cs ? "Otevřít" : "Open";
            NotificationsList.Items.Refresh();
        }

        private void RefreshList()
        {
            // Clearing ItemsSource first makes the list reread _items after a removal, since
            // assigning the same list instance again would not count as a change.
            NotificationsList.ItemsSource = null;
            NotificationsList.ItemsSource = _items;
            EmptyPanel.Visibility = _items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            ListPanel.Visibility = _items.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
            if (_items.Count == 0)
            {
                _selected = null;
                DetailPanel.Visibility = Visibility.Collapsed;
                DetailPlaceholder.Visibility = Visibility.Visible;
            }
        }

        private async void Open_Click(object sender, RoutedEventArgs e)
        {
            // The clicked button's DataContext is the row from the item template. Clicks from
            // anything else are ignored.
            if ((sender as FrameworkElement)?.DataContext is not NotificationRow row)
                return;
            _selected = row;
            DetailTitle.Text = string.IsNullOrWhiteSpace(row.Title) ? (_lang == "cs" ? "Notifikace" : "Notification") : row.Title;
            DetailMessage.Text = string.IsNullOrWhiteSpace(row.Message) ? (_lang == "cs" ? "Tato notifikace nemá další text." : "This notification has no additional message.") : row.Message;
            OpenWebButton.Visibility = string.IsNullOrWhiteSpace(row.Url) ? Visibility.Collapsed : Visibility.Visible;
            DetailPlaceholder.Visibility = Visibility.Collapsed;
            DetailPanel.Visibility = Visibility.Visible;

            // The detail is shown before the server call is awaited. MarkReadAsync swallows its
            // own errors, so the row is marked read locally afterwards in every case.
            if (!row.Read)
            {
                await MarkReadAsync(row);
                row.Read = true;
                NotificationsList.Items.Refresh();
            }
        }

        private async System.Threading.Tasks.Task MarkReadAsync(NotificationRow row)
        {
            // Rows without a positive Id are never sent, and nothing is sent when the token is
            // missing. The empty body means only the Id in the path identifies the notification.
            if (row.Id <= 0 || string.IsNullOrWhiteSpace(_ticket))
                return;

            try
            {
                using var http = CreateClient();
                await http.PostAsync($"https://emberfall.example/api/launcher/notifications/read/{row.Id}", new StringContent(""));
            }
            catch { }
        }

        private async void Delete_Click(object sender, RoutedEventArgs e)
        {
            if (_selected == null)
                return;

            bool cs = _lang == "cs";
            var result = MessageBox.Show(
                cs ? "Opravdu chceš tuto notifikaci smazat?" : "Do you really want to delete this notification?",
                cs ? "Smazat notifikaci" : "Delete notification",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            if (result != MessageBoxResult.Yes)
                return;

            // Rows with a non-positive Id, or any row when no token is set, are removed locally
            // without a server call. A non-success status throws in EnsureSuccessStatusCode and
            // lands in the catch.
            if (_selected.Id > 0 && !string.IsNullOrWhiteSpace(_ticket))
            {
                try
                {
                    using var http = CreateClient();
                    var response = await http.DeleteAsync($"https://emberfall.example/api/launcher/notifications/{_selected.Id}");
                    response.EnsureSuccessStatusCode();
                }
                catch
                {
                    // The notification stays in the list, and the user is told why.
                    MessageBox.Show(
                        cs ? "Notifikaci se nepodařilo smazat." : "The notification could not be deleted.",
                        cs ? "Smazat notifikaci" : "Delete notification",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }
            }

            // Reached only after a successful server delete or for a local-only row. Removal uses
            // reference equality, since NotificationRow does not override Equals.
            _items.Remove(_selected);
            _selected = null;
            DetailPanel.Visibility = Visibility.Collapsed;
            DetailPlaceholder.Visibility = Visibility.Visible;
            RefreshList();
        }

        private void OpenWeb_Click(object sender, RoutedEventArgs e)
        {
            if (_selected == null || string.IsNullOrWhiteSpace(_selected.Url))
                return;
            // Only absolute http or https addresses are handed to the shell, so a malformed link
            // or any other scheme does nothing.
            if (!Uri.TryCreate(_selected.Url, UriKind.Absolute, out var uri)
                || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
                return;
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = _selected.Url,
                    UseShellExecute = true
                });
            }
            catch { }
        }

        private void Back_Click(object sender, RoutedEventArgs e)
        {
            DetailPanel.Visibility = Visibility.Collapsed;
            DetailPlaceholder.Visibility = Visibility.Visible;
            // Clearing the selection makes Delete and the website button do nothing until another
            // row is opened.
            _selected = null;
        }

        private HttpClient CreateClient()
        {
            // Creates a new client per request, which the caller disposes with using. The timeout
            // limits each call to 12 seconds.
            var http = new HttpClient { Timeout = TimeSpan.FromSeconds(12) };
            http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _ticket);
            return http;
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
