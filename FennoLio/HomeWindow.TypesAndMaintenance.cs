/*
 * Nested data types and static helpers for the home window: version lookup, text rendering with
 * fixed-width digits, removal of stale patch archives, and the display of server restart,
 * maintenance and event status. The local and remote version helpers both pass raw text through
 * ExtractSemver, so the two results come out in the same dotted form. TryRenderStatusFallbackAsync
 * fetches status JSON itself and writes restart and maintenance text straight into a TextBlock.
 * The countdown starters keep their DispatcherTimer in the target TextBlock's Tag, so a later call
 * stops the earlier timer first. Methods that touch controls or create a DispatcherTimer must run
 * on the window's UI thread.
 */
using System;
using System.Windows;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Security.Cryptography;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Documents;
using System.Windows.Threading;
using MessageBox = System.Windows.MessageBox;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using System.Text.RegularExpressions;
using FennoLio.Services;
using Newtonsoft.Json.Linq;

namespace FennoLio
{
    public partial class HomeWindow : Window
    {
        /// <summary>
        /// Mutable holder for one notification; unlike the init-only types below, Read can be
        /// changed after the item is created.
        /// </summary>
        private sealed class NotificationItem
        {
            public int Id { get; set; }
            public bool Read { get; set; }
            public string Title { get; set; } = "";
            public string Message { get; set; } = "";
            public string Url { get; set; } = "";
        }

        /// <summary>
        /// Positional record, so two states with the same Visible and Paused flags compare equal.
        /// </summary>
        private sealed record PatchUiState(bool Visible, bool Paused);
        /// <summary>
        /// Init-only, so an item is fixed once built; Title is the only member that is never null.
        /// </summary>
        public sealed class NewsItem
        {
            public string Title { get; init; } = "";
            public string? Excerpt { get; init; }
            public string? Url { get; init; }
            public string? PublishedAt { get; init; }
            public BitmapImage? Image { get; init; }
            public string? Article { get; init; }
        }

        /// <summary>
        /// Keyed by expansion code, and the key repeats the Code value inside, so a lookup by Code
        /// relies on both staying the same.
        /// </summary>
        private static readonly Dictionary<string, ExpansionConfig> _expansions = new()
        {
            ["mop"] = new ExpansionConfig
            {
                Code = "mop",
                Title = "NorreZo (5.4.8)",
                RootName = "NorreZo",
                ManifestUrl = "https://game-portal.example/launcher_mop/patchlist.txt",
                AddonsJsonUrl = "https://game-portal.example/launcher_mop/addons.json",
                ExeRel = "Wow.exe"
            }
        };

        /// <summary>
        /// RemoveObsoletePatches tests the same two prefixes with its own literals rather than
        /// reading this array, so a new prefix has to be added in both places.
        /// </summary>
        private static readonly string[] PatchPrefixes = {
            "patch",
            "wow-update"
        };
        /// <summary>
        /// Static, so it is shared by every HomeWindow instance; it starts as "cs".
        /// </summary>
        private static string _currentLang = "cs";
        private static readonly string RemoteChangelogUrl = "https://game-portal.example/launcher_update/changelog.json";
        /// <summary>
        /// Plain-text file; only the first dotted version found in it is used, through
        /// ExtractSemver.
        /// </summary>
        private static readonly string RemoteVersionUrl = "https://game-portal.example/launcher_update/version.txt";

        /// <summary>
        /// Event handlers must be async void; the awaited method catches its own exceptions, so
        /// none escape here.
        /// </summary>
        private async void VersionLabel_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            await ShowLauncherVersionHistoryAsync();
        }

