/*
 * Runs the launcher's main window and its client scan and patch flow. The constructor fills the
 * header, loads the scan cache and the last-played entry, starts a 60-second status timer and a
 * 2-minute notification timer, builds the home UI, and then starts the first loads without
 * awaiting them. A client that is found is either scanned against the patch list for missing files
 * or, when the user picks one with a file dialog, moved or copied into the install root. After
 * that, StartPatchInBackground runs the cleanup, plan and download work on the thread pool as one
 * PatchJob per expansion code. OnPatchJobEnded restores the view on the UI thread when that job
 * ends. Scan-cache state lives in memory dictionaries and in JSON files kept in the client folder
 * or LocalAppData, and every control write from background code is marshalled through the Ui
 * helpers or the Dispatcher.
 */
using Newtonsoft.Json;
using FennoLio.Services;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Threading;
using static FennoLio.Services.PatchService;
using MessageBox = System.Windows.MessageBox;
using Path = System.IO.Path;

namespace FennoLio
{
    /// <summary>
    /// Main launcher window with News / Play / Patch UI.
    /// </summary>
    public partial class HomeWindow : Window
    {
        // --- Home render constants ---
        private const string HOME_URL = "https://launcher-portal.example/";

        // Dashboard pages:
        private const string HOME_SUPPORT_URL = "https://launcher-portal.example/dashboard/support";
        private const string HOME_DONATE_URL  = "https://launcher-portal.example/dashboard/donate";
        private const string HOME_BUY_URL     = "https://launcher-portal.example/dashboard/shop";

        private readonly UserSession _session;

        // Header timers
        private readonly DispatcherTimer statusTimer;
        private readonly DispatcherTimer notifTimer;
        private TextBlock _eventCardText;
        private Border _eventCard;
        private DispatcherTimer _eventCountdownTimer;
        private string _nextNotificationUrl = null;
        private LastPlayed _lastPlayed;
        private FennoLio.Services.DownloadController _currentDownloadController;

        // "home" while the home panel shows, else the code of the open expansion view.
        private string SelectedExpansion { get; set; } = "home";

        // Per-expansion state; an expansion view is rebuilt on every switch, its refs replaced here.
        private readonly Dictionary<string, FennoLio.Services.PatchJob> _patchJobs = new();
        /// <summary>
        /// Keyed by expansion code. Whenever a view is rebuilt its entry is replaced, so code that
        /// runs later (timer ticks, OnPatchJobEnded) must look refs up again instead of holding old
        /// ones.
        /// </summary>
        private readonly Dictionary<string, ExpansionViewRefs> _viewRefs = new();
        private readonly Dictionary<string, PatchUiState> _patchUi = new();
        /// <summary>
        /// Replaced wholesale by LoadScanCache and written whole by both SaveScanCache overloads;
        /// it starts as a case-insensitive dictionary.
        /// </summary>
        private Dictionary<string, ScanCacheRecord> _persistScanCache = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keys have the form "expansion|…", because InvalidateScanCache removes every key starting
        /// with the expansion code followed by '|'. Each value holds the check time, the
        /// missing-file count and the manifest tag.
        /// </summary>
        private readonly Dictionary<string, (DateTime CheckedUtc, int Missing, string ManifestTag)> _scanCache = new();
        /// <summary>
        /// At most one token source per expansion; CancelBackgroundScan cancels it, disposes it and
        /// removes the entry.
        /// </summary>
        private readonly Dictionary<string, CancellationTokenSource> _scanCts = new();
        private readonly List<NotificationItem> _lastNotifications = new();

        /// <summary>
        /// Order matters here: controls exist only after InitializeComponent, and the caches and
        /// the last-played entry are loaded before the panels and labels that may read them are
        /// built.
        /// </summary>
        public HomeWindow(UserSession session)
        {
            InitializeComponent();
            _session = session;
            _eventCard = EventCard;
            _eventCardText = EventCardText;
            VersionLabel.Text = "v" + GetLocalVersion();
            SetCurrentLang(SettingsService.CurrentLang());
            // The persistent cache is loaded for the fixed code "mop", which gives
            // _persistScanCache content before any expansion view is opened.
            LoadScanCache("mop");
            _lastPlayed = LoadLastPlayed();

            // Each tick reloads every server status. It then refreshes the status label and the
            // play button of the open view, but only when _viewRefs holds refs under
            // SelectedExpansion.
            statusTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
            statusTimer.Tick += async (_, __) =>
            {
                await LoadServerStatuses();
                if (_viewRefs.TryGetValue(SelectedExpansion, out var refs))
                    await UpdateServerStatus(SelectedExpansion, refs.ServerStatus, refs.PlayButton);
            };
            statusTimer.Start();

            // Notifications refresh on their own slower 2-minute cycle, independent of the status
            // timer.
            notifTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(2) };
            notifTimer.Tick += async (_, __) => await RefreshNotifications();
            notifTimer.Start();

            ShowHomePanel();
            RefreshUILabels();
            RefreshContinueCardUI();

