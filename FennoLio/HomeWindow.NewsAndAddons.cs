/*
 * Drives the per-expansion parts of the home window. It shows or hides the patch and Search
 * buttons based on the patch jobs and the configured client path, copies a client tree while
 * reporting byte progress, and sets the launcher button caption for each state. RefreshExpansion
 * loads content by awaiting LoadNews and then LoadAddons, and FillAddons builds one row per addon.
 * Each row's main button depends on whether FindInstalledAddonDir finds that addon under the
 * client folder. The path helpers work out the addons root from a folder hint, replacing rooted
 * hints and '..' segments with the default, and IsInsideFolder keeps lookups inside a base
 * directory. Shared state is the expansion-keyed _patchUi, _viewRefs and _patchJobs, plus the
 * static _currentLang used as the news locale.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Windows.Data;
using FennoLio.Services;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using System.Threading;
using System.Collections.Concurrent;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using VisualTreeHelper = System.Windows.Media.VisualTreeHelper;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using Encoding = System.Text.Encoding;
using Size = System.Windows.Size;
using FontFamily = System.Windows.Media.FontFamily;
using Point = System.Windows.Point;
using Cursors = System.Windows.Input.Cursors;
using File = System.IO.File;
using Path = System.IO.Path;
using Binding = System.Windows.Data.Binding;
using RegistryKey = Microsoft.Win32.RegistryKey;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using VerticalAlignment = System.Windows.VerticalAlignment;
using Orientation = System.Windows.Controls.Orientation;
using Button = System.Windows.Controls.Button;
using TextBox = System.Windows.Controls.TextBox;
using Image = System.Windows.Controls.Image;
using ToolTip = System.Windows.Controls.ToolTip;
using ListBox = System.Windows.Controls.ListBox;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using Border = System.Windows.Controls.Border;
using MessageBox = System.Windows.MessageBox;
using Application = System.Windows.Application;

namespace FennoLio
{
    public partial class HomeWindow : Window
    {
        // PATCH UI helpers methods
        private void ShowPatchControls(string expansion, bool paused = false)
        {
            // nastav UI stav pro daný expansion
            _patchUi[expansion] = new PatchUiState(true, paused);

            // _patchUi is written before this lookup, so the state is recorded even for an
            // expansion with no entry in _viewRefs. In that case only the visibility changes are
            // skipped.
            if (_viewRefs.TryGetValue(expansion, out var refs))
            {
                // Pause and Resume are mutually exclusive: paused=true shows Resume and hides
                // Pause, and paused=false does the reverse. Cancel is visible in both cases.
                refs.PauseButton.Visibility = paused ? Visibility.Collapsed : Visibility.Visible;
                refs.ResumeButton.Visibility = paused ? Visibility.Visible : Visibility.Collapsed;
                refs.CancelButton.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Resets the stored state to not shown and not paused, then collapses all three patch
        /// buttons. As in ShowPatchControls, the state is stored even when the expansion has no
        /// view references.
        /// </summary>
        private void HidePatchControls(string expansion)
        {
            // uklidí stav
            _patchUi[expansion] = new PatchUiState(false, false);

            if (_viewRefs.TryGetValue(expansion, out var refs))
            {
                refs.PauseButton.Visibility = Visibility.Collapsed;
                refs.ResumeButton.Visibility = Visibility.Collapsed;
                refs.CancelButton.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Works in three steps. A running patch hides Search. An unconfigured client path shows
        /// Search except for 'ww'. A configured path shows Search only when the expected Wow.exe is
        /// missing and the expansion is not 'ww'.
        /// </summary>
        private void UpdateSearchVisibility(string expansion)
        {
            // Without registered view references there is no button to change, so the method does
            // nothing.
            if (!_viewRefs.TryGetValue(expansion, out var refs)) return;

            // speciální chování pro známé případy
            bool isWw = expansion.Equals("ww", StringComparison.OrdinalIgnoreCase);

            // jestliže probíhá patch, skryj Search
            if (_patchJobs.TryGetValue(expansion, out var job))
            {
                // A job whose task is null or already completed does not count as running, and
                // control falls through to the path checks.
                var t = job.RunningTask;
                if (t != null && !t.IsCompleted)
                {
                    refs.SearchButton.Visibility = Visibility.Collapsed;
                    return;
                }
            }

            var path = FennoLio.Services.ConfigService.GetPath(expansion);
            // A path counts as configured only when it is non-blank and the directory exists on
            // disk.
            bool configured = !string.IsNullOrWhiteSpace(path) && Directory.Exists(path);

            if (!configured)
            {
                // WW Search skryje, ostatní ho zobrazí
                refs.SearchButton.Visibility = isWw ? Visibility.Collapsed : Visibility.Visible;
                return;
            }

            // For 'ww' the executable is looked up in the _retail_ subfolder, and for other
            // expansions in the client root. For example, path C:\Games\X gives
            // C:\Games\X\_retail_\Wow.exe for 'ww'. Under the final rule 'ww' gets a collapsed
            // Search in every configured case, so exeExists only matters for other expansions.
            bool exeExists = File.Exists(isWw
                ? System.IO.Path.Combine(path!, "_retail_", "Wow.exe")
                : System.IO.Path.Combine(path!, "Wow.exe"));

            // pro ostatní expansions ukaž Search, pokud exe neexistuje
            refs.SearchButton.Visibility = (!exeExists && !isWw) ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Copies client files from source to target directory with progress reporting.
        /// </summary>
        /// <param name="sourceRoot">Source directory path.</param>
        /// <param name="targetRoot">Target directory path.</param>
        /// <param name="progress">Progress reporter (bytesDone, bytesTotal, fileName).</param>
        /// <param name="ct">Cancellation token.</param>
        /// <remarks>
        /// Excludes Cache, Logs, Errors directories and .tmp, .log, .bak files.
        /// </remarks>
        private static void CopyClientWithProgressSync(
            string sourceRoot,
            string targetRoot,
            IProgress<(long done, long total, string file)> progress,
            CancellationToken ct = default)
        {
            // Vyloučit adresáře
            var excludeDirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "Cache", "Logs", "Errors"
    };

            // Vyloučit přípony
            var excludeExts = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        ".tmp", ".log", ".bak"
    };

            // Folder exclusion checks every segment of the file's folder relative to sourceRoot,
            // so Cache is skipped at any depth (for example Data\Cache\x.bin). A file directly in
            // sourceRoot has the relative folder '.', which matches no excluded name. Comparisons
            // ignore case.
            var allFiles = Directory.EnumerateFiles(sourceRoot, "*", SearchOption.AllDirectories)
                .Where(p =>
                {
                    // kontrola 
                    if (Path.GetRelativePath(sourceRoot, Path.GetDirectoryName(p)!)
                            .Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                            .Any(part => excludeDirs.Contains(part)))
                        return false;

                    // kontrola 
                    var ext = Path.GetExtension(p);
                    // Path.GetExtension returns only the last extension with its dot, so 'a.log'
                    // is skipped but 'a.log.1' (extension '.1') is copied.
                    if (excludeExts.Contains(ext)) return false;

                    return true;
                })
                .ToList();

            // Sečti celkový objem
            long totalBytes = 0;
            // Sizes are summed before copying, so every progress report carries a fixed total.
            // Cancellation is also checked per file during this pass.
            foreach (var f in allFiles)
            {
                ct.ThrowIfCancellationRequested();
                totalBytes += new FileInfo(f).Length;
            }

            // done accumulates bytes across all files rather than per file, so the reported
            // fraction covers the whole copy.
            long done = 0;

            // Kopíruj po 256 KB s progresážemi
            byte[] buffer = new byte[256 * 1024];

            // Cancellation is checked only between files. A file that has already started copying
            // is written to its end first.
            foreach (var file in allFiles)
            {
                ct.ThrowIfCancellationRequested();

                // The relative path recreates the source layout under targetRoot, so
                // source\Data\a.MPQ becomes target\Data\a.MPQ.
                var rel = Path.GetRelativePath(sourceRoot, file);
                var targetPath = Path.Combine(targetRoot, rel);

                Directory.CreateDirectory(Path.GetDirectoryName(targetPath)!);

                using var src = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read, 256 * 1024, useAsync: false);
                // FileMode.Create overwrites an existing target file, and FileShare.None stops
                // other handles from opening it while it is being written.
                using var dst = new FileStream(targetPath, FileMode.Create, FileAccess.Write, FileShare.None, 256 * 1024, useAsync: false);

                int read;
                while ((read = src.Read(buffer, 0, buffer.Length)) > 0)
                {
                    dst.Write(buffer, 0, read);
                    done += read;
                    // Progress is reported after every chunk of up to 256 KB, so a 1 MB file
                    // produces four reports. The label is the relative path prefixed with 'Copy '.
                    if (progress != null)
                        progress.Report((done, totalBytes, $"Copy {rel}"));
                }

                // odstraň ReadOnly atribut
                try
                {
                    // Only the ReadOnly bit is cleared and other attributes are kept. Failures are
                    // ignored, so an attribute error does not stop the remaining files from being
                    // copied.
                    File.SetAttributes(targetPath, File.GetAttributes(targetPath) & ~FileAttributes.ReadOnly);
                }
                catch { }
            }
        }

        /// <summary>
        /// Stores the state in Tag and disables the button only for Patching. A patching button
        /// also ignores hit testing and is dimmed to 65% opacity. Any tooltip is cleared, the
        /// localized caption is set, and an unknown state falls back to the Play caption.
        /// </summary>
        private static void SetLauncherButtonState(Button btn, LauncherState state)
        {
            btn.Tag = state;

            bool enabled = state != LauncherState.Patching;
            btn.IsEnabled = enabled;
            btn.IsHitTestVisible = enabled;
            btn.Opacity = enabled ? 1.0 : 0.65;

            btn.ToolTip = null;

            btn.Content = state switch
            {
                LauncherState.Install => L("Btn.Install"),
                LauncherState.Search => L("Btn.Search"),
                LauncherState.Update => L("Btn.Update"),
                LauncherState.Patching => L("Btn.Patching"),
                LauncherState.Play => L("Btn.Play"),
                LauncherState.Repair => L("Btn.Repair"),
                _ => L("Btn.Play"),
            };
        }

        /// <summary>
        /// Refreshes expansion data: news, addons, and UI state.
        /// </summary>
        /// <param name="expansion">Expansion key (mop, retail).</param>
        /// <param name="newsList">News list view.</param>
        /// <param name="addonsPanel">Addons panel.</param>
        /// <param name="statusText">Status text block.</param>
        /// <param name="progressBar">Progress bar (optional).</param>
        /// <returns>Task that completes when refresh is done.</returns>
        private async Task RefreshExpansion(
            string expansion,
            ListView newsList,
            StackPanel addonsPanel,
            TextBlock statusText,
            ProgressBar? progressBar = null)
        { 
            statusText.Text = "• Checking updates…";
            // The short awaited delay gives the dispatcher a chance to render the status text
            // before the network work starts.
            await Task.Delay(50);

            // percenta ukazatel
            void UpdatePercentText(double v)
            {
                if (progressBar == null) return;
                // The percentage label is looked up by name inside the progress bar's control
                // template. If the template has no TextBlock named PercentText, no text is shown.
                var tb = progressBar.Template.FindName("PercentText", progressBar) as TextBlock;
                if (tb != null)
                    tb.Text = $"{v:0}%";
            }

            // The bar is reset to 0, and the handler keeps the label in step with Value, so 42.6
            // is shown as '43%'.
            if (progressBar != null)
            {
                progressBar.Value = 0.0;
                progressBar.ValueChanged += (_, __) => UpdatePercentText(progressBar.Value);
            }

            // News + Addons

            statusText.Text = L("Status.LoadingNews");
            // News and addons load one after the other, and a news failure does not stop the
            // addons from loading. LoadNews catches its own errors and returns what it has, so
            // this catch only sees exceptions that escape it. The placeholder item has a null Url.
            try
            {
                var news = await LoadNews(expansion);
                newsList.ItemsSource = news;
            }
            catch
            {
                newsList.ItemsSource = new List<NewsItem>
        {
            new NewsItem { Title = L("News.NoneTitle"), Excerpt = L("News.NoneExcerpt"), PublishedAt = "", Url = null }
        };
            }

            statusText.Text = L("Status.LoadingAddons");
            try
            {
                // LoadAddons returns an empty list instead of throwing when the download or parse
                // fails, and FillAddons shows that as the empty message. The catch below therefore
                // handles exceptions thrown while building the rows.
                var addons = await LoadAddons(expansion);
                FillAddons(addonsPanel, addons);
            }
            catch
            {
                addonsPanel.Children.Clear();
                addonsPanel.Children.Add(new TextBlock { Text = "Nepodařilo se načíst addony.", Foreground = Brushes.LightGray });
            }

            statusText.Text = L("Status.Ready");
        }

        // --- News renderer funkce ---
        private static BitmapImage LoadDefaultNewsImage()
        {
            // Loads the bundled placeholder from the application's resources. OnLoad reads the
            // whole image at EndInit, and freezing makes the bitmap read-only, so one instance can
            // be shared by many news items and used across threads.
            var bi = new BitmapImage();
            bi.BeginInit();
            bi.UriSource = new Uri("pack://application:,,,/Resources/default_news.png", UriKind.Absolute);
            bi.CacheOption = BitmapCacheOption.OnLoad;
            bi.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
            bi.EndInit();
            if (bi.CanFreeze) bi.Freeze();
            return bi;
        }

        private static void SetCurrentLang(string lang)
        {
            // Only 'cs' and 'en' are accepted, in any case ('EN' becomes 'en'). Blank or other
            // values leave _currentLang unchanged.
            if (string.IsNullOrWhiteSpace(lang)) return;
            lang = lang.ToLowerInvariant();
            if (lang != "cs" && lang != "en") return;
            _currentLang = lang;
        }

        private static string GetApiLang() => _currentLang;

        /// <summary>
        /// Loads news items from API.
        /// </summary>
        /// <param name="expansion">Expansion key (mop, retail).</param>
        /// <returns>List of news items loaded so far if failed.</returns>
        private static async Task<List<NewsItem>> LoadNews(string expansion)
        {
            ArgumentNullException.ThrowIfNull(expansion);

            using var http = new HttpClient();

            var lang = GetApiLang();
            // Any value other than cs or en falls back to cs for the locale query parameter.
            if (lang != "cs" && lang != "en") lang = "cs";

            string url = "https://portal.example/api/launcher/news" + $"?locale={lang}";

            var list = new List<NewsItem>();
            // One default image is loaded per call and reused for every item that has no image of
            // its own or whose image fails to initialize.
            var defaultImg = LoadDefaultNewsImage();

            // A non-success status throws HttpRequestException, and a JSON or item error falls to
            // the general catch. Either way a message box is shown and the items added so far are
            // returned, so an error partway through the loop gives a partial list.
            try
            {
                var response = await http.GetAsync(url);
                response.EnsureSuccessStatusCode();

                var json = JObject.Parse(await response.Content.ReadAsStringAsync());

                // Items are read only when the payload has success set to true and a 'news' array.
                // Otherwise the list stays empty and no message is shown.
                if (json.Value<bool>("success") && json["news"] is JArray arr)
                {
                    foreach (var it in arr)
                    {
                        var title = it.Value<string>("title") ?? "";
                        var excerpt = it.Value<string>("excerpt");
                        // A blank excerpt falls back to the title, and the article content then
                        // falls back to that excerpt, which may be the substituted one.
                        if (string.IsNullOrWhiteSpace(excerpt)) excerpt = title;

                        var itemUrl = it.Value<string>("url") ?? "";
                        var published = it.Value<string>("published_at") ?? "";

                        // obrázky
                        var content = it.Value<string>("content") ?? excerpt; 
                        // A malformed or relative image URL throws in the Uri constructor. The
                        // item then keeps the default image instead of failing the whole list.
                        BitmapImage imgSource = defaultImg;
                        try
                        {
                            var imgUrl = it.Value<string>("image");
                            if (!string.IsNullOrWhiteSpace(imgUrl))
                            {
                                var bi = new BitmapImage();
                                bi.BeginInit();
                                bi.UriSource = new Uri(imgUrl, UriKind.Absolute);
                                bi.CacheOption = BitmapCacheOption.OnLoad;
                                bi.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                                bi.EndInit();
                                if (bi.CanFreeze) bi.Freeze();
                                imgSource = bi;
                            }
                        }
                        catch
                        {
                            imgSource = defaultImg;
                        }


                        list.Add(new NewsItem
                        {
                            Title = title,
                            Excerpt = excerpt,
                            Url = itemUrl,
                            PublishedAt = published,
                            Image = imgSource,
                            Article = content
                        });
                    }
                }
            }
            catch (HttpRequestException ex)
            {
                MessageBox.Show(ex.Message, L("Dlg.LoadNewsErrorTitle"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, L("Dlg.LoadNewsErrorTitle"), MessageBoxButton.OK, MessageBoxImage.Error);
            }

            // Errors are reported through message boxes and not thrown, so callers receive a list
            // that may be partial or empty.
            return list;
        }


        // --- Addons renderer funkce ---

        private static string FallbackAddonsUrl(string expansion)
        {
            // Appends '/addons.json' to the base URL chosen for the expansion key.
            return expansion switch
            {
                "mop" => "https://portal.example/launcher_mop", 
                _     => "https://portal.example/launcher_mop" 
            } + "/addons.json";
        }

        /// <summary>
        /// Loads addon items from API.
        /// </summary>
        /// <param name="expansion">Expansion key (mop, retail).</param>
        /// <returns>List of addon items, or empty list if failed.</returns>
        private static async Task<List<AddonItem>> LoadAddons(string expansion)
        {
            var items = new List<AddonItem>();
            using var http = new HttpClient();

            // The configured URL is tried first, and any failure retries with the fallback URL. If
            // that also fails, an empty list is returned without any message.
            string url = GetExpansionConfig(expansion).AddonsJsonUrl;

            string json;
            try
            {
                json = await http.GetStringAsync(url);
            }
            catch
            {
                try
                {
                    json = await http.GetStringAsync(FallbackAddonsUrl(expansion));
                }
                catch
                {
                    return items;
                }
            }

            // Parse addons
            try
            {
                // Accepts either a bare JSON array or an object with an 'addons' array. Any other
                // shape gives an empty list.
                var token = JToken.Parse(json);
                JArray? arr = token as JArray;
                if (arr == null && token is JObject obj)
                    arr = obj["addons"] as JArray;

                if (arr == null) return items;

                foreach (var it in arr)
                {
                    var name = (string?)it["name"] ?? "";
                    // zip_url takes precedence over download_url. An entry missing a name or both
                    // URLs is skipped instead of failing the parse.
                    var zip = (string?)it["zip_url"]
                              ?? (string?)it["download_url"]
                              ?? "";

                    if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(zip))
                        continue;

                    // folder_hint defaults to Interface/AddOns, and install_hint stays null when
                    // it is absent.
                    items.Add(new AddonItem
                    {
                        Name = name,
                        Version = (string?)it["version"] ?? "",
                        Notes = (string?)it["notes"] ?? "",
                        DownloadUrl = zip,
                        FolderHint = (string?)it["folder_hint"] ?? "Interface/AddOns",
                        InstallHint = (string?)it["install_hint"]
                    });
                }
            }
            catch
            {
                // A parse error discards any items already collected, so the result is either
                // complete or empty.
                items.Clear();
            }

            return items;
        }

        private async Task InstallAddonForSelectedExpansion(AddonItem addon, TextBlock? info = null)
        {
            // Uses the client path configured for SelectedExpansion. If that directory does not
            // exist, the user is told to set the client first and nothing is downloaded.
            var path = FennoLio.Services.ConfigService.GetPath(SelectedExpansion);
            if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
            {
                MessageBox.Show(L("Dlg.SetClientFirst"), L("Dlg.AddonsTitle"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Installer status strings go to the optional TextBlock through Progress<string>. It
            // posts to the synchronization context captured at construction, so updates land on
            // the UI thread when it is created there.
            var progress = info == null ? null : new Progress<string>(s => info.Text = s);

            try
            {
                // A null DownloadUrl is passed as an empty string. Any exception from the install
                // is shown as an error dialog instead of being propagated.
                await FennoLio.Services.AddonManager.InstallOrUpdateAsync(
                    clientPath: path,
                    folderHint: addon.FolderHint,
                    addonName: addon.Name,
                    downloadUrl: addon.DownloadUrl ?? "",
                    status: progress
                );

                MessageBox.Show(Lf("Dlg.AddonInstalled", addon.Name), L("Dlg.AddonsTitle"));
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, L("Dlg.AddonsTitle"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Rebuilds the panel from scratch. The client path is read once for SelectedExpansion and
        /// decides for every row whether the button is a disabled Install, an active Install or an
        /// Uninstall.
        /// </summary>
        private void FillAddons(StackPanel host, List<AddonItem> addons)
        {
            host.Children.Clear();

            var path = FennoLio.Services.ConfigService.GetPath(SelectedExpansion);
            bool configured = !string.IsNullOrWhiteSpace(path) && Directory.Exists(path);

            if (addons.Count == 0)
            {
                host.Children.Add(new TextBlock
                {
                    Text = L("Addons.Empty"),
                    Foreground = Brushes.LightGray,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(8)
                });
                return;
            }

            foreach (var a in addons)
            {
                var row = new Border
                {
                    BorderBrush = new SolidColorBrush(Color.FromRgb(35, 38, 46)),
                    BorderThickness = new Thickness(0, 0, 0, 1),
                    Padding = new Thickness(8)
                };

                // With LastChildFill off, the info block does not stretch. Buttons dock right,
                // info docks left, and earlier children claim their edge first.
                var dock = new DockPanel { LastChildFill = false };

                // --- Tlačítka ---
                var actionButtons = new StackPanel
                {
                    Orientation = Orientation.Horizontal
                };
                DockPanel.SetDock(actionButtons, Dock.Right);

                // The install check runs only when the client is configured, so
                // FindInstalledAddonDir is not called against a missing path here.
                bool installed = configured && IsAddonInstalled(path!, a);

                // Tlačítko Install/Uninstall
                var btnMain = new Button
                {
                    Margin = new Thickness(6, 0, 0, 0),
                    Height = 34,
                    MinWidth = 92,
                    Padding = new Thickness(14, 0, 14, 0),
                    Cursor = Cursors.Hand,
                    Tag = a
                };

                if (!configured)
                {
                    // není nastaven klient / neexistuje složka -> nejde instalovat
                    ApplyInstallStyle(btnMain);
                    btnMain.IsEnabled = false;
                    btnMain.ToolTip = L("Addons.SetClientFirst");
                    btnMain.Click += AddonManage_Click;
                }
                else if (installed)
                {
                    // Each button's Tag holds its AddonItem, so the shared click handlers can tell
                    // which addon a button belongs to.
                    ApplyUninstallStyle(btnMain);
                    btnMain.Click += AddonUninstall_Click;
                }
                else
                {
                    ApplyInstallStyle(btnMain);
                    btnMain.Click += AddonManage_Click;
                }

                actionButtons.Children.Add(btnMain);

                // Tlačítko Open folder (jen když je klient nastaven)
                if (configured)
                {
                    // The window's FindResource searches its own resources and then the
                    // application's. A missing key throws instead of returning null.
                    var btnOpen = new Button
                    {
                        Content = L("Addons.OpenFolder"),
                        Margin = new Thickness(6, 0, 0, 0),
                        Height = 34,
                        MinWidth = 108,
                        Padding = new Thickness(14, 0, 14, 0),
                        Style = (Style)FindResource("V6SecondaryButton"),
                        Cursor = Cursors.Hand,
                        Tag = a
                    };
                    btnOpen.Click += AddonOpenFolder_Click;
                    actionButtons.Children.Add(btnOpen);
                }

                // --- Info část ---
                var info = new StackPanel { Orientation = Orientation.Vertical };
                DockPanel.SetDock(info, Dock.Left);

                // A blank version is rendered as a single space, so the version line still takes
                // up one text line and the rows keep the same shape.
                info.Children.Add(new TextBlock
                {
                    Text = a.Name,
                    Foreground = Brushes.White,
                    FontWeight = FontWeights.SemiBold
                });

                // verze
                info.Children.Add(new TextBlock
                {
                    Text = string.IsNullOrWhiteSpace(a.Version) ? " " : a.Version,
                    Foreground = Brushes.LightGray,
                    FontSize = 12
                });

                // poznámky
                if (!string.IsNullOrWhiteSpace(a.Notes))
                {
                    info.Children.Add(new TextBlock
                    {
                        Text = a.Notes,
                        Foreground = Brushes.LightGray,
                        FontSize = 12
                    });
                }

                // Buttons are added before info, so the right-docked buttons get their space
                // before the left-docked info block.
                dock.Children.Add(actionButtons);
                dock.Children.Add(info);

                row.Child = dock;
                host.Children.Add(row);
            }
        }
        /// <summary>
        /// Sets the caption, the V6NewsButton style from application resources and a dark
        /// foreground. A missing style key throws ResourceNotFoundException.
        /// </summary>
        private static void ApplyInstallStyle(Button b)
        {
            // Styl: zelené (jako play)
            b.Content = L("Btn.Install");
            b.Style = (Style)Application.Current.FindResource("V6NewsButton");
            b.Foreground = new SolidColorBrush(Color.FromRgb(24, 16, 8));
        }

        private static void ApplyUninstallStyle(Button b)
        {
            b.Content = L("Btn.Uninstall");
            b.Style = (Style)Application.Current.FindResource("V6SecondaryButton");
            // The background is a local value set after the style, so this dark red overrides the
            // style's background for this button.
            b.Background = new SolidColorBrush(Color.FromRgb(130, 34, 40));
            b.Foreground = Brushes.White;

        }

        /// <summary>
        /// Returns the addon directory if it already exists. Otherwise it downloads and installs
        /// the addon and returns the path computed again through GetAddonDir. A missing addon with
        /// no DownloadUrl throws InvalidOperationException with a localized message.
        /// </summary>
        private static async Task<string> EnsureAddonInstalled(string clientPath, AddonItem addon)
        {
            var dir = GetAddonDir(clientPath, addon);
            if (Directory.Exists(dir))
                return dir;

            if (string.IsNullOrWhiteSpace(addon.DownloadUrl))
                throw new InvalidOperationException(Lf("Dlg.AddonNotInstalled", addon.Name));

            await FennoLio.Services.AddonManager.InstallOrUpdateAsync(
                clientPath: clientPath,
                folderHint: addon.FolderHint,
                addonName: addon.Name,
                downloadUrl: addon.DownloadUrl);

            return GetAddonDir(clientPath, addon);
        }

        // ===== helpers =====

        private static string NormalizeName(string s)
            => new string(s.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();

        // Root pro addony – může tvořit (Cataclysm/MoP používá Interface/Addons)
        private static string GetAddOnsDir(string clientPath, string folderHint)
        {
            // A blank hint falls back to Interface/AddOns, and forward slashes become the platform
            // separator. Unlike GetAddOnsRoot, the hint is not validated and no directory is
            // created.
            var hint = string.IsNullOrWhiteSpace(folderHint) ? "Interface/AddOns" : folderHint;
            var rel = hint.Replace('/', Path.DirectorySeparatorChar);
            return Path.Combine(clientPath, rel);
        }

        private static string GetAddOnsRoot(string clientPath, string folderHint)
        {
            // Backslashes are normalized first, so 'Interface\AddOns' is recognized like the slash
            // form. Any ':' is treated as a rooted path, as in 'C:\X' or 'D:Games', and the hint
            // is replaced by the default.
            var hint = string.IsNullOrWhiteSpace(folderHint) ? "Interface/AddOns" : folderHint;

            // normalizace
            hint = hint.Replace('\\', '/').Trim();
            while (hint.StartsWith('/')) hint = hint[1..];

            // zakázat absolutní cesty (C:\... nebo /...)
            if (Path.IsPathRooted(hint) || hint.Contains(':'))
                hint = "Interface/AddOns";

            // rozdělit na části
            var parts = hint.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);

            // zakázat výstup mimo klienta (..)
            if (parts.Any(p => p.Trim() == ".."))
            {
                // A '..' segment anywhere resets the hint to the default, so the result stays
                // under clientPath.
                hint = "Interface/AddOns";
                parts = hint.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            }

            // najdi část odpovídající složce addonů
            int idx = Array.FindIndex(parts, p => p.Equals("AddOns", StringComparison.OrdinalIgnoreCase));

            // pokud ano, ber jen cestu po tuto část
            string relPath = (idx >= 0)
                ? string.Join(Path.DirectorySeparatorChar, parts.Take(idx + 1))
                : hint.Replace('/', Path.DirectorySeparatorChar);

            // vytvoř složku, pokud neexistuje
            var abs = Path.Combine(clientPath, relPath);
            // Resolving the root also creates it. For example, hint 'Interface/AddOns/DBM-Core'
            // splits into [Interface, AddOns, DBM-Core], the AddOns match at index 1 cuts off the
            // tail, and clientPath\Interface\AddOns is created. A hint without an AddOns segment
            // is used whole.
            Directory.CreateDirectory(abs);
            return abs;
        }

        /// <summary>
        /// Searches in four steps and returns the first hit as a full path: the install_hint
        /// relative to the client, the exact ExpectedFolderName under the root, a folder whose
        /// letters and digits match it ignoring case, and finally a folder containing a .toc file
        /// whose normalized name starts with it.
        /// </summary>
        private static string? FindInstalledAddonDir(string clientPath, AddonItem addon)
        {
            static string Norm(string s)
                => new string(s.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();

            // FolderHint takes precedence over InstallHint for choosing the root. Because
            // GetAddOnsRoot creates the directory, this lookup has the side effect of creating the
            // AddOns folder.
            var root = Path.GetFullPath(GetAddOnsRoot(clientPath, addon.FolderHint ?? addon.InstallHint));
            if (!Directory.Exists(root))
                return null;

            // 0) install_hint (relativně ke klientu) – zabrání case-mismatch
            if (!string.IsNullOrWhiteSpace(addon.InstallHint))
            {
                var abs = Path.GetFullPath(Path.Combine(clientPath, addon.InstallHint.Replace('/', Path.DirectorySeparatorChar)));
                // The install_hint path must lie strictly inside clientPath, where the client
                // folder itself does not count, and it must exist.
                if (IsInsideFolder(clientPath, abs) && Directory.Exists(abs)) return abs;
            }

            // 1) Přesně ExpectedFolderName (DBM-Cata)
            var expected = addon.ExpectedFolderName;
            var direct = Path.Combine(root, expected);
            // Path.Combine returns expected unchanged when it is rooted, and IsInsideFolder then
            // rejects that path.
            if (IsInsideFolder(root, direct) && Directory.Exists(direct)) return Path.GetFullPath(direct);

            // 2) case-insensitive match
            var normExpected = Norm(expected);
            // Norm keeps only letters and digits and upper-cases them, so 'dbm_cata' and
            // 'DBM-Cata' both become DBMCATA and match.
            foreach (var dir in Directory.EnumerateDirectories(root))
            {
                if (Norm(Path.GetFileName(dir) ?? "") == normExpected)
                    return Path.GetFullPath(dir);
            }

            // 3) fallback: adresář s .toc začínající normExpected
            foreach (var dir in Directory.EnumerateDirectories(root))
            {
                // Only folders with a .toc file at their top level qualify. The prefix test lets a
                // normalized name like DBMCOREEXTRA match DBMCORE, and the first match in
                // enumeration order wins.
                var hasToc = Directory.EnumerateFiles(dir, "*.toc", SearchOption.TopDirectoryOnly).Any();
                if (!hasToc) continue;

                var dn = Norm(Path.GetFileName(dir) ?? "");
                if (dn.StartsWith(normExpected)) return Path.GetFullPath(dir);
            }

            return null;
        }


        private static void DeleteDirectorySafe(string dir)
        {
            // A missing directory is a no-op. Read-only flags are cleared first because a
            // recursive Directory.Delete throws on read-only files. Per-file attribute failures
            // are ignored, and the final delete raises any remaining error.
            if (!Directory.Exists(dir)) return;

            // Remove read-only flags (can happen and guarantee delete works)
            foreach (var f in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
            {
                try
                {
                    var attr = File.GetAttributes(f);
                    if ((attr & FileAttributes.ReadOnly) != 0)
                        File.SetAttributes(f, attr & ~FileAttributes.ReadOnly);
                }
                catch { }
            }

            Directory.Delete(dir, recursive: true);
        }

        private static bool IsInsideFolder(string baseDir, string path)
        {
            // Both paths are made full before comparing. Base C:\Client with path
            // C:\Client\Interface\AddOns gives 'Interface\AddOns', which returns true. The base
            // itself gives '.', a sibling gives '..\X', and another drive gives a rooted path, and
            // all three return false.
            var rel = Path.GetRelativePath(Path.GetFullPath(baseDir), Path.GetFullPath(path));
            return rel != "." && rel != ".."
                && !rel.StartsWith(".." + Path.DirectorySeparatorChar)
                && !rel.StartsWith(".." + Path.AltDirectorySeparatorChar)
                && !Path.IsPathRooted(rel);
        }

        private static bool IsAddonInstalled(string clientPath, AddonItem a)
        {
            // An addon counts as installed when any step of FindInstalledAddonDir finds a folder.
            // Because that call resolves the AddOns root, it can create that folder.
            return FindInstalledAddonDir(clientPath, a) != null;
        }
    }
}
