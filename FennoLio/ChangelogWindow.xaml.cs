/*
 * Shows a changelog downloaded as JSON, with a clickable list of versions and the selected
 * version's title and change lines. The constructor fixes the language to "cs" or "en" and starts
 * LoadAsync; Refresh runs the same load again. BuildVersionList makes one button per object in the
 * versions array, and each button's Tag carries its JObject back into SelectVersion. Each text is
 * read in the chosen language first, then English, then from the key without a suffix.
 */
using Newtonsoft.Json.Linq;
using FennoLio.Services;
using System;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace FennoLio
{
    public partial class ChangelogWindow : Window
    {
        private readonly string _url;
        private readonly string _lang;
        private JArray _versions = new JArray();

        public ChangelogWindow(string url, string lang)
        {
            InitializeComponent();
            _url = url;
            string current = string.IsNullOrWhiteSpace(lang) ? SettingsService.CurrentLang() : lang;
            // Anything starting with "en" in any case becomes "en", such as "en-US". Every other
            // value, such as "de", falls to "cs".
            _lang = current.StartsWith("en", StringComparison.OrdinalIgnoreCase) ? "en" : "cs";
            ApplyLanguage();
            // The task is not awaited, but LoadAsync catches its own exceptions and shows them in
            // the window.
            _ = LoadAsync();
        }

        private void ApplyLanguage()
        {
            bool cs = _lang == "cs";
            HeaderSubtitle.Text = cs ? "Historie aktualizací" : "Update history";
            VersionsTitle.Text = cs ? "Verze" : "Versions";
            RefreshButton.Content = cs ? "Obnovit" : "Refresh";
            FooterText.Text = cs ? "Kliknutím na verzi zobrazíš detail změn." : "Click a version to display update details.";
        }

        private async Task LoadAsync()
        {
            try
            {
                // A new client is made for each load with a 12 second limit; a timeout or HTTP
                // error lands in the catch below.
                using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(12) };
                string raw = await client.GetStringAsync(_url);
                var json = JObject.Parse(SafeJson(raw));
                // A missing or non-array versions value becomes an empty array, which leads to
                // ShowEmpty.
                _versions = json["versions"] as JArray ?? new JArray();
                BuildVersionList();
                // The first object is selected, as the list skips entries that are not objects.
                if (_versions.OfType<JObject>().FirstOrDefault() is JObject first)
                    SelectVersion(first);
                else
                    ShowEmpty();
            }
            catch (Exception ex)
            {
                SelectedVersion.Text = _lang == "cs" ? "Changelog se nepodařilo načíst" : "Could not load changelog";
                SelectedDate.Text = "";
                // The exception message goes into the title area so the cause of the failure is
                // visible.
                SelectedTitle.Text = ex.Message;
                ChangesList.ItemsSource = Array.Empty<string>();
            }
        }

        private void BuildVersionList()
        {
            // Cleared first so a refresh replaces the buttons rather than adding to them.
            VersionList.Children.Clear();
            foreach (JObject item in _versions.OfType<JObject>())
            {
                string ver = (string)item["version"] ?? "?";
                string date = (string)item["date"] ?? "";
                string title = GetLocalized(item, "title") ?? ver;

                // FindResource throws if VersionButtonStyle is missing. This method runs only from
                // LoadAsync, so that error ends up in its error display.
                var button = new Button
                {
                    Margin = new Thickness(0, 0, 0, 8),
                    Style = (Style)FindResource("VersionButtonStyle"),
                    Tag = item
                };
                var stack = new StackPanel();
                stack.Children.Add(new TextBlock { Text = "v" + ver, Foreground = new SolidColorBrush(Color.FromRgb(255, 176, 0)), FontSize = 15, FontWeight = FontWeights.Bold });
                stack.Children.Add(new TextBlock { Text = date, Foreground = new SolidColorBrush(Color.FromRgb(168, 176, 188)), FontSize = 11 });
                stack.Children.Add(new TextBlock { Text = title, Foreground = Brushes.White, FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 0) });
                button.Content = stack;
                // The handler reads the JObject from Tag at click time.
                button.Click += (_, _) => SelectVersion((JObject)button.Tag);
                VersionList.Children.Add(button);
            }
        }

        private void SelectVersion(JObject item)
        {
            string ver = (string)item["version"] ?? "?";
            string date = (string)item["date"] ?? "";
            SelectedVersion.Text = "Version " + ver;
            SelectedDate.Text = date;
            SelectedTitle.Text = GetLocalized(item, "title") ?? "";
            var changes = GetChanges(item);
            // An empty list is replaced by one placeholder line so the panel is never blank.
            ChangesList.ItemsSource = changes.Count > 0 ? changes : new[] { _lang == "cs" ? "Žádné změny nejsou uvedeny." : "No changes listed." };
        }

        private System.Collections.Generic.List<string> GetChanges(JObject item)
        {
            // The order is the changes_<lang> array, then the changes_en array, then a changelog
            // text block. A present but empty first array returns an empty list without trying the
            // others. For "en" both keys are the same.
            string primary = "changes_" + _lang;
            string other = "changes_en";
            if (item[primary] is JArray a) return a.Select(x => (string)x).Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()).ToList();
            if (item[other] is JArray b) return b.Select(x => (string)x).Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()).ToList();
            string blob = GetLocalized(item, "changelog");
            // The text is split on line breaks and bullet characters, so "- Fixed login\n• New
            // map" gives "Fixed login" and "New map".
            if (!string.IsNullOrWhiteSpace(blob))
                // A "-" only marks a line's start, so hyphens inside an entry stay.
                return blob.Split(new[] { "\r\n", "\n", "•", "◆" }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim().TrimStart('-').Trim()).Where(x => x.Length > 0).ToList();
            return new System.Collections.Generic.List<string>();
        }

        private string GetLocalized(JObject item, string baseKey)
        {
            // For "cs" and "title" this tries title_cs, then title_en, then plain title, and
            // returns null if none exists.
            return (string)item[baseKey + "_" + _lang] ?? (string)item[baseKey + "_en"] ?? (string)item[baseKey];
        }

        private void ShowEmpty()
        {
            SelectedVersion.Text = _lang == "cs" ? "Žádné verze" : "No versions";
            SelectedDate.Text = "";
            SelectedTitle.Text = "";
            ChangesList.ItemsSource = Array.Empty<string>();
        }

        private static string SafeJson(string raw)
        {
            // Blank input becomes an empty object, so the window shows no versions instead of a
            // parse error. A leading byte order mark, zero-width space and whitespace are removed
            // before parsing.
            if (string.IsNullOrWhiteSpace(raw)) return "{}";
            return raw.TrimStart('\uFEFF', '\u200B', '\r', '\n', ' ', '\t');
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
        /// <summary>
        /// LoadAsync handles its own errors, so nothing is thrown out of this async void handler.
        /// </summary>
        private async void Refresh_Click(object sender, RoutedEventArgs e) => await LoadAsync();

    }
}
