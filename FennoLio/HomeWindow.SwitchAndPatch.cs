/*
 * Switches the window between expansions and drives the install, update, repair and play actions
 * for each one. SwitchToExpansion rebuilds the main area for the chosen expansion. It fixes the
 * account name and the realmlist in the client config, stores the built controls in _viewRefs, and
 * reattaches any job still running in _patchJobs. OnLauncherButtonClick reads the button's
 * LauncherState and hands a planning, download and verification delegate to
 * StartPatchInBackground. Pause, resume and cancel act on the expansion chosen by
 * GetActivePatchExpansion, and the per-expansion button visibility is kept in _patchUi. The file
 * also holds attribute-safe file writing helpers and two simulated progress loops with byte and
 * time formatters.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Input;
using FennoLio.Services;

namespace FennoLio
{
    public partial class HomeWindow : Window
    {
        private void ViewExpansion_Click(object? sender, RoutedEventArgs e)
        {
            // The button's Tag carries the expansion key, such as "mop". Clicks from other
            // senders, or a Tag that is not a string, are ignored.
            if (sender is Button btn && btn.Tag is string exp)
            {
                SwitchToExpansion(exp);
            }
        }

        /// <summary>
        /// Any failure while rebuilding the labels is swallowed, so a missing session or a
        /// formatting error leaves the old text in place.
        /// </summary>
        private void RefreshUILabels()
        {
            try
            {
                // Drapelul label-ului pentru user e dependent de exp activ
                if (UserNameText != null)
                    UserNameText.Text = Lf("Home.UsernameLabel", GetDisplayLoginFor(SelectedExpansion));
                // With no session the coin count is shown as 0.
                if (CoinsText != null)
                    CoinsText.Text = Lf("Home.CoinsLabel", _session?.Coins ?? 0);
            }
            catch { }
        }

        /// <summary>
        /// Mouse handler for the expansion icon; it always selects "mop".
        /// </summary>
        private void Mop_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            SwitchToExpansion("mop");
        }

        // === Comută UI-ul între expansions
        private void SwitchToExpansion(string expansionName)
        {
            // store currently selected expansion
            SelectedExpansion = expansionName;

            // rebuild username label quickly
            UserNameText.Text = Lf("Home.UsernameLabel", GetDisplayLoginFor(expansionName));

            // background per exp (mop -> mop.jpg; altfel background.jpg)
            string bgPath = expansionName switch
            {
                "mop" => "pack://application:,,,/Resources/mop.jpg",
                _ => "pack://application:,,,/Resources/background.jpg"
            };
            // The image follows the switch above: "mop" gets its own picture and every other key
            // falls back to the default background.
            BackgroundImage.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(bgPath, UriKind.Absolute));

            // ascunde panoul home, curăță zona principală
            HomePanel.Visibility = Visibility.Hidden;
            // The previous expansion's view is removed before the new one is added at the end, so
            // only one expansion view is in MainContent at a time.
            MainContent.Children.Clear();
            // The icon is dimmed to half opacity whenever another expansion is active.
            IconMop.Opacity = expansionName == "mop" ? 1.0 : 0.5;

            // ====== Account name pentru mop / wotlk ======
            try
            {
                // The account name is written only when a client path is configured, the expansion
                // is "mop" or "wotlk", and the session has a non-blank username for it. Errors are
                // swallowed.
                var p = FennoLio.Services.ConfigService.GetPath(expansionName);
                if (!string.IsNullOrWhiteSpace(p))
                {
                    if (expansionName.Equals("mop", StringComparison.OrdinalIgnoreCase) ||
                        expansionName.Equals("wotlk", StringComparison.OrdinalIgnoreCase))
                    {
                        var acc = _session.GetUsername(expansionName);
                        if (!string.IsNullOrWhiteSpace(acc)) EnsureAccountNameLegacy(p, acc);
                    }
                }
            }
            catch { }
            // This block repeats the same path lookup and account write as the one above, with the
            // same conditions.
            try
            {
                var path = FennoLio.Services.ConfigService.GetPath(expansionName);
                if (!string.IsNullOrWhiteSpace(path))
                {
                    if (expansionName.Equals("mop", StringComparison.OrdinalIgnoreCase) ||
                        expansionName.Equals("wotlk", StringComparison.OrdinalIgnoreCase))
                    {
                        var acc = _session.GetUsername(expansionName);
                        if (!string.IsNullOrWhiteSpace(acc)) EnsureAccountNameLegacy(path, acc);
                    }
                }
            }
            catch { }
            // ====== MoP: Config.wtf (portal) ======
            try
            {
                // The realmlist step runs for any expansion with a configured path;
                // EnsureRealmOrPortalFor itself acts only on "mop".
                var clientDir = FennoLio.Services.ConfigService.GetPath(expansionName);
                if (!string.IsNullOrWhiteSpace(clientDir))
                {
                    EnsureRealmOrPortalFor(expansionName, clientDir);
                }
            }
            catch { }

            // ====== BUILD VIEW & WIRE ======
            var refs = BuildExpansionView(expansionName);
            // The refs are stored under the expansion key and replace any earlier entry, so the
            // pause, resume and cancel handlers reach the controls now on screen.
            MainContent.Children.Add(refs.Root);

            // store refs
            _viewRefs[expansionName] = refs;

            // populate data
            _ = UpdateServerStatus(expansionName, refs.ServerStatus, refs.PlayButton);

            // If a job for this expansion is running, reattach & disable Refresh
            if (_patchJobs.TryGetValue(expansionName, out var job) && job.RunningTask is { IsCompleted: false })
            {
                // A job still running from an earlier visit sends its progress to the new bar and
                // text. The play button is locked, and the bar Tag is set to "patching".
                job.AttachUi(refs.ProgressBar, refs.ProgressInfo, Dispatcher);
                SetLauncherButtonState(refs.PlayButton, LauncherState.Patching);
                refs.PlayButton.IsHitTestVisible = false;
                refs.PlayButton.IsEnabled = false;
                refs.ProgressBar.Tag = "patching";

                // keep Search hidden while patching
                refs.SearchButton.Visibility = Visibility.Hidden;

                // IsPaused is a single static flag on PatchService, not per expansion, so it
                // decides whether Pause or Resume is shown here.
                bool paused = FennoLio.Services.PatchService.IsPaused;
                ShowPatchControls(expansionName, paused);
            }
            else
            {
                // With no running job, the patch controls are hidden and the Search button's
                // visibility is left to UpdateSearchVisibility.
                HidePatchControls(expansionName);
                UpdateSearchVisibility(expansionName); // ensure Search visible if no client
            }

            // wire buttons
            refs.RefreshButton.Click += async (_, __) =>
            {
                // Refresh clears the scan cache first, so the update check that follows does not
                // reuse an earlier scan result.
                InvalidateScanCache(expansionName);
                await RefreshExpansion(expansionName, refs.NewsList, refs.AddonsPanel, refs.StatusText, refs.ProgressBar);
                await CheckUpdatesAndSetButtonAsync(
    expansionName,
    refs.PlayButton,
    refs.ProgressBar,
    refs.ProgressInfo,
    refs.SearchButton,
    quick: false
);

                await UpdateServerStatus(expansionName, refs.ServerStatus, refs.PlayButton);
            };

            // The click is routed through OnLauncherButtonClick, which picks install, update,
            // repair or play from the button's Tag.
            refs.PlayButton.Click += async (_, __) =>
            {
                await OnLauncherButtonClick(expansionName, refs.PlayButton, refs.ProgressBar, refs.ProgressInfo);
            };

            // Search scans for an existing client and moves it into place for this expansion.
            refs.SearchButton.Click += async (_, __) =>
            {
                // Search = scan & move if found
                await SearchAndMoveClientAsync(
                    expansionName,
                    refs.PlayButton,
                    refs.SearchButton,
                    refs.ProgressBar,
                    refs.ProgressInfo
                );
            };

            // initial population (news/addons + detect state)
            _ = InitExpansionPanelAsync(expansionName, refs);

            // Invalidate background scan cache for this expansion
            InvalidateScanCache(expansionName);

            // Update top navigation
            RebuildTopNav();

            // Load latest patch after UI is ready
            LoadHomeLatestPatchAsync();
        }

        /// <summary>
        /// Runs the same three steps as the Refresh button, in order: news and addons, then the
        /// update check that sets the button state, then the server status.
        /// </summary>
        private async Task InitExpansionPanelAsync(string expansionName, ExpansionViewRefs refs)
        {
            await RefreshExpansion(expansionName, refs.NewsList, refs.AddonsPanel, refs.StatusText, refs.ProgressBar);
            await CheckUpdatesAndSetButtonAsync(
    expansionName,
    refs.PlayButton,
    refs.ProgressBar,
    refs.ProgressInfo,
    refs.SearchButton,
    quick: false
);
            await UpdateServerStatus(expansionName, refs.ServerStatus, refs.PlayButton);
        }

        /// <summary>
        /// Sets the read-only attribute only when it is missing. A missing file or any I/O error
        /// leaves things unchanged.
        /// </summary>
        private static void MakeReadOnly(string path)
        {
            try
            {
                if (!File.Exists(path)) return;
                var attrs = File.GetAttributes(path);
                if ((attrs & FileAttributes.ReadOnly) == 0)
                    File.SetAttributes(path, attrs | FileAttributes.ReadOnly);
            }
            catch { /* best-effort */ }
        }
        /// <summary>
        /// Clears only the read-only bit and keeps every other attribute. A missing file or an
        /// error is ignored.
        /// </summary>
        private static void MakeWritable(string path)
        {
            try
            {
                if (!File.Exists(path)) return;
                var attrs = File.GetAttributes(path);
                if ((attrs & FileAttributes.ReadOnly) != 0)
                    File.SetAttributes(path, attrs & ~FileAttributes.ReadOnly);
            }
            catch { /* best-effort */ }
        }
        /// <summary>
        /// Writes the text even over a read-only file by clearing the flag first. Unlike the two
        /// helpers above, errors here are not caught and reach the caller.
        /// </summary>
        private static void SafeWriteText(string path, string content, bool restoreReadOnly)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Remembers whether the file was read-only before the write, so the flag can be put
            // back only in that case.
            bool wasReadOnly = false;
            if (File.Exists(path))
            {
                var attrs = File.GetAttributes(path);
                wasReadOnly = (attrs & FileAttributes.ReadOnly) != 0;
                if (wasReadOnly)
                    File.SetAttributes(path, attrs & ~FileAttributes.ReadOnly);
            }
            // normalize before write
            var normalized = content.Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", "\r\n");
            // UTF-8 is written without a byte-order mark.
            File.WriteAllText(path, normalized, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
            // The file exists after a successful write, so in practice read-only is restored only
            // when it was set before.
            if (restoreReadOnly && (wasReadOnly || !File.Exists(path)))
                MakeReadOnly(path);
        }
        /// <summary>
        /// Returns true when the file's text matches the content after line endings are unified and
        /// the text is trimmed, so a trailing newline or a CRLF against LF difference still counts
        /// as equal. A missing or unreadable file gives false.
        /// </summary>
        private static bool FileTextEquals(string path, string content)
        {
            string Norm(string s) => s.Replace("\r\n", "\n").Replace("\r", "\n").Trim();
            try
            {
                if (!File.Exists(path)) return false;
                return string.Equals(Norm(File.ReadAllText(path)), Norm(content), StringComparison.Ordinal);
            }
            catch { return false; }
        }

        // ======= Realmlist enforcement =======
        private static void EnsurePortalRetail(string clientDir)
        {
            // Does nothing when the client folder is blank or does not exist; the WTF subfolder is
            // created if needed.
            if (string.IsNullOrWhiteSpace(clientDir) || !Directory.Exists(clientDir)) return;
            var cfg = Path.Combine(clientDir, "WTF", "Config.wtf");
            Directory.CreateDirectory(Path.GetDirectoryName(cfg)!);
            string cur = "";
            bool wasReadOnly = false;
            // The readonly flag is noted and cleared before reading, and put back after the write.
            // A failed read leaves cur empty, and the file is then rebuilt with only the
            // realmlist line.
            try { if (File.Exists(cfg)) { wasReadOnly = (File.GetAttributes(cfg) & FileAttributes.ReadOnly) != 0; MakeWritable(cfg); cur = File.ReadAllText(cfg, Encoding.UTF8); } } catch { }
            // The regex is case-insensitive and multiline, so it matches any whole line of the
            // form SET realmlist "…", whatever value is quoted.
            string line = "SET realmlist \"portal.game-realm.example\"";
            string pattern = @"(?im)^\s*SET\s+realmlist\s+""[^""]*""\s*$";
            // Every matching line is replaced by the fixed line. Because \s* before $ also takes
            // the trailing CR, the result ends in a bare LF, which SafeWriteText turns back into
            // CRLF.
            if (System.Text.RegularExpressions.Regex.IsMatch(cur ?? "", pattern))
                cur = System.Text.RegularExpressions.Regex.Replace(cur ?? "", pattern, line);
            else
                cur = (string.IsNullOrEmpty(cur) ? "" : cur.TrimEnd() + "\r\n") + line + "\r\n";
            // MakeWritable has already cleared the flag, so SafeWriteText sees a writable file.
            // The read-only state is restored by the next line instead.
            SafeWriteText(cfg, cur, restoreReadOnly: true);
            if (wasReadOnly) MakeReadOnly(cfg);
        }

        /// <summary>
        /// Pentru MoP: asigură/repară linia realmlist portal în WTF/Config.wtf.
        /// </summary>
        private static void EnsureRealmOrPortalFor(string expansion, string clientDir)
        {
            // Only "mop", compared without case, gets realmlist enforcement; any other expansion,
            // or a missing folder, returns at once.
            if (string.IsNullOrWhiteSpace(clientDir) || !Directory.Exists(clientDir))
                return;

            if ((expansion ?? "").ToLowerInvariant() == "mop")
            {
                EnsurePortalRetail(clientDir);
            }
        }

        /// <summary>
        /// Records the paused flag for the expansion and updates its buttons. `with` keeps the
        /// existing Visible value, and a missing entry is created from true and the paused flag.
        /// </summary>
        private void SetPausedUi(string expansion, bool isPaused)
        {
            if (_patchUi.TryGetValue(expansion, out var cur))
                _patchUi[expansion] = cur with { Paused = isPaused };
            else
                _patchUi[expansion] = new PatchUiState(true, isPaused);

            if (_viewRefs.TryGetValue(expansion, out var refs))
            {
                // Pause and Resume swap with each other, while Cancel stays visible in both
                // states.
                refs.PauseButton.Visibility = isPaused ? Visibility.Hidden : Visibility.Visible;
                refs.ResumeButton.Visibility = isPaused ? Visibility.Visible : Visibility.Hidden;
                refs.CancelButton.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Puts the pause, resume and cancel buttons back to the state saved in _patchUi. With no
        /// saved state, or one marked not visible, all three are hidden.
        /// </summary>
        private void RestorePatchControlsFor(string expansion)
        {
            if (!_viewRefs.TryGetValue(expansion, out var refs)) return;

            if (_patchUi.TryGetValue(expansion, out var ui) && ui.Visible)
            {
                refs.PauseButton.Visibility = ui.Paused ? Visibility.Hidden : Visibility.Visible;
                refs.ResumeButton.Visibility = ui.Paused ? Visibility.Visible : Visibility.Hidden;
                refs.CancelButton.Visibility = Visibility.Visible;
            }
            else
            {
                refs.PauseButton.Visibility = Visibility.Hidden;
                refs.ResumeButton.Visibility = Visibility.Hidden;
                refs.CancelButton.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Prefers the selected expansion when its job is still running. Otherwise it takes the
        /// first running job in dictionary enumeration order; a default pair has a null Key, which
        /// the blank check rejects.
        /// </summary>
        private string GetActivePatchExpansion()
        {
            if (!string.IsNullOrWhiteSpace(SelectedExpansion) &&
                _patchJobs.TryGetValue(SelectedExpansion, out var cur) &&
                cur.RunningTask is { IsCompleted: false })
            {
                return SelectedExpansion;
            }

            var first = _patchJobs.FirstOrDefault(
                x => x.Value.RunningTask is { IsCompleted: false }
            );

            if (!string.IsNullOrWhiteSpace(first.Key))
                return first.Key;

            // fallback
            return SelectedExpansion!;
        }
        private void Pause_Click(object? sender, RoutedEventArgs e)
        {
            var exp = GetActivePatchExpansion();

            // The pause acts on PatchService as a whole; exp only chooses which view's buttons
            // change.
            PatchService.PauseDownload();
            ShowPatchControls(exp, paused: true);
        }

        private void Resume_Click(object? sender, RoutedEventArgs e)
        {
            var exp = GetActivePatchExpansion();

            PatchService.ResumeDownload();
            ShowPatchControls(exp, paused: false);
        }

        private void Cancel_Click(object? sender, RoutedEventArgs e)
        {
            var exp = GetActivePatchExpansion();

            // The pause flag is cleared before the job is cancelled, and the controls are then
            // shown in their unpaused state.
            PatchService.ResumeDownload();

            if (_patchJobs.TryGetValue(exp, out var job))
                job.Cancel();

            ShowPatchControls(exp, paused: false);
        }

        /// <summary>
        /// Not async: the patch work runs in the delegates handed to StartPatchInBackground, and
        /// this method returns a completed task at once. The catch below covers the setup steps
        /// done here, such as the Tag cast, path resolution and folder creation.
        /// </summary>
        private Task OnLauncherButtonClick(string expansion, Button btn, ProgressBar bar, TextBlock info)
        {
            try
            {
                // A null Tag is treated as Install. A Tag that is not a LauncherState fails the
                // cast and goes to ShowPatchFailure.
                var state = (LauncherState)(btn.Tag ?? LauncherState.Install);

                var clientDir = FennoLio.Services.ConfigService.GetPath(expansion);

                // With no configured path, the default target path is saved to the config before
                // the folder is created, so later lookups find it.
                if (string.IsNullOrWhiteSpace(clientDir))
                {
                    clientDir = GetClientTargetPath(expansion);
                    FennoLio.Services.ConfigService.SetPath(expansion, clientDir);
                }

                Directory.CreateDirectory(clientDir);

                // Search button: hide during any patch action
                CancelBackgroundScan(expansion);
                if (_viewRefs.TryGetValue(expansion, out var refs))
                    refs.SearchButton.Visibility = Visibility.Hidden;

                switch (state)
                {
                    case LauncherState.Install:
                    case LauncherState.Search:
                    case LauncherState.Update:
                        ShowPatchControls(expansion, paused: false);

                        StartPatchInBackground(expansion, btn, bar, info, async (ct, pr) =>
                        {
                            FennoLio.Services.HttpProgressHelper.SetStatus(bar, info, L("Patch.ScanningAndLoading"), busy: true);

                            // The flow tries a fast, non-strict plan first. Only when that finds
                            // nothing does it clean invalid patches and run the full plan, and it
                            // returns "Ready" when both are empty.
                            var (entries, _) = await PatchService.GetPatchlist(expansion, default);

                            var plan = await PatchService.PlanActionsFastAsync(expansion, clientDir, entries, strict: false, default);

                            if (plan.ToDownload.Count == 0)
                            {
                                await CleanInvalidPatchesAsync(expansion, clientDir, info);

                                var fullPlan = await PatchService.PlanActionsAsync(expansion, clientDir, entries, default);
                                if (fullPlan.ToDownload.Count == 0)
                                {
                                    FennoLio.Services.HttpProgressHelper.SetStatus(bar, info, L("Patch.Ready"), busy: false);
                                    return;
                                }

                                plan = fullPlan;
                            }

                            if (pr == null) FennoLio.Services.HttpProgressHelper.Bind(bar, info);

                            try
                            {
                                FennoLio.Services.HttpProgressHelper.SetStatus(bar, info, L("Patch.PreparingDownload"), busy: true);

                                await PatchService.DownloadAll(
                                    clientDir,
                                    plan.ToDownload,
                                    pr ?? FennoLio.Services.HttpProgressHelper.Bind(bar, info),
                                    ct
                                );
                            }
                            finally
                            {
                                // The download controller is disposed and cleared even when
                                // DownloadAll throws or is cancelled.
                                _currentDownloadController?.Dispose();
                                _currentDownloadController = null;
                            }

                            FennoLio.Services.HttpProgressHelper.SetStatus(bar, info, L("Patch.Verifying"), busy: true);

                            var recheck = await PatchService.PlanActionsFastAsync(expansion, clientDir, entries, strict: false, ct);
                            if (recheck.ToDownload.Count > 0)
                            {
                                await FennoLio.Services.PatchServiceHelpers.VerifyCandidatesMd5Async(clientDir, recheck, ct);
                                if (recheck.ToDownload.Count > 0)
                                {
                                    throw new InvalidOperationException($"Still {recheck.ToDownload.Count} file(s) missing. Try Repair.");
                                }
                            }

                            FennoLio.Services.HttpProgressHelper.SetStatus(bar, info, L("Patch.Ready"), busy: false);
                        });
                        break;

                    case LauncherState.Repair:
                        ShowPatchControls(expansion, paused: false);

                        // Repair cleans invalid patches first, then builds a strict fast plan and
                        // narrows it by MD5 before downloading.
                        StartPatchInBackground(expansion, btn, bar, info, async (ct, pr) =>
                        {
                            FennoLio.Services.HttpProgressHelper.SetStatus(bar, info, "Scanning files and loading…", busy: true);
                            var (entries, _) = await PatchService.GetPatchlist(expansion, ct);

                            await CleanInvalidPatchesAsync(expansion, clientDir, info);

                            var plan = await PatchService.PlanActionsFastAsync(expansion, clientDir, entries, strict: true, ct);

                            await FennoLio.Services.PatchServiceHelpers.VerifyCandidatesMd5Async(clientDir, plan, ct);

                            if (plan.ToDownload.Count > 0)
                            {
                                GetExpansionConfig(expansion);
                                _currentDownloadController = new DownloadController();

                                try
                                {
                                    FennoLio.Services.HttpProgressHelper.SetStatus(bar, info, L("Patch.PreparingDownload"), busy: true);
                                    await PatchService.DownloadAll(
                                        clientDir,
                                        plan.ToDownload,
                                        pr ?? FennoLio.Services.HttpProgressHelper.Bind(bar, info),
                                        ct);
                                }
                                finally
                                {
                                    _currentDownloadController?.Dispose();
                                    _currentDownloadController = null;
                                }
                            }

                            // A final full plan must come back empty; any mismatched files still
                            // left make the repair fail with their count.
                            var final = await PatchService.PlanActionsAsync(expansion, clientDir, entries, default);
                            if (final.ToDownload.Count > 0)
                                throw new InvalidOperationException($"Some files still mismatch ({final.ToDownload.Count}).");
                        });
                        break;

                    case LauncherState.Play:
                    default:
                        // Play, and any state not listed above, launch the client without
                        // patching.
                        PlayExpansion(expansion);
                        break;
                }
            }
            catch (Exception ex)
            {
                ShowPatchFailure(expansion, btn, info, ex.Message);
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Shows the error, then leaves the button in the Update state so that the next click
        /// retries patching. It also hides the patch controls and re-enables the button.
        /// </summary>
        private void ShowPatchFailure(string expansion, Button btn, TextBlock info, string message)
        {
            MessageBox.Show(this, message, L("Dlg.NotWowExe"), MessageBoxButton.OK, MessageBoxImage.Error);
            SetLauncherButtonState(btn, LauncherState.Update);
            info.Text = L("Patch.ErrorTryUpdate");
            HidePatchControls(expansion);
            UpdateSearchVisibility(expansion);
            btn.IsEnabled = true;
            btn.IsHitTestVisible = true;
        }

        /// <summary>
        /// A client counts as present only when both the executable and a Data folder exist. For
        /// "ww" the executable is looked for under a Retail subfolder.
        /// </summary>
        private static bool ClientLooksOk(string expansion, string clientDir)
        {
            if (string.IsNullOrWhiteSpace(clientDir) || !Directory.Exists(clientDir)) return false;
            string exe = expansion == "ww"
                ? Path.Combine(clientDir, "Retail", "Wow.exe")
                : Path.Combine(clientDir, "Wow.exe");
            string data = Path.Combine(clientDir, "Data");
            return File.Exists(exe) && Directory.Exists(data);
        }

        /// <summary>
        /// Resets the bar value and Tag, so the patching marker set during reattach is cleared.
        /// </summary>
        private void ForcePlayUI(string expansion, Button btn, ProgressBar bar, TextBlock info)
        {
            SetLauncherButtonState(btn, LauncherState.Play);
            bar.Tag = null;
            bar.Value = 0;
            info.Text = "Ready to play.";
            HidePatchControls(expansion);
            UpdateSearchVisibility(expansion);
        }

        /// <summary>
        /// Cancels every patch job when the window closes. Each cancel is wrapped separately, so
        /// one failure does not stop the rest.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            foreach (var kv in _patchJobs)
            {
                try { kv.Value.Cancel(); } catch { }
            }
        }

        /// <summary>
        /// Simulated progress: each file is split into 3 to 6 random steps, with a 60 ms delay per
        /// step. files must be positive, or the long division throws.
        /// </summary>
        private static async Task RunFakePatch(ProgressBar bar, TextBlock info, int files, long totalBytes)
        {
            var sw = Stopwatch.StartNew();
            var rand = new Random();
            long downloaded = 0;
            for (int i = 1; i <= files; i++)
            {
                int steps = rand.Next(3, 7);
                long fileSize = totalBytes / files;
                long fileDownloaded = 0;

                for (int s = 0; s < steps; s++)
                {
                    // Integer division can leave bytes unreported. For example, totalBytes 1000
                    // and files 3 give fileSize 333; with 4 steps each step adds 83, so the loop
                    // ends at 996 of 1000.
                    long add = Math.Min(fileSize / steps, totalBytes - downloaded);
                    downloaded += add;
                    fileDownloaded += add;

                    double percent = (downloaded * 100.0) / totalBytes;
                    bar.Value = percent;

                    // The elapsed time is floored at one second, so the early speed is not
                    // inflated. A speed of 1 B/s or less gives NaN, which FormatEta shows as a
                    // dash.
                    double speed = downloaded / Math.Max(1, sw.Elapsed.TotalSeconds);
                    double eta = speed > 1 ? (totalBytes - downloaded) / speed : double.NaN;
                    info.Text = $"Files: {i}/{files}  •  {FormatBytes(downloaded)}/{FormatBytes(totalBytes)}  •  {FormatBytes(speed)}/s  •  ETA: {FormatEta(eta)}";

                    await Task.Delay(60);
                }
            }
            sw.Stop();
        }
        /// <summary>
        /// Divides by 1024 until the value is below 1024 or TB is reached, with at most two
        /// decimals. For example, 1536 gives "1.5 KB".
        /// </summary>
        private static string FormatBytes(double bytes)
        {
            string[] sizes = { "B", "KB", "MB", "GB", "TB" };
            int order = 0;
            while (bytes >= 1024 && order < sizes.Length - 1) { order++; bytes /= 1024; }
            return $"{bytes:0.##} {sizes[order]}";
        }
        /// <summary>
        /// NaN or infinity gives a dash. Otherwise 125 s gives "02:05", and 3725 s gives "01:02:05"
        /// once an hour is reached.
        /// </summary>
        private static string FormatEta(double seconds)
        {
            if (double.IsNaN(seconds) || double.IsInfinity(seconds)) return "—";
            var ts = TimeSpan.FromSeconds(seconds);
            return ts.TotalHours >= 1 ? $"{(int)ts.TotalHours:D2}:{ts.Minutes:D2}:{ts.Seconds:D2}" : $"{ts.Minutes:D2}:{ts.Seconds:D2}";
        }
        /// <summary>
        /// Same scaling as FormatBytes: 1048576 gives "1 MB".
        /// </summary>
        static string HumanBytes(double b)
        {
            string[] u = { "B", "KB", "MB", "GB", "TB" };
            int i = 0;
            while (b >= 1024 && i < u.Length - 1) { b /= 1024; i++; }
            return $"{b:0.##} {u[i]}";
        }

        /// <summary>
        /// 3725 s gives "1 h 2 min 5 s", 125 s gives "2 min 5 s", and anything under a minute shows
        /// seconds only.
        /// </summary>
        static string HumanTime(TimeSpan t)
        {
            if (t.TotalHours >= 1) return $"{(int)t.TotalHours} h {t.Minutes} min {t.Seconds} s";
            if (t.TotalMinutes >= 1) return $"{(int)t.TotalMinutes} min {t.Seconds} s";
            return $"{t.Seconds} s";
        }

        /// <summary>
        /// A second simulated progress loop with fixed totals; the expansion argument is only
        /// checked for null.
        /// </summary>
        static async Task RunPatchAsync(string expansion, ProgressBar bar, TextBlock info)
        {
            ArgumentNullException.ThrowIfNull(expansion);

            int filesTotal = 45;                  // ex: 45 fișiere
            // 83886080 is 80 × 1024 × 1024.
            long bytesTotal = 83886080;           // ex: 80 MB în bytes
            int filesDone = 0;
            long bytesDone = 0;

            var sw = Stopwatch.StartNew();
            var rnd = new Random();

            while (bytesDone < bytesTotal)
            {
                // simulăm progres cu pași random <= 1MB
                int step = rnd.Next(128 * 1024, 1024 * 1024); // 128KB..1MB
                // Random.Next excludes its upper bound, so each step adds between 128 KB and just
                // under 1 MB, capped at the total so the loop ends exactly at bytesTotal.
                bytesDone = Math.Min(bytesDone + step, bytesTotal);

                // fake: după fiecare x pași bifăm 1 fișier
                if (rnd.NextDouble() < 0.25) filesDone = Math.Min(filesDone + 1, filesTotal);

                // calc viteza & ETA
                double speed = bytesDone / Math.Max(1, sw.Elapsed.TotalSeconds);   // B/s
                // Each step has a 25% chance to count one more file. filesDone is capped at
                // filesTotal and set to the full count after the loop.
                long remaining = bytesTotal - bytesDone;
                // The speed is always positive once bytes have been added, so the zero branch only
                // guards the division.
                var eta = TimeSpan.FromSeconds(speed > 0 ? remaining / speed : 0);

                // actualizează UI
                double percent = (bytesDone / (double)bytesTotal) * 100.0;
                bar.Value = percent;
                info.Text = $"Files {filesDone}/{filesTotal}  •  {HumanBytes(bytesDone)} / {HumanBytes(bytesTotal)}  •  {HumanBytes(speed)}/s  •  ~{HumanTime(eta)}";

                await Task.Delay(120); // „viteză” de animație
            }

            // final
            filesDone = filesTotal;
            // The final text reports all files and bytes as done.
            bar.Value = 100;
            info.Text = $"Files {filesDone}/{filesTotal} • {HumanBytes(bytesTotal)} / {HumanBytes(bytesTotal)} • Done";
        }

    }
}
