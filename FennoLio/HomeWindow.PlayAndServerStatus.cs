/*
 * Handles the home window's add-on buttons, the news and diagnostics dialogs, launching the game
 * client, and the server status display. Add-on handlers read the client folder for the selected
 * expansion from ConfigService and refuse to act until it points to an existing directory. Play
 * first records the expansion as last played, then rewrites the client's WTF/Config.wtf, then
 * starts the executable and restores the window when the process exits. Status and latest-patch
 * text come from HTTP JSON calls whose failures fall back to placeholder text instead of
 * propagating. The install and uninstall handlers swap onto the same button after each success, so
 * the button keeps toggling between the two actions.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using FennoLio.Services;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Resources;
using System.Windows.Threading;

namespace FennoLio
{
    public partial class HomeWindow : Window
    {
        /// <summary>
        /// Removes an installed add-on folder and then switches the clicked button into its install
        /// state. The button's Tag must carry the AddonItem, otherwise the click is ignored.
        /// </summary>
        private void AddonUninstall_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button btn || btn.Tag is not AddonItem addon)
                return;

            var clientPath = FennoLio.Services.ConfigService.GetPath(SelectedExpansion);
            if (string.IsNullOrWhiteSpace(clientPath) || !Directory.Exists(clientPath))
            {
                MessageBox.Show(L("Dlg.SetClientFirst"), L("Dlg.AddonsTitle"));
                return;
            }

            try
            {
                // Najdeme reálnou složku addonu (i kdyby měl jiný název než addon.Name)
                string? addonDir = FindInstalledAddonDir(clientPath, addon);

                // A null or empty result means no installed folder matched this add-on, which is
                // reported as information rather than as an error.
                if (string.IsNullOrEmpty(addonDir))
                {
                    MessageBox.Show(L("Dlg.AddonNotFound"), L("Dlg.AddonsTitle"), MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // bezpečnost: nikdy nemaž cizí cesty
                var allowedRoot = Path.GetFullPath(GetAddOnsRoot(clientPath, addon.FolderHint ?? addon.InstallHint));
                // The separator appended to the root means a match must lie strictly inside the
                // AddOns root. A path equal to the root itself, or a sibling such as "AddOnsOld",
                // fails the prefix check and nothing is deleted.
                if (!addonDir.StartsWith(allowedRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                {
                    MessageBox.Show(L("Dlg.PathNotAllowed"), L("Dlg.AddonsTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                DeleteDirectorySafe(addonDir);

                // The folder still existing after the delete call is treated as being locked, for
                // example by a running client, and the button is left unchanged.
                if (Directory.Exists(addonDir))
                {
                    MessageBox.Show(L("Dlg.UninstallFailedLocked"), L("Dlg.AddonsTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                MessageBox.Show(Lf("Dlg.AddonUninstalled", addon.Name), L("Dlg.AddonsTitle"), MessageBoxButton.OK, MessageBoxImage.Information);

                // změna tlačítka na Manage
                btn.Click -= AddonUninstall_Click;
                btn.Click += AddonManage_Click;
                ApplyInstallStyle(btn);
            }
            catch (Exception)
            {
                // Any exception on this path gets the same locked-folder message, so the actual
                // cause is not shown.
                MessageBox.Show(
                    L("Dlg.UninstallFailedLocked"),
                    L("Dlg.AddonsTitle"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Builds the expected add-on path as clientPath, the folder hint (default
        /// "Interface/AddOns") and the add-on name. Forward slashes become the platform separator,
        /// and the result is normalised with GetFullPath.
        /// </summary>
        private static string GetAddonDir(string clientPath, AddonItem addon)
        {
            var hint = (addon.FolderHint ?? "Interface/AddOns")
                .Replace('/', Path.DirectorySeparatorChar);

            return Path.GetFullPath(Path.Combine(clientPath, hint, addon.Name));
        }
        /// <summary>
        /// Accepts addonDir only if it lies strictly under the hint's root and its last path
        /// segment equals addon.Name, ignoring case. For example, "...\\Interface\\AddOns\\Foo\\"
        /// with name "foo" passes once the trailing separator is trimmed.
        /// </summary>
        private static bool IsSafeAddonPath(string clientPath, AddonItem addon, string addonDir)
        {
            var allowedRoot = Path.GetFullPath(Path.Combine(
                clientPath,
                (addon.FolderHint ?? "Interface/AddOns").Replace('/', Path.DirectorySeparatorChar)
            ));

            if (!addonDir.StartsWith(allowedRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                return false;

            var folder = Path.GetFileName(addonDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            return !string.IsNullOrWhiteSpace(folder) &&
                   string.Equals(folder, addon.Name, StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Opens the double-clicked news item in a NewsDialog. It is modal when a visible owner
        /// window is found and modeless otherwise.
        /// </summary>
        private void NewsList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (sender is not ListView lv) return;
            if (lv.SelectedItem is not NewsItem item) return;

            try
            {
                var dlg = new NewsDialog(item);

                // 1) pokus: najít okno, ve kterém je klikaný ListView (nejspolehlivější)
                var owner = Window.GetWindow(lv);

                // 2) fallback: aktivní okno aplikace (Home / Diagnostika / Addons…)
                if (owner == null)
                    owner = Application.Current.Windows
                        .OfType<Window>()
                        .FirstOrDefault(w => w.IsActive) ?? (Application.Current.MainWindow?.IsVisible == true ? Application.Current.MainWindow : null);

                // nastav Owner jen pokud je viditelný a žije (jinak to někdy hodí InvalidOperationException)
                if (owner is { IsVisible: true })
                {
                    dlg.Owner = owner;
                    dlg.ShowDialog();
                }
                else
                {
                    dlg.Show();
                }
            }
            catch (Exception ex)
            {
                // If building or showing the dialog fails, the item's title and excerpt are still
                // shown, together with the exception message.
                MessageBox.Show(
                    $"{item.Title}\n\n{item.Excerpt}\n\n{ex.Message}",
                    "News",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information
                );
            }
        }

        /// <summary>
        /// Awaits the install for the selected expansion, then rewires the button to uninstall.
        /// This is the reverse of AddonUninstall_Click.
        /// </summary>
        private  async void AddonManage_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button btn || btn.Tag is not AddonItem addon)
                return;

            await InstallAddonForSelectedExpansion(addon);

            btn.Click -= AddonManage_Click;
            btn.Click += AddonUninstall_Click;
            ApplyUninstallStyle(btn);
        }
        private void AddonOpenFolder_Click(object sender, RoutedEventArgs e)
        {
            // Opens the AddOns root folder in the shell. It is derived from FolderHint, then
            // InstallHint, then the default path.
            if (sender is not Button btn || btn.Tag is not AddonItem addon)
                return;

            var clientPath = FennoLio.Services.ConfigService.GetPath(SelectedExpansion);
            if (string.IsNullOrWhiteSpace(clientPath) || !Directory.Exists(clientPath))
            {
                MessageBox.Show(L("Dlg.SetClientFirst"), L("Dlg.AddonsTitle"));
                return;
            }

            // Otevřeme složku AddOns pro vybraný expanzi
            var hint = (addon.FolderHint ?? addon.InstallHint ?? "Interface/AddOns")
                .Replace('\\', '/')
                .Trim();

            while (hint.StartsWith('/')) hint = hint[1..];

            // Trace for the hint "Interface/AddOns/Foo/": parts are [Interface, AddOns, Foo] and
            // idx is 1, so the root is "Interface\\AddOns". A hint with no "AddOns" segment is
            // used whole.
            var parts = hint.Split('/', StringSplitOptions.RemoveEmptyEntries);

            string addOnsRootRel;
            int idx = Array.FindIndex(parts, s => s.Equals("AddOns", StringComparison.OrdinalIgnoreCase));
            if (idx >= 0)
                addOnsRootRel = string.Join(Path.DirectorySeparatorChar, parts.Take(idx + 1));
            else
                addOnsRootRel = hint.Replace('/', Path.DirectorySeparatorChar);

            var addOnsRoot = Path.Combine(clientPath, addOnsRootRel);

            try
            {
                // pokud by neexistovala (první instalace addonu), vytvoř ji kvůli UX
                Directory.CreateDirectory(addOnsRoot);

                // UseShellExecute with a directory as FileName makes the shell open it in the file
                // browser instead of trying to run it.
                Process.Start(new ProcessStartInfo
                {
                    FileName = addOnsRoot,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    Lf("Dlg.OpenFolderFailed", ex.Message),
                    L("Dlg.AddonsTitle"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning
                );
            }
        }
        private string GetDisplayLoginFor(string expansion)
        {
            expansion = (expansion ?? "").Trim().ToLowerInvariant();

            if (expansion == "ww")
                return _session.Email ?? "";

            var u = _session.GetUsername(expansion);

            if (!string.IsNullOrWhiteSpace(u))
                return u;

            if (!string.IsNullOrWhiteSpace(_session.AccountName) &&
                !_session.AccountName.Contains('@'))
                return _session.AccountName;

            var email = _session.Email ?? "";
            // An e-mail without '@' is returned as-is, and a missing e-mail becomes the literal
            // "player".
            if (!email.Contains('@'))
                return email == "" ? "player" : email;

            return email.Split('@')[0];
        }
        /// <summary>
        /// Launches the client for an expansion. The order is: record last played, patch the realm
        /// and config files, verify the executable, minimise, clear the cache, start the process,
        /// and restore the window on exit.
        /// </summary>
        private void PlayExpansion(string expansion)
        {

            SaveLastPlayed(expansion);
            RefreshContinueCardUI();
            var clientPath = FennoLio.Services.ConfigService.GetPath(expansion);

            // Zjisti reálné Wow.exe
            string exe = expansion switch
            {
                "mop" => Path.Combine(clientPath ?? "", "Wow.exe"),
                _ => ""
            };

            // Uprav realmlist/portal + Config.wtf podle konfigurace launcheru
            // account name itp
            try
            {
                // The config is patched before the executable check. A folder with no Wow.exe
                // still gets its realmlist and Config.wtf written.
                if (!string.IsNullOrWhiteSpace(clientPath))
                {
                    EnsureRealmOrPortalFor(expansion, clientPath);

                    if (expansion.Equals("mop", StringComparison.OrdinalIgnoreCase))
                    {
                        var displayLogin = GetDisplayLoginFor(expansion);
                        EnsureMoPConfig(clientPath, "portal.game-server.example", displayLogin);
                    }
                }
            }
            catch (UnauthorizedAccessException uex)
            {
                // Write-permission failures are reported, but the launch is still attempted
                // afterwards. Any other exception from the config step is swallowed.
                MessageBox.Show(
                    $"Launcher nemá práva upravit realmlist/portal.\n\n{uex.Message}\n\n" +
                    "Řešení: Přesuň klienta do složky launcheru (doporučeno),\n" +
                    "nebo spusť launcher jednorázově jako správce.",
                    L("Dlg.PermissionsTitle"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning
                );
            }
            catch
            {
                // necháme hru zkusit spustit, kdyby šlo jen o cestu/exe
            }

            // UX: když něco nemá práva zapsat → hodíme warning, ale hra pojede dál

            if (string.IsNullOrWhiteSpace(exe) || !File.Exists(exe))
            {
                MessageBox.Show(
                    L("Dlg.ClientMisconfigured"),
                    L("Dlg.PlayTitle"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning
                );
                return;
            }
            // Minimising and cache clearing are best-effort. An exception from either does not
            // stop the launch.
            try { WindowState = System.Windows.WindowState.Minimized; } catch { }
            // pro jistotu smažeme herní cache
            try { ClearGameCache(expansion, clientPath); } catch { }
            Process? proc = null;
            try
            {
                // The working directory is set to the executable's folder so relative client paths
                // resolve there.
                proc = Process.Start(new ProcessStartInfo
                {
                    FileName = exe,
                    WorkingDirectory = Path.GetDirectoryName(exe)!,
                    UseShellExecute = true,
                    Verb = "open"
                });
            }
            catch (Exception)
            {
                MessageBox.Show(
                    L("Dlg.CannotStartClient"),
                    L("Dlg.PlayTitle"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );
                return;
            }

            if (proc != null)
            {
                // Exited is only raised when EnableRaisingEvents is true. The handler runs off the
                // UI thread, which is why WindowState is set through Dispatcher.Invoke.
                proc.EnableRaisingEvents = true;
                proc.Exited += (_, __) =>
                {
                    try
                    {
                        Dispatcher.Invoke(() => WindowState = System.Windows.WindowState.Normal);
                    }
                    catch { /* nech to tichý, nechceme padat kvůli UI */ }
                };
            }
        }
        /// <summary>
        /// Reads WTF/Config.wtf, creating the WTF folder if needed. It sets realmlist, both locale
        /// keys to enUS and, when given, accountName, then writes the whole file back. Keys that
        /// are not present are appended at the end.
        /// </summary>
        private static void EnsureMoPConfig(string clientDir, string realmlist, string? accountName)
        {
            // Wrath/MoP klienti si čtou Config.wtf z klientského adresáře (WTF/Config.wtf)
            var wtfDir = System.IO.Path.Combine(clientDir, "WTF");
            Directory.CreateDirectory(wtfDir);
            var cfg = System.IO.Path.Combine(wtfDir, "Config.wtf");

            var lines = System.IO.File.Exists(cfg)
                ? System.IO.File.ReadAllLines(cfg).ToList()
                : new System.Collections.Generic.List<string>();

            SetWowConfigLine(lines, "realmlist", realmlist);
            SetWowConfigLine(lines, "locale", "enUS");
            SetWowConfigLine(lines, "installLocale", "enUS");


            if (!string.IsNullOrWhiteSpace(accountName))
                SetWowConfigLine(lines, "accountName", accountName);

            System.IO.File.WriteAllLines(cfg, lines);
        }
        /// <summary>
        /// Replaces the first line that starts with "SET key " (case-insensitive), or appends one
        /// if none does. The trailing space in the prefix keeps "SET realmlistbn" from matching
        /// "realmlist". A line with leading whitespace does not match, so a second entry is
        /// appended in that case.
        /// </summary>
        private static void SetWowConfigLine(System.Collections.Generic.List<string> lines, string key, string value)
        {
            var prefix = $"SET {key} ";
            var newLine = $"SET {key} \"{value}\"";

            for (int i = 0; i < lines.Count; i++)
            {
                if (lines[i].StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    lines[i] = newLine;
                    return;
                }
            }

            lines.Add(newLine);
        }
        /// <summary>
        /// Writes accountName into WTF/Config.wtf using only the part before '@'. For example,
        /// "name@host" becomes "name". Blank inputs are ignored.
        /// </summary>
        private static void EnsureAccountNameLegacy(string clientDir, string username)
        {
            if (string.IsNullOrWhiteSpace(clientDir) || string.IsNullOrWhiteSpace(username)) return;

            if (username.Contains('@')) username = username.Split('@')[0];

            var cfg = Path.Combine(clientDir, "WTF", "Config.wtf");
            WriteOrReplaceSet(cfg, "accountName", username);
        }
        /// <summary>
        /// Writes the full e-mail, unchanged, as accountName under the _retail_ subfolder's
        /// WTF/Config.wtf.
        /// </summary>
        private static void EnsureAccountNameRetail(string clientDir, string email)
        {
            if (string.IsNullOrWhiteSpace(clientDir) || string.IsNullOrWhiteSpace(email)) return;
            var cfgRetail = Path.Combine(clientDir, "_retail_", "WTF", "Config.wtf");
            WriteOrReplaceSet(cfgRetail, "accountName", email);
        }
        /// <summary>
        /// Sets one "SET key \"value\"" entry in a config file and creates the folder if needed.
        /// Every exception is swallowed, so callers get no signal of failure.
        /// </summary>
        private static void WriteOrReplaceSet(string cfgPath, string key, string value)
        {
            try
            {
                // Quotes and line breaks are removed so the value cannot close the quoted string
                // or add extra lines.
                value = value.Replace("\r", "").Replace("\n", "").Replace("\"", "").Trim();

                var dir = Path.GetDirectoryName(cfgPath)!;
                Directory.CreateDirectory(dir);

                var encoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);

                string newLine = $"SET {key} \"{value}\"";

                var text = File.Exists(cfgPath) ? File.ReadAllText(cfgPath, Encoding.UTF8) : "";
                // Multiline, case-insensitive pattern for a whole line of the form SET key "value"
                // with any spacing. Regex.Replace rewrites every matching line, not just the
                // first.
                var pattern = @"(?im)^\s*SET\s+" + Regex.Escape(key) + @"\s+""[^""]*""\s*$";

                if (Regex.IsMatch(text, pattern))
                    text = Regex.Replace(text, pattern, newLine);
                else
                    text = (text.EndsWith("\n") ? text : text + Environment.NewLine) + newLine + Environment.NewLine;

                // Written as UTF-8 without a byte order mark. Each successful write also appends a
                // timestamped line to psy_auto.log in the same folder.
                File.WriteAllText(cfgPath, text, encoding);

                // volitelně log
                File.AppendAllText(
                    Path.Combine(dir, "psy_auto.log"),
                    $"[{DateTime.Now:HH:mm:ss}] {cfgPath} <= {newLine}{Environment.NewLine}"
                );
            }
            catch
            {
            }
        }
        /// <summary>
        /// Fetches the single newest news entry for the current language and shows its title, and
        /// its date when present, in HomeLatestPatchText. It returns quietly if that element is not
        /// found.
        /// </summary>
        private async Task LoadHomeLatestPatchAsync()
        {
            try
            {
                if (FindName("HomeLatestPatchText") is not TextBlock tb)
                    return;

                using var client = new HttpClient();
                client.Timeout = TimeSpan.FromSeconds(12);

                var lang = SettingsService.CurrentLang();
                var url = $"https://launcher.example/api/launcher/news?locale={lang}&limit=1";
                var raw = await client.GetStringAsync(url);
                var json = JObject.Parse(raw);

                // The response may list entries under either "news" or "items"; the first entry of
                // whichever is present is used.
                var item = json["news"]?.FirstOrDefault() ?? json["items"]?.FirstOrDefault();

                if (item is null)
                {
                    tb.Text = L("Home.LatestPatchNone");
                    return;
                }

                // The title falls back from the language-specific key to "title", then "name",
                // then a fixed text chosen by whether the language is "en".
                string title =
                    item.Value<string>($"title_{lang}") ??
                    item.Value<string>("title") ??
                    item.Value<string>("name") ??
                    (lang == "en" ? "Launcher update" : "Update launcheru");

                string date =
                    item.Value<string>("created_at") ??
                    item.Value<string>("date") ??
                    "";

                tb.Text = string.IsNullOrWhiteSpace(date)
                    ? Lf("Home.LatestPatchFmt", title)
                    : Lf("Home.LatestPatchDateFmt", title, date);
            }
            catch
            {
                // A timeout, a network error or a JSON parse failure all end here with the
                // unavailable text.
                if (FindName("HomeLatestPatchText") is TextBlock tb)
                    tb.Text = L("Home.LatestPatchUnavailable");
            }
        }

        /// <summary>
        /// Opens the diagnostics window modally. The "home" pseudo-expansion is mapped to "mop"
        /// because diagnostics needs a real expansion.
        /// </summary>
        private void OpenDiagnostics()
        {
            // SelectedExpansion = "home"? -> nech to defaultně na mop (diagnostika je launcher-global)
            try
            {
                var diag = new DiagnosticsWindow(SelectedExpansion == "home" ? "mop" : SelectedExpansion, _session);
                diag.Owner = this;
                diag.ShowDialog();
            }
            catch (Exception ex)
            {
                // A failed open is sent as a crash report without awaiting it, then shown to the
                // user.
                DiagnosticService.FireAndForgetCrashReport("DiagnosticsOpenFailed", ex, _session);
                MessageBox.Show(this, ex.Message, "Psycho Diagnostics", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Mouse-click overload of Diagnostics_Click, allowing non-button elements to open
        /// diagnostics as well.
        /// </summary>
        private void Diagnostics_Click(object sender, MouseButtonEventArgs e)
        {
            OpenDiagnostics();
        }

        private void Diagnostics_Click(object sender, RoutedEventArgs e)
        {
            OpenDiagnostics();
        }

        /// <summary>
        /// Switches the main area to the home panel and sets SelectedExpansion to "home", the value
        /// other handlers test for.
        /// </summary>
        private void ShowHomePanel()
        {
            SelectedExpansion = "home";
            BackgroundImage.Source = new BitmapImage(new Uri("pack://application:,,,/Resources/background.jpg"));

            // The content is cleared before HomePanel is added, so it is never added twice when
            // the home view is already showing.
            MainContent.Children.Clear();
            HomePanel.Visibility = Visibility.Visible;
            MainContent.Children.Add(HomePanel);

            IconMop.Opacity = 0.5;
            RebuildTopNav();
        }

        /// <summary>
        /// Tests write access by creating the directory and writing and deleting a probe file. Any
        /// exception gives false, and the directory may stay created even then.
        /// </summary>
        private static bool CanWriteDir(string dir)
        {
            try
            {
                Directory.CreateDirectory(dir);

                var test = Path.Combine(dir, ".psy_perm.test");
                File.WriteAllText(test, "ok");
                File.Delete(test);

                return true;
            }
            catch
            {
                return false;
            }
        }

        private void Logo_Click(object sender, MouseButtonEventArgs e)
        {
            ShowHomePanel();
        }

        /// <summary>
        /// Splits status text into blank-line-separated blocks and fills a restart card and a
        /// maintenance card. Blocks mentioning maintenance go to maintenance, blocks with "restart"
        /// go to restart, and the first unrecognised block fills restart if it is still empty.
        /// </summary>
        private static void RenderStatusCards(string? raw, TextBlock restartText, TextBlock maintenanceText, Border restartCard, Border maintenanceCard)
        {
            var fullText = (raw ?? string.Empty).Trim();
            var parts = fullText.Split(new[] { "\r\n\r\n", "\n\n" }, StringSplitOptions.RemoveEmptyEntries);

            var restart = string.Empty;
            var maintenance = string.Empty;

            foreach (var part in parts)
            {
                var trimmed = part.Trim();
                var lower = trimmed.ToLowerInvariant();

                // Later matching blocks overwrite earlier ones, so the last maintenance block and
                // the last "restart" block win.
                if (lower.Contains("údrž") || lower.Contains("maintenance") || lower.Contains("konec za"))
                {
                    maintenance = trimmed;
                }
                else if (lower.Contains("restart"))
                {
                    restart = trimmed;
                }
                else if (string.IsNullOrWhiteSpace(restart))
                {
                    restart = trimmed;
                }
            }

            // fallback pro může starší očekávání: úvodní karta / údržba
            // It applies only when no block was recognised as maintenance.
            if (parts.Length >= 2 && string.IsNullOrWhiteSpace(maintenance))
            {
                // Trace: "Server up\n\nNext reboot" has no maintenance keyword, so restart becomes
                // "Server up" and maintenance becomes "Next reboot".
                restart = parts[0].Trim();
                maintenance = parts[1].Trim();
            }

            restartCard.Visibility = string.IsNullOrWhiteSpace(restart) ? Visibility.Collapsed : Visibility.Visible;
            maintenanceCard.Visibility = string.IsNullOrWhiteSpace(maintenance) ? Visibility.Collapsed : Visibility.Visible;

            restartText.Text = string.IsNullOrWhiteSpace(restart) ? "—" : restart;
            maintenanceText.Text = string.IsNullOrWhiteSpace(maintenance) ? "—" : maintenance;

            // Když API pošle jenom jednu položku bez prefixu, necháme ji v restart kartě
            if (restartCard.Visibility == Visibility.Collapsed && maintenanceCard.Visibility == Visibility.Collapsed)
            {
                restartCard.Visibility = Visibility.Visible;
                restartText.Text = string.IsNullOrWhiteSpace(fullText) ? "—" : fullText;
            }
        }

        /// <summary>
        /// Refreshes only the "mop" status line, with no play button to block.
        /// </summary>
        private async Task LoadServerStatuses()
        {
            await UpdateServerStatus("mop", StatusMop);
        }
        /// <summary>
        /// Fetches one expansion's status and renders it into target, blocking playButton when
        /// maintenance or a restart forbids login. It returns the parsed response on success and
        /// null otherwise.
        /// </summary>
        private async Task<ServerStatusResponse?> UpdateServerStatus(string expansion, TextBlock target, Button? playButton = null)
        {
            if (target == null) return null;

            try
            {
                using var client = new HttpClient();
                client.Timeout = TimeSpan.FromSeconds(12);


                // The millisecond timestamp query parameter, together with the no-cache headers,
                // keeps caches from returning an old status.
                var ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                var url = $"https://launcher.example/api/launcher/status/{expansion}?_={ts}";

                using var req = new HttpRequestMessage(HttpMethod.Get, url);
                req.Headers.CacheControl = new CacheControlHeaderValue
                {
                    NoCache = true,
                    NoStore = true
                };
                req.Headers.Pragma.ParseAdd("no-cache");

                using var httpResponse = await client.SendAsync(req);
                var raw = await httpResponse.Content.ReadAsStringAsync();
                // Non-success codes are turned into an exception so they reach the catch block's
                // fallback renderer.
                if (!httpResponse.IsSuccessStatusCode)
                    throw new HttpRequestException($"Status API {(int)httpResponse.StatusCode}: {raw}");

                var response = JsonConvert.DeserializeObject<ServerStatusResponse>(raw!);
                if (response == null || !response.Success)
                {
                    target.Text = L("Status.Error");
                    target.Foreground = Brushes.Gray;
                    return null;
                }

                UpdateEventCard(response.Event);

                var maintenanceActive = response.Maintenance?.Enabled == true;
                bool maintenanceBlocksPlay = false;
                string maintenanceStatusLine = string.Empty;

                if (maintenanceActive)
                {
                    var maintenance = response.Maintenance!;
                    // The required GM level is raised to at least 1. A required level of 0 still
                    // needs GmLevel 1 to bypass a security lock.
                    var allowedForGm = _session.GmLevel >= Math.Max(1, maintenance.Required_gm_level);
                    // Play is blocked when maintenance disallows play outright, or when it is
                    // security-locked and the user is below the GM level.
                    maintenanceBlocksPlay = !maintenance.Play_allowed || (maintenance.Security_locked && !allowedForGm);
                    maintenanceStatusLine = BuildMaintenanceStatusText(maintenance);

                    if (playButton != null && maintenanceBlocksPlay)
                        BlockPlayButton(playButton, BuildPlayBlockedReason(maintenance, allowedForGm));
                }

                // An active restart takes priority over the maintenance display and returns early.
                // Any maintenance text is appended under the restart text.
                if (response.Restart?.Active == true)
                {
                    var restart = response.Restart;
                    var state = (restart.State ?? restart.Status ?? "scheduled").ToLowerInvariant();
                    var reason = SettingsService.CurrentLang() == "cs" ? restart.Reason_cs ?? restart.Reason ?? "" : restart.Reason_en ?? restart.Reason ?? "";

                    // A countdown runs only for a "scheduled" state with a parseable time. Trace:
                    // a scheduled state with an empty Scheduled_for falls to the else branch and
                    // shows the restarting header, since only "locking" picks the other header.
                    if (state == "scheduled"
                        && !string.IsNullOrWhiteSpace(restart.Scheduled_for)
                        && DateTimeOffset.TryParse(restart.Scheduled_for, out var restartAt))
                    {
                        StartCombinedRestartTimer(target, restartAt, reason, response.Maintenance);
                    }
                    else
                    {
                        var statusHeader = state == "locking"
                            ? L("Restart.Locking")
                            : L("Restart.Restarting");

                        var restartLine = string.IsNullOrWhiteSpace(reason)
                            ? statusHeader
                            : statusHeader + "\n" + reason;

                        // pokud je zároveň údržba, přidáme i řádek údržby
                        target.Text = string.IsNullOrWhiteSpace(maintenanceStatusLine)
                            ? restartLine
                            : restartLine + "\n\n" + maintenanceStatusLine;

                        target.Foreground = Brushes.Gold;
                        target.TextWrapping = TextWrapping.Wrap;
                        target.TextAlignment = TextAlignment.Center;
                        target.MaxWidth = 360;
                    }

                    // A login lock blocks play even when maintenance did not already block it.
                    if (playButton != null && restart.Login_locked)
                        BlockPlayButton(playButton, L("Restart.Restarting"));

                    return response;
                }

                if (maintenanceActive)
                {
                    var maintenance = response.Maintenance!;
                    var maintenanceText = BuildMaintenanceLabel(maintenance);

                    // An end time that parses gets a live countdown; otherwise the maintenance
                    // label is shown statically in orange.
                    if (!string.IsNullOrWhiteSpace(maintenance.Ends_at) &&
                        DateTimeOffset.TryParse(maintenance.Ends_at, out var endsAt))
                    {
                        StartMaintenanceTimer(target, maintenanceText, endsAt);
                    }
                    else
                    {
                        target.Text = maintenanceText;
                        target.Foreground = Brushes.Orange;
                        target.TextWrapping = TextWrapping.Wrap;
                        target.TextAlignment = TextAlignment.Center;
                        target.MaxWidth = 360;
                    }

                    return response;
                }

                // Status values are matched exactly. Any other value, including different casing
                // or null, shows the unknown text in gray.
                target.Text = response.Status switch
                {
                    "online" => L("Status.Online"),
                    "restarting" => L("Restart.Restarting"),
                    "offline" => L("Status.Offline"),
                    _ => L("Status.Unknown")
                };

                target.Foreground = response.Status switch
                {
                    "online" => Brushes.LightGreen,
                    "restarting" => Brushes.Gold,
                    "offline" => Brushes.Red,
                    _ => Brushes.Gray
                };

                target.TextWrapping = TextWrapping.Wrap;
                target.TextAlignment = TextAlignment.Center;
                target.MaxWidth = 360;

                return response;
            }
            catch (Exception)
            {
                // When fetching or parsing fails, a fallback renderer is tried first, and the
                // error text is shown only if it does not render anything.
                if (await TryRenderStatusFallbackAsync(expansion, target))
                    return null;

                target.Text = L("Status.Error");
                target.Foreground = Brushes.Gray;
                return null;
            }
        }

        /// <summary>
        /// Username for "mop" with fallbacks: the session username, then AccountName, then the
        /// e-mail's local part, then "player". Any '@' part is removed, so "name@host" gives
        /// "name".
        /// </summary>
        private string GetPreferredUsername()
        {
            var u = _session?.GetUsername("mop");

            if (string.IsNullOrWhiteSpace(u))
                u = _session?.AccountName;

            if (!string.IsNullOrWhiteSpace(u) && u.Contains('@'))
                u = u.Split('@')[0];

            if (string.IsNullOrWhiteSpace(u))
            {
                if (!string.IsNullOrWhiteSpace(_session?.Email))
                    u = _session.Email.Split('@')[0];
            }

            return string.IsNullOrWhiteSpace(u) ? "player" : u;
        }
        private void ContinuePlayBtn_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag holds the last-played expansion key. A missing or blank Tag makes
            // the click do nothing.
            if (ContinuePlayBtn.Tag is string expansion && !string.IsNullOrWhiteSpace(expansion))
                PlayExpansion(expansion);
        }
        private void ViewExpansion_Click(object sender, MouseButtonEventArgs e)
        {
        }
    }
}