            // These three loads are started and discarded, so the constructor returns without
            // waiting for the network and the window can show at once.
            _ = LoadServerStatuses();
            _ = RefreshNotifications();
            _ = LoadHomeLatestPatchAsync();
        }

        // The resource string for key, or the key itself when it is missing.
        private static string L(string key) => Application.Current?.TryFindResource(key) as string ?? key;

        /// <summary>
        /// Formats the localized template with args. When the key is missing, L returns the key
        /// itself, so "Patch.ScanningCount" would show as plain text with the arguments dropped,
        /// because it holds no placeholders.
        /// </summary>
        private static string Lf(string key, params object[] args) => string.Format(L(key), args);

        // ---------------- UI helpers ----------------

        private static void Ui(TextBlock tb, string text)
        {
            // On the control's own thread the text is set at once; from any other thread it is
            // queued with BeginInvoke, so the write may land after the caller has moved on.
            if (tb.Dispatcher.CheckAccess()) tb.Text = text;
            else tb.Dispatcher.BeginInvoke(new Action(() => tb.Text = text));
        }

        private void Ui(Action ui)
        {
            // Same rule as the TextBlock overload, but through the window's Dispatcher, for
            // batches of control updates.
            if (Dispatcher.CheckAccess()) ui();
            else Dispatcher.BeginInvoke(ui);
        }

        /// <summary>
        /// Counts patch-list entries whose file is absent under clientDir; only existence is
        /// checked, not size or content. For example, 200 entries with 3 absent end in the Update
        /// state with a count of 3.
        /// </summary>
        private async Task ScanClientWithProgressAsync(
            string expansion, string clientDir,
            ProgressBar bar, TextBlock info, Button playBtn, Button searchBtn)
        {
            try
            {
                Ui(() =>
                {
                    // Tag "update" marks the bar as showing a scan; MakeUiProgress only sets its
                    // own tag when Tag is null, so this value survives later progress reports.
                    bar.Tag = "update";
                    bar.Value = 0;
                    info.Text = L("Patch.ScanningClient");
                });

                var (list, _) = await PatchService.GetPatchlist(expansion);
                // total and i drive the percentage, and missing decides the final button state.
                int total = list.Count, i = 0, missing = 0;

                foreach (var pf in list)
                {
                    // Manifest paths use '/', which is turned into the local separator before
                    // combining. For example, "Data/patch-x.mpq" becomes Data\patch-x.mpq under
                    // clientDir on Windows.
                    var abs = Path.Combine(clientDir, pf.Rel.Replace('/', Path.DirectorySeparatorChar));
                    if (!File.Exists(abs)) missing++;
                    i++;
                    // Math.Max keeps the division defined for an empty list, although the loop
                    // body never runs then. After 50 of 200 entries the bar shows 25.
                    double pct = (double)i / Math.Max(1, total) * 100.0;
                    Ui(() => { bar.Value = pct; info.Text = Lf("Patch.ScanningCount", i, total, missing); });
                    // Yielding lets the dispatcher process the queued UI updates between files, so
                    // the window stays responsive during a long scan.
                    await Task.Yield();
                }

                Ui(() =>
                {
                    // Any missing file means Update; none, including the case of an empty patch
                    // list, means Play.
                    if (missing > 0)
                    {
                        SetLauncherButtonState(playBtn, LauncherState.Update);
                        info.Text = Lf("Patch.UpdatesAvailable", missing);
                    }
                    else
                    {
                        SetLauncherButtonState(playBtn, LauncherState.Play);
                        info.Text = L("Patch.UpToDate");
                    }
                    if (searchBtn != null) searchBtn.Visibility = Visibility.Collapsed;
                });
            }
            catch (Exception ex)
            {
                // Any failure, including the patch-list download, shows the message and leaves the
                // button on Update so the user can try again.
                Ui(() =>
                {
                    info.Text = Lf("Patch.ScanFailed", ex.Message);
                    SetLauncherButtonState(playBtn, LauncherState.Update);
                });
            }
        }

        /// <summary>
        /// Returns an empty sequence instead of throwing when the folder cannot be opened for
        /// permission or I/O reasons, so callers can loop over the result without a try block.
        /// </summary>
        private static IEnumerable<string> SafeEnumerateDirectories(string path)
        {
            try { return Directory.EnumerateDirectories(path); }
            catch (UnauthorizedAccessException) { return Array.Empty<string>(); }
            catch (IOException) { return Array.Empty<string>(); }
        }

        /// <summary>
        /// Same rule as SafeEnumerateDirectories, for files that match searchPattern.
        /// </summary>
        private static IEnumerable<string> SafeEnumerateFiles(string path, string searchPattern)
        {
            try { return Directory.EnumerateFiles(path, searchPattern); }
            catch (UnauthorizedAccessException) { return Array.Empty<string>(); }
            catch (IOException) { return Array.Empty<string>(); }
        }

        // ----- Persistent scan-cache (JSON in AppData) to speed up Home -----

