/*
 * Downloads an update described by a RemoteMeta and hands off to an updater. Loading fills in the
 * version, date and changelog, each guarded so that a failure shows placeholders. The update
 * button clears UpdateService's download directory, then downloads and verifies each manifest file
 * in turn. A per-file progress reporter maps each file's progress onto one overall bar. Afterwards
 * it writes the updater manifest and version.json and calls StartMirrorAndExit. Later or Close
 * cancels a running download through _cts, marks the update as skipped and closes with a false
 * DialogResult.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using FennoLio.Services;
using static FennoLio.Services.UpdateService;

namespace FennoLio
{
    public partial class UpdateWindow : Window
    {
        private readonly RemoteMeta _meta;
        /// <summary>
        /// A new source is created for each update attempt, and Later or Close cancel it to stop
        /// the running download.
        /// </summary>
        private CancellationTokenSource? _cts;

        private static readonly JsonSerializerOptions JsonReadOptions = new() { PropertyNameCaseInsensitive = true };
        /// <summary>
        /// Indented output for the version.json written next to the downloaded files.
        /// </summary>
        private static readonly JsonSerializerOptions JsonWriteOptions = new() { WriteIndented = true };

        /// <summary>
        /// Set only by Later or Close, so the owner can read it after the dialog ends.
        /// </summary>
        public bool WasSkipped { get; private set; } = false;

        public UpdateWindow(RemoteMeta meta)
        {
            // A null meta throws before the XAML is built.
            _meta = meta ?? throw new ArgumentNullException(nameof(meta));
            InitializeComponent();
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Bar.Value = 0;
            Lbl.Text = "Ready to download...";
            LblDetail.Text = "";

            // Fill header from manifest/meta
            try
            {
                DetailVersion.Text = "Version:  " + (_meta.Version ?? "?");
                DetailDate.Text = "Date:     " + (_meta.Date ?? "?");
            }
            catch { }

            // Fetch changelog text
            try
            {
                string changelog = await UpdateService.GetChangelogAsync();
                // A blank changelog, or any failure while fetching it, shows a dash.
                Changelog.Text = string.IsNullOrWhiteSpace(changelog) ? "—" : changelog.Trim();
            }
            catch
            {
                Changelog.Text = "—";
            }
        }

        private async void BtnUpdate_Click(object sender, RoutedEventArgs e)
        {
            var list = _meta.Manifest;
            // A missing or empty manifest leaves the button enabled and downloads nothing.
            if (list is null || list.Length == 0)
            {
                Lbl.Text = "No files to update.";
                return;
            }

            _cts = new CancellationTokenSource();
            BtnUpdate.IsEnabled = false;

            try
            {
                // 1) Clean download dir
                UpdateService.CleanUpdateDir();

                // 2) Compute total bytes
                long totalBytesAll = 0;
                // Negative sizes count as 0. The sum is the denominator of the overall percentage.
                foreach (var f in list) totalBytesAll += Math.Max(0, f.Size);

                // When every size is 0, the total becomes 1 byte so that the bar math never
                // divides by zero.
                if (totalBytesAll <= 0)
                    totalBytesAll = 1; // avoid div by zero if sizes missing

                long totalBytesDownloadedAll = 0;

                int totalFiles = list.Length;
                int fileIndex = 0;

                // Files are downloaded one at a time, and each is awaited before the next starts.
                while (fileIndex < totalFiles)
                {
                    var f = list[fileIndex];
                    string fileName = f.Name;
                    long fileSizeBytes = Math.Max(0, f.Size);

                    // Each file gets a fresh stopwatch, so speed and ETA describe only the current
                    // file.
                    var sw = System.Diagnostics.Stopwatch.StartNew();

                    // The progress callback runs on the UI thread, because Progress captures the
                    // context it was created on, and can run after the loop has moved on; so this
                    // file's start total and position are taken here.
                    long cumulativeBefore = totalBytesDownloadedAll;
                    int filePosition = fileIndex + 1;

                    // Progress for THIS file -> translate to global percentage
                    var progress = new Progress<UpdateService.ProgressInfo>(prog =>
                    {
                        long fileBytes = prog.BytesReceived;

                        // Example: with 10 MB in total, 4 MB from finished files and 1 MB of this
                        // one, overall is 0.5 and the bar shows 50.
                        double overall = (double)(cumulativeBefore + fileBytes) / totalBytesAll;
                        Bar.Value = Math.Round(overall * 100.0, 1);

                        // The 0.0001 s floor keeps the first callback from dividing by zero.
                        double elapsed = Math.Max(0.0001, sw.Elapsed.TotalSeconds);
                        double speedBps = prog.BytesReceived / elapsed;                   // bytes/s
                        double remainingBytes = Math.Max(0, prog.TotalBytes - prog.BytesReceived);
                        // Example: 2 MB left at 1 MB/s gives 2 s. With no measured speed yet, the
                        // ETA is 0, which EtaString shows as 1s.
                        double etaSeconds = speedBps > 0 ? (remainingBytes / speedBps) : 0;

                        string humanDone = HumanBytes(prog.BytesReceived);
                        string humanTotal = HumanBytes(prog.TotalBytes);
                        string humanSpeed = HumanBytes(speedBps) + "/s";
                        string humanEta = EtaString(etaSeconds);

                        Lbl.Text = $"Downloading {fileName} ({filePosition}/{totalFiles})…";
                        LblDetail.Text = $"{humanDone} / {humanTotal}  •  {humanSpeed}  •  ETA {humanEta}";
                    });

                    // A cancellation or failure here jumps to the catch blocks, which enable the
                    // button again so the user can retry.
                    await UpdateService.DownloadAndVerifyAsync(f, progress, _cts.Token);

                    // After finishing a file, accumulate its size (now fully downloaded)
                    totalBytesDownloadedAll += fileSizeBytes;

                    fileIndex++;
                }


                // 3) Done
                Lbl.Text = "Done. Applying update…";
                LblDetail.Text = "";

                UpdateService.WriteManifestForUpdater(list);

                await Task.Delay(250);

                Lbl.Text = "Done. Applying update…";
                LblDetail.Text = "";

                UpdateService.WriteManifestForUpdater(list);

                // Persist remote meta next to the downloaded files
                try
                {
                    // A failure to write version.json is ignored and does not stop the hand-off.
                    string path = Path.Combine(UpdateService.UpdateDir, "version.json");
                    string json = JsonSerializer.Serialize(_meta, JsonWriteOptions);
                    File.WriteAllText(path, json);
                }
                catch { /* optional */ }

                await Task.Delay(250);
                // Reached only after every file has downloaded and both the updater manifest and
                // version.json have been written.
                UpdateService.StartMirrorAndExit(exeNameInMain: "FennoLio.exe");
            }

            catch (OperationCanceledException)
            {
                // Cancelling resets the bar. Any other error leaves the bar where it stopped and
                // shows the exception message.
                Lbl.Text = "Update canceled.";
                LblDetail.Text = "";
                Bar.Value = 0;
                BtnUpdate.IsEnabled = true;
            }
            catch (Exception ex)
            {
                Lbl.Text = "Update error: " + ex.Message;
                BtnUpdate.IsEnabled = true;
            }
        }

        private void BtnLater_Click(object sender, RoutedEventArgs e)
        {
            // Uses a null-conditional call because no download may have started yet.
            _cts?.Cancel();
            WasSkipped = true;
            // WPF allows DialogResult to be set only when the window was opened with ShowDialog,
            // and throws otherwise.
            DialogResult = false;
            Close();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            // Same as Later, closes the window
            BtnLater_Click(sender, e);
        }

        private void TitleBar_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Allow window dragging from the title bar
            if (e.ChangedButton == System.Windows.Input.MouseButton.Left)
            {
                DragMove();
            }
        }

        /// <summary>
        /// Divides by 1024 until the value is under 1024 or the unit is TB, then picks the
        /// precision by size. Plain bytes and values of 100 or more get whole numbers, values from
        /// 10 get one decimal, and smaller values get two. Example: 1536 gives 1.50 KB and 15728640
        /// gives 15.0 MB.
        /// </summary>
        private static string HumanBytes(double bytes)
        {
            string[] units = { "B", "KB", "MB", "GB", "TB" };
            double x = bytes; int i = 0;
            while (x >= 1024 && i < units.Length - 1) { x /= 1024; i++; }
            return (x >= 100 || i == 0) ? $"{x:0} {units[i]}" : x >= 10 ? $"{x:0.0} {units[i]}" : $"{x:0.00} {units[i]}";
        }

        /// <summary>
        /// Up to 1 s, including the 0 sent for an unknown speed, shows 1s, and under a minute is
        /// rounded to whole seconds. Under an hour gives minutes and zero-padded seconds, so 125
        /// gives 2m 05s. An hour or more gives whole hours and padded minutes, so 3725 gives 1h
        /// 02m.
        /// </summary>
        private static string EtaString(double seconds)
        {
            if (seconds <= 1) return "1s";
            if (seconds < 60) return $"{Math.Round(seconds)}s";
            var ts = TimeSpan.FromSeconds(seconds);
            if (ts.TotalHours >= 1) return $"{(int)ts.TotalHours}h {ts.Minutes:D2}m";
            return $"{ts.Minutes}m {ts.Seconds:D2}s";
        }

    }
}
