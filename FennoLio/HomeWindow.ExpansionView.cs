/*
 * Builds each expansion's panel in code and hands back references to its controls, which the rest
 * of the window uses to drive patch checks, progress, the last-played card, notifications and
 * portal links. UpdateProgress and UpdateAllProgressRefs find those references in _viewRefs by
 * expansion key. CheckUpdatesAndSetButtonAsync starts a scan only when no patch job runs and the
 * client folder passes its check, and it replaces any earlier scan's cancellation source first.
 * Last-played state lives in _lastPlayed and is written as JSON under local application data, and
 * both loading and saving swallow any exception.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using FennoLio.Services;
using Newtonsoft.Json;

namespace FennoLio
{
    public partial class HomeWindow : Window
    {
        /// <summary>
        /// The path is rebuilt on each access and puts last_played.json in a FennoLio folder under
        /// the user's local application data, which SaveLastPlayed creates if it is missing.
        /// </summary>
        private static string LastPlayedFile =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FennoLio", "last_played.json");

        /// <summary>
        /// Builds an expansion view in code: news on the left, addons on the right, status,
        /// progress and the patch buttons below.
        /// </summary>
        private ExpansionViewRefs BuildExpansionView(string expansion)
        {
            // The two star columns split width 3:2, so at 1000 px the news list gets 600 and the
            // addons pane 400; the star row takes the leftover height and the Auto row fits the
            // bottom block.
            var root = new Grid { Margin = new Thickness(16) };
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) });
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // FindResource throws if "NewsItemTemplate" cannot be found, so that template must be
            // reachable from this window before any view is built; an alpha of 160 out of 255
            // leaves the background partly see-through.
            var news = new ListView
            {
                ItemTemplate = (DataTemplate)FindResource("NewsItemTemplate"),
                Background = new SolidColorBrush(Color.FromArgb(160, 18, 20, 26)),
                BorderThickness = new Thickness(0)
            };
            news.MouseDoubleClick += NewsList_MouseDoubleClick;
            // With no row or column set, the list stays in row 0, column 0.
            root.Children.Add(news);

            var addons = new StackPanel();
            var addonsHost = new ScrollViewer
            {
                Content = addons,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Margin = new Thickness(12, 0, 0, 0),
                Background = new SolidColorBrush(Color.FromArgb(160, 18, 20, 26))
            };
            Grid.SetColumn(addonsHost, 1);
            root.Children.Add(addonsHost);

            var bottom = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
            Grid.SetRow(bottom, 1);
            // Spanning both columns lets the status lines, bars and buttons run under both the
            // news and the addons panes.
            Grid.SetColumnSpan(bottom, 2);
            root.Children.Add(bottom);

            var status = new TextBlock { Foreground = Brushes.LightGray };
            var serverStatus = new TextBlock { Foreground = Brushes.Gray, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 4, 0, 0) };
            var bar = new ProgressBar { Height = 10, Minimum = 0, Maximum = 100, Margin = new Thickness(0, 8, 0, 0) };
            // The per-file bar starts collapsed and is left for other code to show.
            var fileBar = new ProgressBar { Height = 4, Minimum = 0, Maximum = 100, Margin = new Thickness(0, 4, 0, 0), Visibility = Visibility.Collapsed };
            var info = new TextBlock { Foreground = Brushes.Orange, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };

            var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
            // The local function closes over buttons, so call order sets the left-to-right order
            // in the horizontal panel, and each button's 8 px right margin spaces them.
            Button AddButton(string text, RoutedEventHandler? click = null, bool visible = true)
            {
                var b = new Button { Content = text, MinWidth = 90, Height = 34, Margin = new Thickness(0, 0, 8, 0), Padding = new Thickness(12, 0, 12, 0) };
                if (click != null) b.Click += click;
                if (!visible) b.Visibility = Visibility.Collapsed;
                buttons.Children.Add(b);
                return b;
            }

            // Play starts with no text and no click handler; SetLauncherButtonState gives it its
            // Update look. Refresh and Search also get no handlers here, so they must be wired
            // through the returned references.
            var play = AddButton("", null);
            play.MinWidth = 160;
            play.Style = (Style)FindResource("V6NewsButton");
            SetLauncherButtonState(play, LauncherState.Update);
            var refresh = AddButton("Refresh");
            var search = AddButton(L("Btn.Search"));
            // Only Pause, Resume and Cancel get handlers here, and all three start collapsed.
            var pause = AddButton("Pause", Pause_Click, visible: false);
            var resume = AddButton("Resume", Resume_Click, visible: false);
            var cancel = AddButton("Cancel", Cancel_Click, visible: false);

            bottom.Children.Add(status);
            bottom.Children.Add(serverStatus);
            bottom.Children.Add(bar);
            bottom.Children.Add(fileBar);
            bottom.Children.Add(info);
            bottom.Children.Add(buttons);

            // The returned object is the only way to reach these controls afterwards; this method
            // stores none of them itself.
            return new ExpansionViewRefs
            {
                Root = root,
                ProgressBar = bar,
                FileProgressBar = fileBar,
                PlayButton = play,
                RefreshButton = refresh,
                SearchButton = search,
                PauseButton = pause,
                ResumeButton = resume,
                CancelButton = cancel,
                NewsList = news,
                AddonsPanel = addons,
                StatusText = status,
                ProgressInfo = info,
                ServerStatus = serverStatus
            };
        }

        /// <summary>
        /// quick becomes forceRefresh: !quick, so quick = true asks for a lighter check and quick =
        /// false forces a full refresh.
        /// </summary>
        private async Task CheckUpdatesAndSetButtonAsync(string expansion, Button playBtn, ProgressBar bar, TextBlock info, Button searchBtn, bool quick)
        {
            // A running patch job owns the button and the bars.
            if (IsPatchRunning(expansion)) return;

            var clientPath = FennoLio.Services.ConfigService.GetPath(expansion);
            // When the client folder fails the check, the button switches to Install and no scan
            // starts.
            if (!ClientLooksOk(expansion, clientPath))
            {
                SetLauncherButtonState(playBtn, LauncherState.Install);
                UpdateSearchVisibility(expansion);
                return;
            }

            // The previous scan is cancelled before the new source is stored in _scanCts, so each
            // expansion has at most one live scan, and the token lets a later call stop this one.
            CancelBackgroundScan(expansion);
            var cts = new CancellationTokenSource();
            _scanCts[expansion] = cts;
            await ScanPatchStatusAsync(expansion, clientPath, info, bar, playBtn, forceRefresh: !quick, cts.Token);
        }

        private void RebuildTopNav()
        {
            // Only the home and mop icons are handled; any other selection dims both to 0.5.
            LogoHome.Opacity = SelectedExpansion == "home" ? 1.0 : 0.5;
            IconMop.Opacity = SelectedExpansion == "mop" ? 1.0 : 0.5;
        }

        private void UpdateProgress(string label)
        {
            // Only the selected expansion's info text changes, and a null label is shown as an
            // empty string.
            if (_viewRefs.TryGetValue(SelectedExpansion, out var refs))
                SetInfoWithLimiter(label ?? "", refs.ProgressInfo);
        }

        /// <summary>
        /// Unlike UpdateProgress, this targets the given expansion and sets only the per-file bar.
        /// </summary>
        private void UpdateAllProgressRefs(string expansion, double pct)
        {
            if (_viewRefs.TryGetValue(expansion, out var refs))
                refs.FileProgressBar.Value = pct;
        }

        private void ShowNotification(int count)
        {
            // The count is shown as given, zero included, and the badge is made visible either
            // way.
            NotifBadgeText.Text = count.ToString();
            NotifBadge.Visibility = Visibility.Visible;
        }

        private void HideNotification() => NotifBadge.Visibility = Visibility.Collapsed;

        private static LastPlayed? LoadLastPlayed()
        {
            try
            {
                // A missing file, an unreadable file or bad JSON all give null, which callers
                // treat as having no last-played record.
                return File.Exists(LastPlayedFile) ? JsonConvert.DeserializeObject<LastPlayed>(File.ReadAllText(LastPlayedFile)) : null;
            }
            catch { return null; }
        }

        private void SaveLastPlayed(string expansion)
        {
            // The in-memory record is set before the write, so the continue card can show it even
            // if saving fails.
            _lastPlayed = new LastPlayed { Expansion = expansion, WhenUtc = DateTime.UtcNow };
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LastPlayedFile)!);
                File.WriteAllText(LastPlayedFile, JsonConvert.SerializeObject(_lastPlayed, Formatting.Indented));
            }
            catch { /* ignore I/O errors */ }
        }

        private void RefreshContinueCardUI()
        {
            // The card shows only when a record exists and its expansion is still a key in
            // _expansions; otherwise it is hidden.
            if (_lastPlayed != null && _expansions.TryGetValue(_lastPlayed.Expansion, out var cfg))
            {
                ContinueTitleText.Text = cfg.Title;
                // Tag carries the expansion code for the continue button's click handler.
                ContinuePlayBtn.Tag = cfg.Code;
                ContinueCard.Visibility = Visibility.Visible;
            }
            else
            {
                ContinueCard.Visibility = Visibility.Collapsed;
            }
        }

        private static void ClearGameCache(string expansion, string clientPath)
        {
            DeleteDirectorySafe(Path.Combine(clientPath, "Cache"));
        }

        private void Settings_Click(object sender, RoutedEventArgs e)
        {
            var win = new SettingsWindow { Owner = this };
            // Language is applied before the labels are refreshed, so RefreshUILabels sees the new
            // language; the limiter is set last.
            win.Saved += (lang, limiterKbps) =>
            {
                SetCurrentLang(lang);
                RefreshUILabels();
                PatchService.SetLimiter(limiterKbps);
            };
            win.OpenDiagnosticsRequested += OpenDiagnostics;
            // ShowDialog blocks until the settings window closes.
            win.ShowDialog();
        }

        private async void Notifications_Click(object sender, RoutedEventArgs e)
        {
            // Rows are copied from _lastNotifications before the modal dialog opens.
            var rows = _lastNotifications
                .Select(n => new NotificationsDialog.NotificationRow { Id = n.Id, Title = n.Title, Message = n.Message, Url = n.Url, Read = n.Read })
                .ToList();
            new NotificationsDialog(rows, _session.Token, SettingsService.CurrentLang()) { Owner = this }.ShowDialog();
            // Notifications are fetched again once the modal dialog has closed.
            await RefreshNotifications();
        }

        // The home panel counts as mop for the portal links.
        private string LinkExpansion => SelectedExpansion == "home" ? "mop" : SelectedExpansion;

        private void Support_Click(object sender, RoutedEventArgs e) => WebLinks.OpenSupport(_session.Token);

        /// <summary>
        /// Donate and Account pass LinkExpansion, so the home panel opens the mop pages.
        /// </summary>
        private void Donate_Click(object sender, RoutedEventArgs e) => WebLinks.OpenDonate(_session.Token, LinkExpansion);

        private void Account_Click(object sender, RoutedEventArgs e) => WebLinks.OpenManager(_session.Token, LinkExpansion);

        public class ServerStatusResponse
        {
            /// <summary>
            /// Plain settable properties with no initializers, so Maintenance, Restart and Event
            /// stay null unless assigned.
            /// </summary>
            public bool Success { get; set; }
            public string Expansion { get; set; }
            public string Name { get; set; }
            public string Realmlist { get; set; }
            public string Status { get; set; }
            public bool Auth_online { get; set; }
            public bool World_online { get; set; }
            public int Players_online { get; set; }

            public MaintenanceInfo Maintenance { get; set; }
            public RestartInfo Restart { get; set; }
            public EventInfo Event { get; set; }
        }

        public partial class EventInfo
        {
            public string Starts_at { get; set; }
            public int Players_current { get; set; }
            public int Players_max { get; set; }
            public int Players_missing { get; set; }
            /// <summary>
            /// Nullable, so a missing value stays null instead of reading as 0.
            /// </summary>
            public double? Seconds_remaining { get; set; }
            public string Url { get; set; }
        }
    }
}