        private static string ScanCacheFile =>
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "FennoLio", "scan_cache.json");

        /// <summary>
        /// A missing file, a file whose JSON is the literal null, or any read or parse error all
        /// leave an empty case-insensitive dictionary, so callers never see null.
        /// </summary>
        private void LoadScanCache(string expansion)
        {
            try
            {
                // GetScanCacheFile may create folders as a side effect, even when the file is only
                // being read.
                var file = GetScanCacheFile(expansion);
                if (File.Exists(file))
                {
                    var json = File.ReadAllText(file);
                    _persistScanCache = JsonConvert.DeserializeObject<Dictionary<string, ScanCacheRecord>>(json)
                                      ?? new Dictionary<string, ScanCacheRecord>(StringComparer.OrdinalIgnoreCase);
                }
                else
                {
                    _persistScanCache = new Dictionary<string, ScanCacheRecord>(StringComparer.OrdinalIgnoreCase);
                }
            }
            catch
            {
                _persistScanCache = new Dictionary<string, ScanCacheRecord>(StringComparer.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Writes the whole dictionary as indented JSON to the expansion's cache file; failures are
        /// swallowed, so the cache then lives only in memory.
        /// </summary>
        private void SaveScanCache(string expansion)
        {
            try
            {
                var file = GetScanCacheFile(expansion);
                var dir = Path.GetDirectoryName(file)!;
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                var json = JsonConvert.SerializeObject(_persistScanCache, Formatting.Indented);
                File.WriteAllText(file, json);
            }
            catch { /* no-op */ }
        }
        
        /// <summary>
        /// Picks scan cache path: client directory if exists, otherwise per-expansion AppData folder.
        /// </summary>
        private static string GetScanCacheFile(string expansion)
        {
            // First choice: client config directory
            var clientPath = FennoLio.Services.ConfigService.GetPath(expansion);
            // When a client folder is configured and exists, the cache goes into its ".psycho"
            // subfolder; otherwise it goes to
            // LocalAppData\FennoLio\scan_cache\scan_cache_{expansion}.json. The file used for one
            // expansion therefore changes once its client folder appears.
            if (!string.IsNullOrWhiteSpace(clientPath) && Directory.Exists(clientPath))
            {
                var psyDir = Path.Combine(clientPath, ".psycho");
                // CreateDirectory does nothing when the folder already exists, so this is safe to
                // call on every lookup.
                Directory.CreateDirectory(psyDir);
                return Path.Combine(psyDir, "scan_cache.json");
            }

            // Fallback: AppData per-expansion
            var root = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "FennoLio", "scan_cache");
            Directory.CreateDirectory(root);
            return Path.Combine(root, $"scan_cache_{expansion}.json");
        }

        /// <summary>
        /// Unlike GetScanCacheFile, this falls back to the default install target when no path is
        /// configured. That target throws for any code other than "mop", and the folder is created
        /// either way.
        /// </summary>
        private static string GetCacheFileFor(string expansion)
        {
            // Prefer saving into the client dir (if configured), otherwise LocalAppData
            var clientPath = FennoLio.Services.ConfigService.GetPath(expansion);
            if (string.IsNullOrWhiteSpace(clientPath))
                clientPath = GetClientTargetPath(expansion); // same default we use for downloads

            // This creates the client folder itself, for example root\NorreZo for "mop" when no
            // path is configured yet.
            Directory.CreateDirectory(clientPath);
            return Path.Combine(clientPath, ".psy_scan_cache.json");
        }

        /// <summary>
        /// Returns null for a missing file and for any error, including the unknown-expansion
        /// exception from GetCacheFileFor.
        /// </summary>
        private static ScanCacheRecord TryLoadScanCache(string expansion)
        {
            try
            {
                var file = GetCacheFileFor(expansion);
                if (!File.Exists(file)) return null;
                var txt = File.ReadAllText(file);
                return JsonConvert.DeserializeObject<ScanCacheRecord>(txt);
            }
            catch { return null; }
        }

        /// <summary>
        /// Writes a single record to the client-root cache file; I/O and path errors are ignored.
        /// </summary>
        private static void SaveScanCache(string expansion, ScanCacheRecord rec)
        {
            try
            {
                var file = GetCacheFileFor(expansion);
                var txt = JsonConvert.SerializeObject(rec, Formatting.Indented);
                File.WriteAllText(file, txt);
            }
            catch { /* ignore I/O errors */ }
        }

        /// <summary>
        /// Cheap client fingerprint: client exe size/mtime + Data folder mtime + mpq count.
        /// </summary>
        private static string MakeClientFingerprint(string expansion, string clientPath)
        {
            // Joins the executable's size, its write time in ticks, the Data folder's write time
            // in ticks and the top-level .mpq count as "len:ticks:ticks:count". It then hashes
            // that text into 40 uppercase hex characters, so two fingerprints can be compared as
            // strings.
            try
            {
                // For "ww" the executable sits under _retail_, while the Data folder below is
                // always taken from the client root. Reading Length on a missing file throws,
                // which ends in the empty-string result.
                var exe = new FileInfo(expansion == "ww"
                    ? Path.Combine(clientPath, "_retail_", "Wow.exe")
                    : Path.Combine(clientPath, "Wow.exe"));
                var dataDir = Path.Combine(clientPath, "Data");
                // A missing Data folder contributes 0 ticks instead of failing.
                var dataTs = Directory.Exists(dataDir) ? Directory.GetLastWriteTimeUtc(dataDir) : DateTime.MinValue;
                long mpqCount = 0;
                // A listing failure leaves the count at 0, and the fingerprint is still produced.
                try { mpqCount = Directory.EnumerateFiles(dataDir, "*.mpq", SearchOption.TopDirectoryOnly).LongCount(); }
                catch { /* ignore */ }

                var txt = $"{exe.Length}:{exe.LastWriteTimeUtc.Ticks}:{dataTs.Ticks}:{mpqCount}";
                return Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(txt)));
            }
            catch { return ""; }
        }

        /// <summary>
        /// Cancel and Dispose are guarded one by one, so a token source that was already disposed
        /// cannot stop the entry from being removed.
        /// </summary>
        private void CancelBackgroundScan(string expansion)
        {
            if (_scanCts.TryGetValue(expansion, out var cts))
            {
                try { cts.Cancel(); } catch { }
                try { cts.Dispose(); } catch { }
            }
            _scanCts.Remove(expansion);
        }

        /// <summary>
        /// True only for a job whose RunningTask is set and not completed; a job with a null task
        /// counts as idle.
        /// </summary>
        private bool IsPatchRunning(string expansion)
        {
            return _patchJobs.TryGetValue(expansion, out var job)
                   && job.RunningTask is { } t && !t.IsCompleted;
        }

        /// <summary>
        /// True only for a configured, non-blank path whose directory exists now.
        /// </summary>
        private static bool ClientExists(string expansion)
        {
            var path = FennoLio.Services.ConfigService.GetPath(expansion);
            return !string.IsNullOrWhiteSpace(path) && Directory.Exists(path);
        }

        /// <summary>
        /// Converts a limit in KB/s into a label: 0 or less gives "Unlimited", 512 gives "512
        /// KB/s", 1536 gives "1.5 MB/s" and 2048 gives "2 MB/s".
        /// </summary>
        private static string FormatLimiterForUi(int kbps)
        {
            if (kbps <= 0) return "Unlimited";
            if (kbps < 1024) return $"{kbps} KB/s";
            var mb = kbps / 1024.0;
            return $"{mb:0.##} MB/s";
        }

        /// <summary>
        /// An unknown code throws instead of returning null, so callers such as
        /// TryGetRemoteTagAsync fail early.
        /// </summary>
        private static ExpansionConfig GetExpansionConfig(string expansion)
        {
            if (_expansions.TryGetValue(expansion, out var cfg))
                return cfg;
            throw new InvalidOperationException($"Unknown expansion code '{expansion}'.");
        }

        /// <summary>
        /// Creates a Progress that updates UI safely using weak refs.
        /// </summary>
        private Progress<(long Done, long Total, string Label)> MakeUiProgress(
            string expansion,
            WeakReference<ProgressBar> barRef,
            WeakReference<TextBlock> infoRef)
        {
            // Progress<T> posts to the context that was captured when it was created, and the
            // handler then queues again on the Dispatcher. The weak references let the bar and the
            // label be collected when the view is rebuilt; a report that arrives after that is
            // dropped.
            ArgumentNullException.ThrowIfNull(expansion);

            return new Progress<(long Done, long Total, string Label)>(tuple =>
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (!barRef.TryGetTarget(out var bar) || !infoRef.TryGetTarget(out var info))
                        return;

                    var (done, total, label) = tuple;
                    // A total of zero or less means the size is unknown, so the bar switches to
                    // indeterminate and only the label is updated.
                    if (total <= 0)
                    {
                        if (!bar.IsIndeterminate) bar.IsIndeterminate = true;
                        UpdateProgress(label);
                        return;
                    }

                    if (bar.IsIndeterminate) bar.IsIndeterminate = false;
                    double p = (double)done / total * 100.0;
                    // Clamped to 0–100; for example, done 150 of total 100 gives 150, which is
                    // shown as 100.
                    if (p < 0) p = 0; else if (p > 100) p = 100;
                    bar.Value = p;
                    if (bar.Tag is null) bar.Tag = "patching";
                    UpdateProgress(label);
                }));
            });
        }

        /// <summary>
        /// Starts (or skips) a PatchJob that runs the provided work delegate.
        /// </summary>
        private void StartPatchInBackground(
            string expansion,
            Button playBtn,
            ProgressBar bar,
            TextBlock info,
            Func<CancellationToken, IProgress<(long Done, long Total, string Label)>, Task> work)
        {
            // If a job is already running for this expansion, do nothing.
            if (_patchJobs.TryGetValue(expansion, out var existing)
                && existing.RunningTask is { } t && !t.IsCompleted)
            {
                // A second start while the task is still running returns here without touching the
                // UI, so the running job keeps its bars and labels.
                return;
            }

            // Background scanning is no longer needed.
            CancelBackgroundScan(expansion);

            // Fresh job
            var job = new FennoLio.Services.PatchJob(expansion);
            // Replaces any finished job for this expansion; IsPatchRunning and the guard above
            // read this entry.
            _patchJobs[expansion] = job;

            // UI wiring
            job.AttachUi(bar, info, Dispatcher);

            // File-level bar (if present)
            ProgressBar fileBar = null;
            // The file bar is captured now, so the callback keeps writing to this instance even if
            // _viewRefs is later replaced by a rebuilt view.
            if (_viewRefs.TryGetValue(expansion, out var refs))
                fileBar = refs.FileProgressBar;

            // File-level progress callback
            var filePg = new Progress<double>(pct =>
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    UpdateAllProgressRefs(expansion, pct);
                    if (fileBar != null)
                        fileBar.Value = pct;
                }));
            });
            // FileProgress is a static member of PatchService, so the callback of the most
            // recently started job receives file-level progress for any expansion.
            PatchService.FileProgress = filePg;

            // Overall progress for the patching job
            var progress = job.CreateProgress(Dispatcher);

            // Common reset of bars
            SetLauncherButtonState(playBtn, LauncherState.Patching);
            bar.Tag = "patching";
            bar.IsIndeterminate = false;
            // The bars are reset before the work starts, so a finished or failed run leaves no old
            // percentage on screen.
            bar.Value = 0;
            if (fileBar != null)
            {
                fileBar.IsIndeterminate = false;
                fileBar.Value = 0;
                fileBar.Visibility = Visibility.Visible;
            }

            // Initial UI state
            info.Text = L("Patch.DownloadingVerifying");
            // The label update is queued rather than run inline, so it happens after the current
            // UI work completes.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                UpdateProgress(info.Text);
            }));

            // Start the actual work
            job.RunningTask = Task.Run(() => work(job.CancelToken, progress));
            // Task.Run with an async delegate unwraps, so RunningTask covers the whole work and
            // not just its first synchronous part. The continuation uses the scheduler of the
            // current context, so this method must be called on the UI thread, and OnPatchJobEnded
            // then runs there.
            job.RunningTask.ContinueWith(t => OnPatchJobEnded(expansion, t), TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// Puts the expansion's current view back once its patch task has ended; a failed job
        /// leaves the button on Repair.
        /// </summary>
        private void OnPatchJobEnded(string expansion, Task task)
        {
            // Uses the refs registered now, not those from the start; with no view registered for
            // the expansion the end is not shown.
            if (!_viewRefs.TryGetValue(expansion, out var refs)) return;

            // Cancellation can arrive as a canceled task or as a fault whose base exception is
            // OperationCanceledException; both return the view to Update with the patch controls
            // hidden.
            if (task.IsCanceled || task.Exception?.GetBaseException() is OperationCanceledException)
            {
                SetLauncherButtonState(refs.PlayButton, LauncherState.Update);
                HidePatchControls(expansion);
            }
            else if (task.IsFaulted)
            {
                // A failure shows the base exception's message and leaves the button on Repair; a
                // success switches the view to the play state.
                ShowPatchFailure(expansion, refs.PlayButton, refs.ProgressInfo, task.Exception!.GetBaseException().Message);
                SetLauncherButtonState(refs.PlayButton, LauncherState.Repair);
            }
            else
                ForcePlayUI(expansion, refs.PlayButton, refs.ProgressBar, refs.ProgressInfo);
        }

        /// <summary>
        /// Tag "pctHooked" marks that the handler is attached; a bar whose Tag holds any other
        /// value gets another handler on a later call.
        /// </summary>
        private static void HookPercentTextOnce(ProgressBar pb)
        {
            if ((pb.Tag as string) == "pctHooked") return;

            pb.ValueChanged += (_, __) =>
            {
                // Writes the rounded value into a "PercentText" element of the bar's template when
                // it has one, for example 42.7 as "43%"; otherwise nothing happens.
                if (pb.Template?.FindName("PercentText", pb) is TextBlock tb)
                    tb.Text = $"{pb.Value:0}%";
            };

            pb.Tag = "pctHooked";
        }

        // ---------------- Play / Patch flow ----------------

        /// <summary>
        /// Detects the install root when the app is run from inside 'Main':
        /// if CurrentDirectory is .../Main, returns its parent; otherwise looks for a parent that contains
        /// Main/NorreZo/MaximusFun/UnderSoul. Falls back to LocalAppData.
        /// </summary>
        private static string GetInstallRoot()
        {
            // First rule: a working directory named Main, compared without case, yields its
            // parent.
            try
            {
                var cd = Environment.CurrentDirectory;
                var di = new DirectoryInfo(cd);
                if (string.Equals(di.Name, "Main", StringComparison.OrdinalIgnoreCase))
                {
                    var parent = Directory.GetParent(cd);
                    if (parent != null)
                        return parent.FullName;
                }
            }
            catch { /* ignore */ }

            // Second rule: starting at the executable's folder, up to six folders upward are
            // tested for a Main, NorreZo, MaximusFun or UnderSoul subfolder. For an exe in
            // X\Main\bin, bin and Main fail and X is returned.
            try
            {
                var exe = Process.GetCurrentProcess().MainModule?.FileName ?? AppContext.BaseDirectory;
                var di = new DirectoryInfo(Path.GetDirectoryName(exe)!);

                // Moving past a drive root makes di null, which ends the loop early.
                for (int i = 0; i < 6 && di != null; i++, di = di.Parent!)
                {
                    if (di.GetDirectories("Main").Length > 0 ||
                        di.GetDirectories("NorreZo").Length > 0 ||
                        di.GetDirectories("MaximusFun").Length > 0 ||
                        di.GetDirectories("UnderSoul").Length > 0)
                        return di.FullName;
                }
            }
            catch { /* ignore */ }

            // When neither rule matches, LocalAppData\FennoLio is created and used.
            var fallback = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "FennoLio");
            Directory.CreateDirectory(fallback);
            return fallback;
        }

        /// <summary>
        /// Chooses the target client directory based on the selected expansion.
        /// </summary>
        private static string GetClientTargetPath(string expansion)
        {
            // Only "mop" is mapped, to root\NorreZo; any other code throws.
            var root = GetInstallRoot();
            return expansion switch
            {
                "mop" => Path.Combine(root, "NorreZo"),
                _ => throw new Exception("Unknown expansion")
            };
        }

        /// <summary>
        /// Moves the client from <paramref name="sourceRoot"/> into <paramref name="targetRoot"/>.
        /// Tries a fast move; falls back to copy+delete.
        /// </summary>
        private async Task MoveClientSafeAsync(
            string sourceRoot,
            string targetRoot,
            IProgress<(long Done, long Total, string Label)> progress,
            CancellationToken ct = default)
        {
            // Path roots decide the method: on the same volume a directory rename is possible,
            // while across volumes only a copy works.
            var src = Path.GetPathRoot(sourceRoot);
            var dst = Path.GetPathRoot(targetRoot);

            if (string.Equals(src, dst, StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    // Directory.Move fails when the destination exists, so any old target is
                    // deleted first and its parent folder is created.
                    if (Directory.Exists(targetRoot)) Directory.Delete(targetRoot, true);
                    Directory.CreateDirectory(Path.GetDirectoryName(targetRoot.TrimEnd(Path.DirectorySeparatorChar)) ?? targetRoot);
                    Directory.Move(sourceRoot, targetRoot);
                    // A rename has no steps to report, so one 1-of-1 report marks it done.
                    progress?.Report((1, 1, "Move directory"));
                }
                catch (UnauthorizedAccessException)
                {
                    // Only a permission failure of the rename falls back to the threaded copy;
                    // other exceptions propagate to the caller. Deleting the source afterwards is
                    // best-effort.
                    await Task.Run(() => CopyClientWithProgressSync(sourceRoot, targetRoot, progress!, ct), ct);
                    try { Directory.Delete(sourceRoot, true); } catch { /* ignore */ }
                }
            }
            else
            {
                // Across volumes the copy always runs, and the source is then removed without
                // reporting errors.
                await Task.Run(() => CopyClientWithProgressSync(sourceRoot, targetRoot, progress!, ct), ct);
                try { Directory.Delete(sourceRoot, true); } catch { /* ignore */ }
            }
            
            string wowExe, dataDir;
            // The layout that is checked follows SelectedExpansion, not the paths passed in:
            // _retail_ for "ww" and the folder root otherwise.
            if (SelectedExpansion.Equals("ww", StringComparison.OrdinalIgnoreCase))
            {
                wowExe = Path.Combine(targetRoot, "_retail_", "Wow.exe");
                dataDir = Path.Combine(targetRoot, "_retail_", "Data");
            }
            else
            {
                wowExe = Path.Combine(targetRoot, "Wow.exe");
                dataDir = Path.Combine(targetRoot, "Data");
            }

            // The move counts as done only when both the executable and the Data folder are
            // present in the target.
            if (!File.Exists(wowExe) || !Directory.Exists(dataDir))
                throw new Exception("Target validation failed after move/copy. Chybí Wow.exe nebo složka Data.");
        }

        /// <summary>
        /// Checks whether a lower-case file name is a patch-* or full-* MPQ.
        /// </summary>
        private static bool IsPatchFile(string lower) =>
    lower.EndsWith(".mpq") && PatchPrefixes.Any(p => lower.StartsWith(p));

        /// <summary>
        /// Removes outdated patch files that are not current on manifest; called before applying patch plan.
        /// </summary>
        private static async Task CleanInvalidPatchesAsync(string expansion, string clientPath, TextBlock info)
        {
            // Lists patch files in Data and Data\data that the current manifest no longer names,
            // and deletes them before a plan is made.
            try
            {
                var (list, _) = await PatchService.GetPatchlist(expansion);

                // Only file names are compared, lower-cased, so a manifest entry in any folder
                // allows a file of the same name in either swept folder.
                var allowed = list
                    .Select(p => Path.GetFileName(p.Rel).ToLowerInvariant())
                    .ToHashSet();

                // Files are kept unless they match the patch prefixes and are absent from the
                // manifest. For example, with the manifest naming only patch-a.mpq, a file
                // patch-b.mpq is deleted.
                void SweepPatchFolder(string folder)
                {
                    if (!Directory.Exists(folder)) {
                        Ui(info, L("Patch.CheckingAndDownloading"));
                        return;
                    }

                    foreach (var f in SafeEnumerateFiles(folder, "*.mpq"))
                    {
                        var name = Path.GetFileName(f);
                        if (!IsPatchFile(name.ToLowerInvariant()))
                            continue; // only patch-* / full-* 

                        // An empty manifest set deletes nothing, so a blank patch list never wipes
                        // the client's patches.
                        if (allowed.Count > 0 &&
                            !allowed.Contains(name.ToLowerInvariant()))
                        {
                            // A file that cannot be deleted is skipped silently; the label names
                            // each file that is removed.
                            try { File.Delete(f); Ui(info, Lf("Patch.DeletingOld", name)); } catch { }
                        }
                    }

                    Ui(info, L("Patch.CheckingAndDownloading"));
                    
                }

                // Both Data and its data subfolder are swept, each with the same rules.
                SweepPatchFolder(Path.Combine(clientPath, "Data"));
                SweepPatchFolder(Path.Combine(clientPath, "Data", "data"));
            }
            catch (Exception) { Ui(info, L("Patch.CheckingAndDownloading")); }
        }
        
        /// <summary>
        /// Opens a dialog to let the user pick an existing client Wow.exe, then moves/copies it into the launcher's
        /// expected 'NorreZo' root and starts patching in the background.
        /// </summary>
        private async Task<bool> SearchAndMoveClientAsync(
            string expansion, Button playBtn, Button searchBtn, ProgressBar bar, TextBlock info)
        {
            // Returns true once a patch job was requested, and false on cancel, a bad pick or any
            // error; each error path restores Update and shows the search button again.
            try
            {
                var ofd = new Microsoft.Win32.OpenFileDialog
                {
                    Title = "Najdi Wow.exe svého klienta",
                    Filter = "WoW executable|Wow.exe",
                    FileName = "Wow.exe",
                    CheckFileExists = true
                };
                // Closing the dialog without a pick leaves the UI untouched.
                if (ofd.ShowDialog() != true) return false;

                // Yielding lets the dispatcher finish closing the dialog before the file work
                // starts.
                await Task.Yield();
                var sourceRoot = Path.GetDirectoryName(ofd.FileName)!;

                // The chosen folder must hold a file named Wow.exe, whatever file the dialog
                // returned.
                if (!File.Exists(Path.Combine(sourceRoot, "Wow.exe")))
                {
                    MessageBox.Show(L("Dlg.NotWowExe"),
                                    L("Dlg.SearchTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
                }

                // Throws for any code without a target mapping; the general catch below turns that
                // into a message box.
                var target = GetClientTargetPath(expansion);

                SetLauncherButtonState(playBtn, LauncherState.Patching);
                bar.Tag = "patching";
                bar.Value = 0;

                // same folder => Just patch
                var norm = new Func<string, string>(p =>
                    Path.GetFullPath(p).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                // Paths are compared fully qualified and without trailing separators, so
                // "C:\Games\NorreZo\" equals "C:\Games\NorreZo"; the comparison is case-sensitive.
                if (norm(sourceRoot) == norm(target))
                {
                    info.Text = "Klient už je ve složce launcheru: " + target;
                    FennoLio.Services.ConfigService.SetPath(expansion, target);
                    // Realm or portal setup is best-effort and cannot stop patching.
                    try { EnsureRealmOrPortalFor(expansion, target); } catch { }
                    if (searchBtn != null) searchBtn.Visibility = Visibility.Collapsed;

                    // The work cleans outdated patches, builds a plan from the fresh patch list
                    // and downloads only what the plan lists, with the job's token.
                    StartPatchInBackground(expansion, playBtn, bar, info, async (ct, progress) =>
                    {
                        await CleanInvalidPatchesAsync(expansion, target, info);
                        var (list, _) = await PatchService.GetPatchlist(expansion);
                        var plan    = await PatchService.PlanActionsAsync(expansion, target, list);
                        if (plan.ToDownload.Count > 0)
                            await PatchService.DownloadAll(target, plan.ToDownload, progress, ct);
                    });

                    return true;
                }

                // Makes sure the target exists before the move; on the same volume
                // MoveClientSafeAsync deletes it again before renaming.
                Directory.CreateDirectory(target);

                var uiMoveProgress = MakeUiProgress(expansion,
                    new WeakReference<ProgressBar>(bar),
                    new WeakReference<TextBlock>(info));

                // The move is given no token, so it cannot be canceled; a failed validation throws
                // into the general catch.
                await MoveClientSafeAsync(sourceRoot, target, uiMoveProgress);
                FennoLio.Services.ConfigService.SetPath(expansion, target);

                // Opening the target folder in the shell is only a courtesy, and failures are
                // ignored.
                try { Process.Start(new ProcessStartInfo { FileName = target, UseShellExecute = true }); }
                catch { /* opening Explorer is best-effort */ }

                if (searchBtn != null) searchBtn.Visibility = Visibility.Collapsed;

                // Same steps as the same-folder branch, with the label reset before and after the
                // cleanup.
                StartPatchInBackground(expansion, playBtn, bar, info, async (ct, progress) =>
                {
                    Ui(info, L("Patch.CheckingAndDownloading"));
                    await CleanInvalidPatchesAsync(expansion, target, info);
                    Ui(info,L("Patch.CheckingAndDownloading"));
                    var (list, _) = await PatchService.GetPatchlist(expansion);
                    var plan = await PatchService.PlanActionsAsync(expansion, target, list);
                    if (plan.ToDownload.Count > 0)
                        await PatchService.DownloadAll(target, plan.ToDownload, progress, ct);
                });

                return true;
            }
            catch (UnauthorizedAccessException)
            {
                // Permission problems get their own dialog text; the UI state is reset as in every
                // other failure.
                MessageBox.Show(L("Dlg.SearchNoPermissions"),
                    L("Dlg.SearchErrorTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);

                SetLauncherButtonState(playBtn, LauncherState.Update);
                info.Text = L("Patch.ErrorTryUpdate");
                if (searchBtn != null) searchBtn.Visibility = Visibility.Visible;
                return false;
            }
            catch (Exception ex)
            {
                // Any other error, including a failed validation after the move, is shown with its
                // message.
                MessageBox.Show(ex.Message, L("Dlg.SearchErrorTitle"),
                    MessageBoxButton.OK, MessageBoxImage.Error);

                SetLauncherButtonState(playBtn, LauncherState.Update);
                info.Text = L("Patch.ErrorTryUpdate");
                if (searchBtn != null) searchBtn.Visibility = Visibility.Visible;
                return false;
            }
        }

        // ---------- Hashing / meta / fast updates helpers ----------

        // Try to get some remote tag to display in UI like "We have version with a tag X".
        private static async Task<string?> TryGetRemoteTagAsync(string expansion, CancellationToken ct)
        {
            // Sends a HEAD request to the manifest URL and returns the ETag without quotes, or
            // else Last-Modified as a UTC round-trip string; a non-success status gives null.
            var cfg = GetExpansionConfig(expansion);
            var url   = cfg.ManifestUrl;
            // The client lives only for this call; network and cancellation exceptions propagate
            // to the caller.
            using var http = new System.Net.Http.HttpClient();
            using var req  = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Head, url);
            using var resp = await http.SendAsync(req, System.Net.Http.HttpCompletionOption.ResponseHeadersRead, ct);
            if (!resp.IsSuccessStatusCode) return null;
            // ETag wins when both headers exist; with neither header the result is null.
            var etag = resp.Headers.ETag?.Tag?.Trim('"');
            var lm   = resp.Content.Headers.LastModified?.UtcDateTime.ToString("o");
            return etag ?? lm;
        }

        // --------------------------------------------------------
        // UI state
        // --------------------------------------------------------

        private void InvalidateScanCache(string expansion)
        {
            // memory cache
            foreach (var k in _scanCache.Keys.Where(k => k.StartsWith(expansion + "|")).ToList())
                _scanCache.Remove(k);

            // persistent cache
            _persistScanCache.Remove(expansion);
            // Persists the smaller dictionary; the parameterless overload picks the file by
            // SelectedExpansion, not by the expansion passed in.
            SaveScanCache();
        }
        
        /// <summary>
        /// Same write as SaveScanCache(expansion), with the file chosen from the expansion that is
        /// open now; errors are swallowed.
        /// </summary>
        private void SaveScanCache()
        {
            try
            {
                var file = GetScanCacheFile(SelectedExpansion);
                var dir = Path.GetDirectoryName(file)!;
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                var json = JsonConvert.SerializeObject(_persistScanCache, Formatting.Indented);
                File.WriteAllText(file, json);
            }
            catch { }
        }

        // V HomeWindow.xaml.cs – pomocná metoda pro cestu k persistentní cache
        private static string GetPersistCacheFile(string expansion)
        {
            // Primárně uložit do herní složky (hint pro launcher); pokud není nastavená cesta, vrací prázdný řetězec.
            var clientPath = FennoLio.Services.ConfigService.GetPath(expansion);
            // A blank configured path yields an empty string; a configured path is used as it is,
            // without checking or creating the folder.
            if (string.IsNullOrWhiteSpace(clientPath)) return "";
            // The file sits in the client root as ".psycho_scan_cache.json", apart from the
            // ".psycho" subfolder used by GetScanCacheFile.
            return Path.Combine(clientPath, ".psycho_scan_cache.json");
        }
        
    }
}