        /// <summary>
        /// Runs synchronously and returns a completed task, because ShowDialog blocks until the
        /// changelog window closes. The language is reduced to two values: any setting starting
        /// with "en" (for example "en-US") becomes "en", and every other value, including "de",
        /// becomes "cs".
        /// </summary>
        private Task ShowLauncherVersionHistoryAsync()
        {
            string lang = SettingsService.CurrentLang();
            lang = lang.StartsWith("en", StringComparison.OrdinalIgnoreCase) ? "en" : "cs";

            try
            {
                // Owner makes the dialog an owned window of the home window, so it stays above it
                // while open.
                ChangelogWindow win = new ChangelogWindow(RemoteChangelogUrl, lang)
                {
                    Owner = this
                };

                win.ShowDialog();
            }
            catch (Exception ex)
            {
                // The message is picked from the same two-value language, with the exception text
                // on the next line.
                MessageBox.Show(
                    (lang == "cs"
                        ? "Historii aktualizací se nepodařilo otevřít."
                        : "Could not open launcher update history.")
                    + Environment.NewLine
                    + ex.Message,
                    "FennoLio",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }

            return Task.CompletedTask;
        }

        private static string GetLocalVersion()
        {
            try
            {
                var exePath = System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName;
                if (!string.IsNullOrWhiteSpace(exePath))
                {
                    var fv = System.Diagnostics.FileVersionInfo.GetVersionInfo(exePath);
                    var raw = fv?.FileVersion ?? "";
                    var v = ExtractSemver(raw);
                    if (!string.IsNullOrWhiteSpace(v)) return v;
                }
            }
            catch { }

            return "1.0.0.0";
        }

        /// <summary>
        /// Creates its own HttpClient for each call with a 5 second timeout. Network errors,
        /// timeouts and non-success responses throw from GetStringAsync and come back as null, as
        /// does a body with no version in it; for example "v1.4.2\n" gives "1.4.2".
        /// </summary>
        private static async System.Threading.Tasks.Task<string?> GetRemoteVersionAsync()
        {
            try
            {
                using var http = new System.Net.Http.HttpClient();
                http.Timeout = TimeSpan.FromSeconds(5);

                var raw = (await http.GetStringAsync(RemoteVersionUrl)).Trim();
                var v = ExtractSemver(raw);

                return string.IsNullOrWhiteSpace(v) ? null : v;
            }
            catch { return null; }
        }
        /// <summary>
        /// Three or four dot-separated digit groups between word boundaries; "1.2" does not match,
        /// "build 2.0.15 beta" gives "2.0.15".
        /// </summary>
        [GeneratedRegex(@"\b\d+\.\d+\.\d+(?:\.\d+)?\b")]
        private static partial Regex SemverRegex();

        /// <summary>
        /// Returns "" rather than null for blank input or no match, so callers only need an
        /// IsNullOrWhiteSpace check.
        /// </summary>
        private static string ExtractSemver(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return "";

            var m = SemverRegex().Match(s);
            if (!m.Success) return "";

            return m.Value;
        }

        /// <summary>
        /// Clears the inlines and rebuilds them: the base text in orange, then a white semibold
        /// limit suffix only when the limiter is switched on with a positive value. If reading the
        /// settings throws, the defaults mean "unlimited", so no suffix is shown. With a 500 limit
        /// the result is baseText, a space Run, then " (Limit …)" built from
        /// FormatLimiterForUi(500), which leaves two spaces before the parenthesis.
        /// </summary>
        private static void SetInfoWithLimiter(string baseText, TextBlock info)
        {
            int limiter = 0;
            bool unlimited = true;
            try { var l = SettingsService.GetLimiter(); unlimited = l.unlimited; limiter = l.limiterKbps; } catch { }
            string lim = (!unlimited && limiter > 0) ? (" (Limit " + FormatLimiterForUi(limiter) + ")") : "";
            info.Inlines.Clear();
            AppendWithMonospaceDigits(info, baseText, Brushes.Orange);
            if (!string.IsNullOrEmpty(lim)) { info.Inlines.Add(new Run(" ")); AppendWithMonospaceDigits(info, lim, Brushes.White, true); }
        }

/// <summary>
/// Matches runs of digits, dots, commas and colons; a delimiter on its own counts too, so in
/// "Speed: 5" the ":" becomes its own match.
/// </summary>
[GeneratedRegex(@"[\d\.,:]+", RegexOptions.Compiled)]
        private static partial Regex DigitsAndDelimitersRegex();

        /// <summary>
        /// Appends alternating runs and does not clear first, so callers that replace content must
        /// clear Inlines themselves. Matched digit groups use Consolas, so their width stays the
        /// same while the numbers change; the text between them keeps the inherited font. For "12.5
        /// MB/s" this adds "12.5" in Consolas, then " MB/s". Empty text adds nothing.
        /// </summary>
        internal static void AppendWithMonospaceDigits(TextBlock tb, string text, Brush color, bool bold = false)
        {
            var matches = DigitsAndDelimitersRegex().Matches(text);
            int lastIndex = 0;

            foreach (Match match in matches)
            {
                // Plain text between the end of the previous match and the start of this one; it
                // is skipped when two matches touch or the text starts with a match.
                if (match.Index > lastIndex)
                {
                    var normalRun = new Run(text.Substring(lastIndex, match.Index - lastIndex))
                    {
                        Foreground = color,
                        FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal
                    };
                    tb.Inlines.Add(normalRun);
                }

                var digitRun = new Run(match.Value)
                {
                    Foreground = color,
                    FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
                    FontFamily = new FontFamily("Consolas")
                };
                tb.Inlines.Add(digitRun);

                // Moves past the match so the next gap, or the tail, starts right after it.
                lastIndex = match.Index + match.Length;
            }

            // Adds the text after the last match, or the whole string when nothing matched.
            if (lastIndex < text.Length)
            {
                var tailRun = new Run(text.Substring(lastIndex))
                {
                    Foreground = color,
                    FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal
                };
                tb.Inlines.Add(tailRun);
            }
        }
        /// <summary>
        /// The assignment expression returns the new value, so callers get WindowState.Minimized.
        /// </summary>
        private System.Windows.WindowState MinimizeWindow() => WindowState = WindowState.Minimized;

        /// <summary>
        /// Deletes top-level .mpq files in dir whose lowercase name starts with "patch" or
        /// "wow-update" and is not in allowed. Because the name is lowered before the lookup,
        /// allowed must hold lowercase names unless its own comparer ignores case. A file that
        /// cannot be deleted is skipped without a message, and a missing directory does nothing.
        /// </summary>
        private static void RemoveObsoletePatches(string dir, TextBlock info, ICollection<string> allowed)
        {
            if (!Directory.Exists(dir)) return;
            foreach (var file in Directory.EnumerateFiles(dir, "*.mpq", SearchOption.TopDirectoryOnly))
            {
                var name = System.IO.Path.GetFileName(file).ToLowerInvariant();
                // Keeps only names that end exactly in ".mpq" after lowering, whatever the
                // enumeration pattern returned.
                if (!name.EndsWith(".mpq")) continue;
                if (!(name.StartsWith("patch") || name.StartsWith("wow-update"))) continue;
                if (allowed.Contains(name)) continue;
                try { File.Delete(file); Ui(info, Lf("Patch.RemovedObsolete", name)); } catch { }
            }
        }

        private sealed class AddonItem
        {
            public string Name { get; init; } = "";
            /// <summary>
            /// Nullable, but defaults to "" when not set.
            /// </summary>
            public string? Version { get; init; } = "";
            public string? Notes { get; init; }
            public string? DownloadUrl { get; init; }
            public string? FolderHint { get; init; }
            public string? InstallHint { get; init; }
            /// <summary>
            /// Last segment of InstallHint after trailing slashes are trimmed:
            /// "Interface/AddOns/Foo/" gives "Foo". A blank hint gives Name, but a hint made only
            /// of slashes trims to "" and gives "", not Name.
            /// </summary>
            public string? ExpectedFolderName
            {
                get
                {
                    if (string.IsNullOrWhiteSpace(InstallHint)) return Name;
                    var trimmed = InstallHint.TrimEnd('\\', '/');
                    var parts = trimmed.Split(new[] { '/', '\\' });
                    return parts.LastOrDefault() ?? Name;
                }
            }

        }

        // ---------- Cache for fast scan ----------
        private sealed class ScanCacheRecord
        {
            /// <summary>
            /// Timestamp kept in UTC; every property is settable and starts empty or zero, with
            /// Missing at 0.
            /// </summary>
            public DateTime LastCheckUtc { get; set; }
            public string ClientPath { get; set; } = "";
            public string ManifestTag { get; set; } = "";
            public string Fingerprint { get; set; } = "";
            public int Missing { get; set; } = 0;
        }

        // ---------- Last played record ----------
        private sealed class LastPlayed { public string Expansion { get; set; } = ""; public DateTime WhenUtc { get; set; } }

        /// <summary>
        /// Control references for one expansion's view; every one is nullable and init-only, so
        /// users must null-check each control they touch.
        /// </summary>
        private sealed class ExpansionViewRefs
        {
            public Grid? Root { get; init; }
            public ProgressBar? ProgressBar { get; init; }
            public ProgressBar? FileProgressBar { get; init; }
            public Button? PlayButton { get; init; }
            public Button? RefreshButton { get; init; }
            public Button? SearchButton { get; init; }
            public Button? PauseButton { get; init; }
            public Button? ResumeButton { get; init; }
            public Button? CancelButton { get; init; }
            public ListView? NewsList { get; init; }
            public StackPanel? AddonsPanel { get; init; }
            public TextBlock? StatusText { get; init; }
            public TextBlock? ProgressInfo { get; init; }
            public TextBlock? ServerStatus { get; init; }
        }
        /// <summary>
        /// Property names keep underscores, matching snake_case keys such as ends_at that the
        /// fallback path reads. If no value is given, login and play are allowed and the required
        /// GM level is 1.
        /// </summary>
        public class MaintenanceInfo
        {
            public bool Enabled { get; set; }
            public string? Mode { get; set; }
            public string? Mode_label { get; set; }
            public string? Title { get; set; }
            public string? Message { get; set; }
            public bool Login_allowed { get; set; } = true;
            public bool Play_allowed { get; set; } = true;
            public int Required_gm_level { get; set; } = 1;
            public bool Security_locked { get; set; }
            public string? Ends_at { get; set; }
        }

        /// <summary>
        /// Restart phase can come as State or Status; the fallback path reads "state" first and
        /// then "status". Reason has a neutral, a Czech and an English variant.
        /// </summary>
        public class RestartInfo
        {
            public bool Active { get; set; }
            public string? State { get; set; }
            public string? Status { get; set; }
            public string? Scheduled_for { get; set; }
            public double? Seconds_remaining { get; set; }
            public string? Reason { get; set; }
            public string? Reason_cs { get; set; }
            public string? Reason_en { get; set; }
            public bool Login_locked { get; set; }
        }

        public partial class EventInfo
        {
            /// <summary>
            /// Titles come in Czech and English; UpdateEventCard picks one by language and falls
            /// back to the other.
            /// </summary>
            public bool Active { get; set; }
            public int Id { get; set; }
            public string? Status { get; set; }
            public string? Title_cs { get; set; }
            public string? Title_en { get; set; }
            public string? Eventer { get; set; }
        }

        /// <summary>
        /// Fetches status directly and writes it into target; returns true only after target has
        /// been written, and false on a non-success response, on success being false or missing, or
        /// on any exception such as a timeout or bad JSON. Restart lines come before maintenance
        /// lines, and the text is gold whenever a restart is active, otherwise orange.
        /// </summary>
        private static async Task<bool> TryRenderStatusFallbackAsync(string expansion, TextBlock target)
        {
            try
            {
                using var client = new HttpClient();
                client.Timeout = TimeSpan.FromSeconds(12);
                using var request = new HttpRequestMessage(HttpMethod.Get,
                    $"https://game-portal.example/api/launcher/status/{expansion}?fallback={DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}");
                // The timestamp query value and these no-cache headers together keep an
                // intermediate cache from returning an old status.
                request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true };
                using var response = await client.SendAsync(request);
                if (!response.IsSuccessStatusCode) return false;
                // Dates stay as sent, so "scheduled_for" keeps its ISO text and offset.
                var json = Newtonsoft.Json.JsonConvert.DeserializeObject<JObject>(await response.Content.ReadAsStringAsync(),
                    new Newtonsoft.Json.JsonSerializerSettings { DateParseHandling = Newtonsoft.Json.DateParseHandling.None })!;
                // A missing or null "success" counts as failure.
                if (!(json.Value<bool?>("success") ?? false)) return false;
                var restartObj = json["restart"] as JObject;
                var maintenanceObj = json["maintenance"] as JObject;
                var parts = new List<string>();
                if (restartObj != null && (restartObj.Value<bool?>("active") ?? false))
                {
                    // Falls back from "state" to "status" to "scheduled", lowered so the later
                    // comparisons ignore case.
                    var state = (restartObj.Value<string>("state") ?? restartObj.Value<string>("status") ?? "scheduled").ToLowerInvariant();
                    var scheduledFor = restartObj.Value<string>("scheduled_for");
                    // Only exactly "cs" picks the Czech reason, and anything else picks English;
                    // both fall back to the neutral "reason" and then to empty.
                    var reasonSource = SettingsService.CurrentLang() == "cs"
                        ? (restartObj.Value<string>("reason_cs") ?? restartObj.Value<string>("reason") ?? string.Empty)
                        : (restartObj.Value<string>("reason_en") ?? restartObj.Value<string>("reason") ?? string.Empty);
                    // A scheduled restart with a date that parses shows a countdown: 90 seconds
                    // ahead gives FormatRemaining "0d 00:01:30". A time already passed shows the
                    // restarting text instead.
                    if (state == "scheduled" && DateTimeOffset.TryParse(scheduledFor, out var restartAt))
                    {
                        var remaining = restartAt - DateTimeOffset.Now;
                        parts.Add(remaining.TotalSeconds > 0 ? Lf("Restart.In", FormatRemaining(remaining)) : L("Restart.Restarting"));
                    }
                    else
                    {
                        // Any other state, or a date that does not parse, shows the locking text
                        // for "locking" and the restarting text otherwise.
                        parts.Add(state == "locking" ? L("Restart.Locking") : L("Restart.Restarting"));
                    }

                    if (!string.IsNullOrWhiteSpace(reasonSource))
                        parts.Add(reasonSource);
                }

                if (maintenanceObj != null && (maintenanceObj.Value<bool?>("enabled") ?? false))
                {
                    // Unlike BuildMaintenanceLabel, this ignores any mode label from the server
                    // and maps the lowered mode; unknown or missing modes give the generic label.
                    var mode = (maintenanceObj.Value<string>("mode") ?? "maintenance").ToLowerInvariant();
                    var label = mode switch
                    {
                        "website" => L("Maintenance.Website"),
                        "server" => L("Maintenance.Server"),
                        "full" => L("Maintenance.Full"),
                        _ => L("Maintenance.Generic")
                    };
                    parts.Add(label);
                    // An end time that has passed is clamped to zero, showing "0d 00:00:00".
                    if (DateTimeOffset.TryParse(maintenanceObj.Value<string>("ends_at"), out var endsAt))
                    {
                        var left = endsAt - DateTimeOffset.Now;
                        parts.Add(Lf("Maintenance.EndsIn", FormatRemaining(left > TimeSpan.Zero ? left : TimeSpan.Zero)));
                    }
                }

                // With no active restart or maintenance, shows plain status: "online" green,
                // "offline" red, and anything else, including a missing value, gray.
                if (parts.Count == 0)
                {
                    var statusText = (json.Value<string>("status") ?? "unknown").ToLowerInvariant();
                    target.Text = statusText == "online" ? L("Status.Online") : statusText == "offline" ? L("Status.Offline") : L("Status.Unknown");
                    target.Foreground = statusText == "online" ? Brushes.LightGreen : statusText == "offline" ? Brushes.Red : Brushes.Gray;
                }
                else
                {
                    target.Text = string.Join("\n", parts);
                    // Gold wins whenever a restart is active, even if maintenance lines follow it.
                    target.Foreground = restartObj != null && (restartObj.Value<bool?>("active") ?? false) ? Brushes.Gold : Brushes.Orange;
                }

                target.TextWrapping = TextWrapping.Wrap;
                target.TextAlignment = TextAlignment.Center;
                // Wrapped and centered with a width cap so several lines stay inside the status
                // area.
                target.MaxWidth = 360;
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Shows a per-second countdown to restartAt with the reason on a second line. The first
        /// update runs right away, so the text is correct before the first tick.
        /// </summary>
        private static void StartCombinedRestartTimer(TextBlock target, DateTimeOffset restartAt, string reason, MaintenanceInfo maintenance)
        {
            // Target's Tag holds at most one timer; StartMaintenanceTimer uses the same slot, so
            // starting either one stops whichever was running before.
            if (target.Tag is DispatcherTimer oldTimer) oldTimer.Stop();

            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            void UpdateText()
            {
                var remaining = restartAt - DateTimeOffset.Now;
                // At or after the restart time, shows two fixed lines and stops its own timer.
                if (remaining <= TimeSpan.Zero)
                {
                    target.Text = $"{L("Restart.Restarting")}\n{L("Restart.ReloadNow")}";
                    target.Foreground = Brushes.Gold;
                    timer.Stop();
                    return;
                }

                target.Text = $"{Lf("Restart.In", FormatRemaining(remaining))}\n{reason}";
                target.Foreground = Brushes.Gold;
            }
            timer.Tick += (_, __) => UpdateText();
            target.Tag = timer;
            timer.Start();
            UpdateText();
        }
        /// <summary>
        /// Stops the previous countdown first, so a null or inactive event hides the card with no
        /// timer left running. Does nothing if either card control is missing.
        /// </summary>
        private void UpdateEventCard(EventInfo? info)
        {
            if (_eventCard == null || _eventCardText == null) return;
            _eventCountdownTimer?.Stop();
            if (info?.Active != true) { _eventCard.Visibility = Visibility.Collapsed; return; }

            _eventCard.Visibility = Visibility.Visible;
            string lang = SettingsService.CurrentLang();
            // Czech setting prefers the Czech title, any other prefers English; each falls back to
            // the other, then to "Event".
            string title = lang == "cs" ? (info.Title_cs ?? info.Title_en ?? "Event") : (info.Title_en ?? info.Title_cs ?? "Event");

            void UpdateText()
            {
                // Eventer falls back to "EU/US" when it is null.
                _eventCardText.Text = $"{title} floor • {info.Eventer ?? "EU/US"}";
            }
            UpdateText();
            _eventCountdownTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _eventCountdownTimer.Tick += (_, __) => UpdateText();
            _eventCountdownTimer.Start();
        }

        /// <summary>
        /// Days, then zero-padded hours, minutes and seconds: 1 day 2 h 3 min 4 s gives "1d
        /// 02:03:04". A negative span would print negative parts, so every caller here first clamps
        /// to zero or checks that the span is positive.
        /// </summary>
        private static string FormatRemaining(TimeSpan remaining)
            => $"{remaining.Days}d {remaining.Hours:D2}:{remaining.Minutes:D2}:{remaining.Seconds:D2}";

        /// <summary>
        /// Empty for null or disabled maintenance; otherwise the label, plus an end line when
        /// Ends_at parses, clamped at zero after the end.
        /// </summary>
        private static string BuildMaintenanceStatusText(MaintenanceInfo maintenance)
        {
            if (maintenance?.Enabled != true) return string.Empty;
            var label = BuildMaintenanceLabel(maintenance);
            if (!string.IsNullOrWhiteSpace(maintenance.Ends_at) && DateTimeOffset.TryParse(maintenance.Ends_at, out var endTime))
            {
                var remaining = endTime - DateTimeOffset.Now;
                return $"{label}\n{Lf("Maintenance.EndsIn", FormatRemaining(remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero))}";
            }
            return label;
        }

        /// <summary>
        /// Unlike the restart timer, this one keeps running after the end time and from then on
        /// shows only the label.
        /// </summary>
        private static void StartMaintenanceTimer(TextBlock target, string label, DateTimeOffset endTime)
        {
            if (target.Tag is DispatcherTimer oldTimer) oldTimer.Stop();
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            void UpdateText()
            {
                var remaining = endTime - DateTimeOffset.Now;
                target.Text = remaining <= TimeSpan.Zero
                    ? label
                    : $"{label}\n{Lf("Maintenance.EndsIn", FormatRemaining(remaining))}";
            }
            timer.Tick += (_, __) => UpdateText();
            target.Tag = timer;
            timer.Start();
            UpdateText();
        }

        /// <summary>
        /// A server-provided mode label wins. Otherwise the mode is matched exactly and
        /// case-sensitively, so "Server" falls to the generic label here, while the fallback path
        /// lowers the mode first.
        /// </summary>
        private static string BuildMaintenanceLabel(MaintenanceInfo m)
        {
            if (!string.IsNullOrWhiteSpace(m.Mode_label)) return m.Mode_label!;
            return m.Mode switch
            {
                "website" => L("Maintenance.Website"),
                "server" => L("Maintenance.Server"),
                "full" => L("Maintenance.Full"),
                _ => L("Maintenance.Generic")
            };
        }

        /// <summary>
        /// Order of precedence: a security lock without access gives the GM-access text, then the
        /// server message if it has one, then the generic blocked text.
        /// </summary>
        private static string BuildPlayBlockedReason(MaintenanceInfo m, bool hasAccess)
        {
            if (m.Security_locked && !hasAccess)
                return L("Maintenance.NoGmAccess");
            if (!string.IsNullOrWhiteSpace(m.Message))
                return m.Message;
            return L("Maintenance.PlayBlocked");
        }

        /// <summary>
        /// Disables, dims and relabels the button and sets the reason as its tooltip; nothing in
        /// this method restores these, so unblocking must reset each of them.
        /// </summary>
        private static void BlockPlayButton(System.Windows.Controls.Button playButton, string reason)
        {
            playButton.IsEnabled = false;
            playButton.IsHitTestVisible = false;
            playButton.Opacity = 0.45;
            playButton.Content = L("Btn.PlayLocked");
            playButton.ToolTip = reason;
        }

    }
}
