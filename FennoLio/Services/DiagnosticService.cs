/*
 * Collects environment and client-folder checks into a DiagnosticReport, turns it into text or
 * JSON, and delivers it. BuildBaseReport gathers account and system facts, and
 * BuildClientReportAsync adds folder, crash-log, disk, patch-plan and WebView2 findings as
 * DiagnosticIssue entries. SendReportAsync posts the report and, on success, starts a second
 * unawaited post of a condensed payload. On a failed status or an exception it writes the report
 * under local application data instead. GetSummary and GetRecommendation map issue codes to one
 * line each by fixed priority, and both ToText and the condensed payload use them.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace FennoLio.Services
{
    public static class DiagnosticService
    {
        private const string ReportEndpoint = "https://launcher-host.example/api/launcher/report";
        private const string PsychoBotLiveEndpoint = "https://launcher-host.example/api/launcher/bot/launcher/report";

        /// <summary>
        /// Returns the executing assembly's version. A missing version or any reflection error
        /// yields the fixed string 1.0.0.0.
        /// </summary>
        public static string GetLauncherVersion()
        {
            try
            {
                return Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "1.0.0.0";
            }
            catch
            {
                return "1.0.0.0";
            }
        }

        /// <summary>
        /// When the client path is unset or its folder is absent, the report is returned right
        /// after that single issue. In that case no file, crash-log, disk or patch checks run.
        /// </summary>
        public static async Task<DiagnosticReport> BuildClientReportAsync(string expansion, UserSession session, CancellationToken ct = default)
        {
            var report = BuildBaseReport("ManualDiagnostic", session);
            report.Expansion = expansion;
            report.ClientPath = ConfigService.GetPath(expansion);
            report.WebView2Version = GetWebView2Version();
            report.SystemDriveFreeBytes = GetSystemDriveFreeBytes();

            var clientPath = report.ClientPath;
            if (string.IsNullOrWhiteSpace(clientPath))
            {
                report.Issues.Add(new DiagnosticIssue { Type = "client_path_missing", Message = "Client path is not set." });
                return report;
            }

            if (!Directory.Exists(clientPath))
            {
                report.Issues.Add(new DiagnosticIssue { Type = "client_folder_missing", Message = "Client folder does not exist.", Path = clientPath });
                return report;
            }

            // Expected layout relative to the client root. Each missing item adds its own issue
            // but does not stop the remaining checks.
            var wowExe = Path.Combine(clientPath, "Wow.exe");
            var dataDir = Path.Combine(clientPath, "Data");
            var addOns = Path.Combine(clientPath, "Interface", "AddOns");
            var config = Path.Combine(clientPath, "WTF", "Config.wtf");

            if (!File.Exists(wowExe))
            {
                report.Issues.Add(new DiagnosticIssue { Type = "wow_exe_missing", Message = "Wow.exe is missing.", Path = wowExe });
            }

            if (!Directory.Exists(dataDir))
            {
                report.Issues.Add(new DiagnosticIssue { Type = "data_folder_missing", Message = "Data folder is missing.", Path = dataDir });
            }

            if (!Directory.Exists(addOns))
            {
                report.Issues.Add(new DiagnosticIssue { Type = "addons_folder_missing", Message = "Interface/AddOns folder is missing.", Path = addOns });
            }

            if (!File.Exists(config))
            {
                report.Issues.Add(new DiagnosticIssue { Type = "config_missing", Message = "WTF/Config.wtf is missing.", Path = config });
            }

            // Both helpers swallow their own errors, so neither ends the build early.
            AddWowCrashLogSummary(report, clientPath);
            AddBasicDriverWarnings(report);

            try
            {
                var di = new DriveInfo(Path.GetPathRoot(clientPath)!);
                // The threshold is 10 GiB, or 10,737,418,240 bytes. With 8 GiB free the message
                // reads "8 GB". A failure while reading the drive is swallowed and adds nothing.
                if (di.AvailableFreeSpace < 10L * 1024 * 1024 * 1024)
                {
                    report.Issues.Add(new DiagnosticIssue
                    {
                        Type = "low_disk_space",
                        Message = $"Low free space on drive {di.Name}: {HumanBytes(di.AvailableFreeSpace)} free.",
                        Path = di.Name
                    });
                }
            }
            catch { }

            try
            {
                // Any exception from fetching the patch list or planning, including cancellation,
                // becomes a patchlist_check_failed issue carrying the exception message.
                var (patch, _) = await PatchService.GetPatchlist(expansion, ct);
                var plan = await PatchService.PlanActionsFastAsync(expansion, clientPath, patch, false, ct);
                if (plan.ToDownload.Count > 0)
                {
                    var bytes = plan.ToDownload.Sum(x => x.Size);
                    // Counted as incomplete when the executable or the Data folder is missing, or
                    // when more than 1 GiB must be downloaded. For example, 300 MB to fetch with
                    // both present gives the lighter client_files_missing_or_wrong_size code.
                    report.IsClientInstallIncomplete = !File.Exists(wowExe) || !Directory.Exists(dataDir) || bytes > 1L * 1024 * 1024 * 1024;
                    report.RepairNeededBytes = bytes;
                    report.MissingOrWrongFileCount = plan.ToDownload.Count;
                    report.Issues.Add(new DiagnosticIssue
                    {
                        Type = report.IsClientInstallIncomplete ? "client_install_incomplete" : "client_files_missing_or_wrong_size",
                        Message = report.IsClientInstallIncomplete
                            ? $"Client installation is not finished yet. Missing/update needed: {HumanBytes(bytes)}."
                            : $"{plan.ToDownload.Count} file(s) are missing or have wrong size. Repair/update needed: {HumanBytes(bytes)}."
                    });

                    // Only the first 20 planned files become individual issues, while
                    // MissingOrWrongFileCount keeps the full count.
                    foreach (var item in plan.ToDownload.Take(20))
                    {
                        report.Issues.Add(new DiagnosticIssue
                        {
                            Type = "file_missing_or_wrong_size",
                            Message = item.Rel + " (" + HumanBytes(item.Size) + ")",
                            Path = Path.Combine(clientPath, item.Rel.Replace('/', Path.DirectorySeparatorChar))
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                report.Issues.Add(new DiagnosticIssue { Type = "patchlist_check_failed", Message = ex.Message });
            }

            // Checks the value stored earlier in this method, so this issue lands after the patch
            // findings.
            if (string.IsNullOrWhiteSpace(report.WebView2Version))
            {
                report.Issues.Add(new DiagnosticIssue
                {
                    Type = "webview2_missing",
                    Message = "Microsoft Edge WebView2 Runtime was not detected."
                });
            }

            return report;
        }

        /// <summary>
        /// The account name falls back from AccountName to the mop username and then to Email. A
        /// null session leaves both account fields null. The GPU query inside can block the caller
        /// for up to about 2.5 seconds.
        /// </summary>
        public static DiagnosticReport BuildBaseReport(string type, UserSession session)
        {
            var report = new DiagnosticReport
            {
                Type = type,
                AccountName = !string.IsNullOrWhiteSpace(session?.AccountName)
                    ? session!.AccountName
                    : !string.IsNullOrWhiteSpace(session?.GetUsername("mop")) ? session!.GetUsername("mop") : session?.Email,
                AccountId = session?.GetAccountId("mop"),
                WebView2Version = GetWebView2Version(),
                SystemDriveFreeBytes = GetSystemDriveFreeBytes(),
                GpuInfo = GetGpuInfo(),
                DirectXVersion = GetDirectXVersion()
            };
            return report;
        }

        /// <summary>
        /// Posts compact JSON with a 20 second timeout and returns true only on a success status. A
        /// non-success status saves a local copy whose reason includes the status code, so 503
        /// gives send_failed_503. Any exception, including a timeout or cancellation, saves with
        /// send_exception.
        /// </summary>
        public static async Task<bool> SendReportAsync(DiagnosticReport report, CancellationToken ct = default)
        {
            try
            {
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
                var json = JsonConvert.SerializeObject(report, Formatting.None);
                using var content = new StringContent(json, Encoding.UTF8, "application/json");
                using var response = await http.PostAsync(ReportEndpoint, content, ct).ConfigureAwait(false);
                if (response.IsSuccessStatusCode)
                {
                    // Fire-and-forget live ingest. Does not replace normal launcher report.
                    _ = SendPsychoBotLiveReportAsync(report);
                    return true;
                }

                await SaveLocalReportAsync(report, "send_failed_" + ((int)response.StatusCode), ct).ConfigureAwait(false);
                return false;
            }
            catch
            {
                await SaveLocalReportAsync(report, "send_exception", ct).ConfigureAwait(false);
                return false;
            }
        }

        /// <summary>
        /// Builds a smaller payload from the same report. It holds up to 25 detail entries from the
        /// file and folder issue codes, each shown by its path or by its message when the path is
        /// blank, plus a status code, summary and recommendation.
        /// </summary>
        private static async Task SendPsychoBotLiveReportAsync(DiagnosticReport report, CancellationToken ct = default)
        {
            try
            {
                var detailIssues = report.Issues
                    .Where(i => i.Type == "wow_exe_missing"
                             || i.Type == "data_folder_missing"
                             || i.Type == "addons_folder_missing"
                             || i.Type == "config_missing"
                             || i.Type == "file_missing_or_wrong_size")
                    .Select(i => string.IsNullOrWhiteSpace(i.Path) ? i.Message : i.Path)
                    .Take(25)
                    .ToArray();

                // True whenever no wow_exe_missing issue exists, even if other folders or files
                // are missing.
                var files_exist = !report.Issues.Any(i => i.Type == "wow_exe_missing");
                var missing_files = detailIssues;

                // The first matching rule wins. For example, a report with the executable present,
                // not incomplete, 3 wrong files and no WebView2 gets missing_files, not
                // webview2_missing.
                string status =
                    report.Issues.Any(i => i.Type == "wow_exe_missing") ? "missing_wow" :
                    report.IsClientInstallIncomplete ? "client_incomplete" :
                    report.MissingOrWrongFileCount > 0 ? "missing_files" :
                    string.IsNullOrWhiteSpace(report.WebView2Version) ? "webview2_missing" :
                    report.Issues.Count > 0 ? "warning" :
                    "ok";

                // Property names of this anonymous object become the JSON field names exactly as
                // written.
                var livePayload = new
                {
                    discord_id = report.AccountId,
                    account = report.AccountName,
                    launcher_version = report.LauncherVersion,
                    client_path = report.ClientPath,
                    status,
                    message = GetSummary(report) + " " + GetRecommendation(report),
                    details = new
                    {
                        files_exist,
                        missing_files,
                        webview2 = string.IsNullOrWhiteSpace(report.WebView2Version) ? "missing" : "ok",
                        webview2_version = report.WebView2Version,
                        repair_needed_bytes = report.RepairNeededBytes,
                        missing_or_wrong_file_count = report.MissingOrWrongFileCount,
                        install_incomplete = report.IsClientInstallIncomplete,
                        summary = GetSummary(report),
                        recommendation = GetRecommendation(report),
                        issues = report.Issues.Take(20).Select(i => new { type = i.Type, message = i.Message, path = i.Path }).ToArray()
                    }
                };

                // Eight second timeout. The response is discarded and its status is never checked.
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
                var json = JsonConvert.SerializeObject(livePayload, Formatting.None);
                using var content = new StringContent(json, Encoding.UTF8, "application/json");
                await http.PostAsync(PsychoBotLiveEndpoint, content, ct).ConfigureAwait(false);
            }
            catch
            {
                // Live Discord report must never break the launcher.
            }
        }

        /// <summary>
        /// Writes indented JSON to a Reports folder under local application data, naming the file
        /// from a local timestamp, the report type and the reason. Invalid file-name characters
        /// split the type and the pieces are joined with underscores, so Manual/Diag becomes
        /// Manual_Diag, and a null type becomes Report. Two saves with the same type and reason in
        /// the same second overwrite each other. Returns the file path, or null on any failure.
        /// </summary>
        public static async Task<string?> SaveLocalReportAsync(DiagnosticReport report, string reason = "local", CancellationToken ct = default)
        {
            try
            {
                var dir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "FennoLio", "Reports");
                Directory.CreateDirectory(dir);
                var safeType = string.Join("_", (report.Type ?? "Report").Split(Path.GetInvalidFileNameChars(), StringSplitOptions.RemoveEmptyEntries));
                var file = Path.Combine(dir, $"{DateTime.Now:yyyyMMdd_HHmmss}_{safeType}_{reason}.json");
                var json = JsonConvert.SerializeObject(report, Formatting.Indented);
                await File.WriteAllTextAsync(file, json, Encoding.UTF8, ct).ConfigureAwait(false);
                return file;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Builds and saves the crash report on a thread-pool task and returns at once. The report
        /// is only written locally, never posted, and the caller cannot see when it finishes.
        /// </summary>
        public static void FireAndForgetCrashReport(string type, Exception ex, UserSession? session = null)
        {
            _ = Task.Run(async () =>
            {
                var report = BuildBaseReport(type, session);
                report.Exception = ex.Message;
                // Holds ex.ToString(), which includes the exception type, message, inner
                // exceptions and stack.
                report.StackTrace = ex.ToString();
                report.Issues.Add(new DiagnosticIssue { Type = "exception", Message = ex.Message });
                await SaveLocalReportAsync(report, "crash_local").ConfigureAwait(false);
                // Do not block UI here. Manual diagnostics is the reliable send path.
            });
        }

        /// <summary>
        /// Produces short readable text: the status and recommendation first, then system fields
        /// with placeholders for missing values, then up to eight issues.
        /// </summary>
        public static string ToText(DiagnosticReport report)
        {
            var sb = new StringBuilder();
            sb.AppendLine("=== Psycho Diagnostics Summary ===");
            sb.AppendLine($"Status: {GetSummary(report)}");
            sb.AppendLine($"Recommendation: {GetRecommendation(report)}");
            sb.AppendLine();
            sb.AppendLine("System:");
            sb.AppendLine($"- Type: {report.Type}");
            sb.AppendLine($"- Account: {report.AccountName ?? "guest"}");
            sb.AppendLine($"- Launcher: {report.LauncherVersion}");
            sb.AppendLine($"- OS: {report.Os}");
            sb.AppendLine($"- 64-bit OS: {report.Is64BitOs}");
            sb.AppendLine($"- 64-bit Process: {report.Is64BitProcess}");
            sb.AppendLine($"- Runtime: {report.Runtime}");
            sb.AppendLine($"- WebView2: {report.WebView2Version ?? "not detected"}");
            sb.AppendLine($"- GPU: {report.GpuInfo ?? "unknown"}");
            sb.AppendLine($"- DirectX: {report.DirectXVersion ?? "unknown"}");
            sb.AppendLine($"- Client: {report.ClientPath ?? "not set"}");
            if (!string.IsNullOrWhiteSpace(report.WowErrorSummary))
                sb.AppendLine($"WoW errors: {report.WowErrorSummary}");

            sb.AppendLine();
            sb.AppendLine("Important issues:");
            if (report.Issues.Count == 0)
                sb.AppendLine("- No major issue detected.");
            // Per-file detail issues are left out here and only counted below, so the eight slots
            // go to summary-level findings.
            foreach (var issue in report.Issues.Where(i => i.Type != "file_missing_or_wrong_size").Take(8))
            {
                sb.AppendLine("- [" + issue.Type + "] " + issue.Message + (string.IsNullOrWhiteSpace(issue.Path) ? "" : " :: " + issue.Path));
            }
            // With no detail entries, the count line is omitted.
            var detailCount = report.Issues.Count(i => i.Type == "file_missing_or_wrong_size");
            if (detailCount > 0)
                sb.AppendLine($"- Detail file list: {detailCount} item(s). Full list is sent in report payload.");

            return sb.ToString();
        }

        /// <summary>
        /// Checks run in a fixed priority and the first hit decides. A report whose only issue is
        /// webview2_missing falls through to the generic possible-problems line.
        /// </summary>
        private static string GetSummary(DiagnosticReport report)
        {
            if (report.IsClientInstallIncomplete || report.Issues.Any(i => i.Type == "client_install_incomplete"))
                return "Client installation is not finished yet.";
            if (report.Issues.Any(i => i.Type == "client_folder_missing" || i.Type == "wow_exe_missing" || i.Type == "data_folder_missing"))
                return "Client is incomplete or installed into a wrong folder.";
            if (report.Issues.Any(i => i.Type == "client_files_missing_or_wrong_size"))
                return "Client has missing or damaged files.";
            if (report.Issues.Any(i => i.Type == "wow_crash_logs_found"))
                return "Recent WoW crash logs found.";
            if (report.Issues.Count == 0)
                return "No major issue detected.";
            return "Diagnostics found possible problems.";
        }

        /// <summary>
        /// Uses the same first-hit style as GetSummary but groups the codes differently. Any
        /// folder, executable or file issue maps to Repair/Update, and WebView2 is checked before
        /// crash logs.
        /// </summary>
        private static string GetRecommendation(DiagnosticReport report)
        {
            if (report.IsClientInstallIncomplete || report.Issues.Any(i => i.Type == "client_install_incomplete"))
                return "Let the launcher finish the update or click Repair/Update client.";
            if (report.Issues.Any(i => i.Type == "client_folder_missing" || i.Type == "wow_exe_missing" || i.Type == "data_folder_missing" || i.Type == "client_files_missing_or_wrong_size"))
                return "Use Repair/Update client from launcher.";
            if (report.Issues.Any(i => i.Type == "webview2_missing"))
                return "Install Microsoft Edge WebView2 Runtime.";
            if (report.Issues.Any(i => i.Type == "gpu_info_missing"))
                return "Check or reinstall GPU drivers.";
            if (report.Issues.Any(i => i.Type == "wow_crash_logs_found"))
                return "Send this report to support and try Repair client.";
            return "No action needed.";
        }

        /// <summary>
        /// Looks at .txt files directly inside the client's Errors folder and keeps the five most
        /// recently written. It lists them newest first in WowErrorSummary with local times and
        /// sizes, so files[0] is the latest log. Any IO failure leaves the report unchanged.
        /// </summary>
        private static void AddWowCrashLogSummary(DiagnosticReport report, string clientPath)
        {
            try
            {
                var errorsDir = Path.Combine(clientPath, "Errors");
                if (!Directory.Exists(errorsDir)) return;

                var files = Directory.GetFiles(errorsDir, "*.txt", SearchOption.TopDirectoryOnly)
                    .Select(f => new FileInfo(f))
                    .OrderByDescending(f => f.LastWriteTimeUtc)
                    .Take(5)
                    .ToList();

                if (files.Count == 0) return;

                report.WowErrorSummary = string.Join(" | ", files.Select(f => $"{f.Name} {f.LastWriteTime:yyyy-MM-dd HH:mm} ({HumanBytes(f.Length)})"));
                report.Issues.Add(new DiagnosticIssue
                {
                    Type = "wow_crash_logs_found",
                    Message = $"Found {files.Count} recent WoW crash/error log(s). Latest: {files[0].Name}",
                    Path = errorsDir
                });
            }
            catch { }
        }

        /// <summary>
        /// Adds an issue only when the OS is 32-bit, and swallows any error.
        /// </summary>
        private static void AddBasicDriverWarnings(DiagnosticReport report)
        {
            try
            {
                if (!report.Is64BitOs)
                {
                    report.Issues.Add(new DiagnosticIssue { Type = "unsupported_32bit_os", Message = "32-bit Windows detected. Modern launcher/client support may be limited." });
                }
            }
            catch { }
        }

        /// <summary>
        /// Reads the Version value from the DirectX key in the local machine hive. A missing key or
        /// value, or a registry error, returns null.
        /// </summary>
        private static string? GetDirectXVersion()
        {
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\DirectX");
                return key?.GetValue("Version")?.ToString();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Runs wmic through cmd with CSV output and waits 2.5 seconds. On timeout the process is
        /// killed and null is returned. Output is read only after the process exits.
        /// </summary>
        private static string? GetGpuInfo()
        {
            try
            {
                using var p = new System.Diagnostics.Process();
                p.StartInfo.FileName = "cmd.exe";
                p.StartInfo.Arguments = "/c wmic path win32_VideoController get Name,DriverVersion /format:csv";
                p.StartInfo.CreateNoWindow = true;
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.RedirectStandardOutput = true;
                p.StartInfo.RedirectStandardError = true;
                p.Start();
                if (!p.WaitForExit(2500))
                {
                    try { p.Kill(); } catch { }
                    return null;
                }
                // Keeps lines containing a comma, drops the Node header line, and takes at most
                // three adapters.
                var lines = p.StandardOutput.ReadToEnd().Split(new[] { "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries)
                    .Where(l => l.Contains(','))
                    .Where(l => !l.StartsWith("Node,", StringComparison.OrdinalIgnoreCase))
                    .Take(3)
                    .ToArray();
                // Output with no adapter rows gives null rather than an empty string.
                if (lines.Length == 0) return null;
                return string.Join(" | ", lines.Select(l =>
                {
                    var parts = l.Split(',');
                    // Columns arrive as Node,DriverVersion,Name, so a row such as
                    // PC,31.0.1,Adapter X becomes "Adapter X (31.0.1)". Rows with fewer than three
                    // fields are kept raw.
                    if (parts.Length >= 3) return parts[2] + " (" + parts[1] + ")";
                    return l;
                }));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Tries four registry keys in order and returns the first non-blank pv value found. If
        /// nothing is found, or a registry error occurs, the result is null.
        /// </summary>
        private static string? GetWebView2Version()
        {
            try
            {
                foreach (var keyPath in new[]
                {
                    @"SOFTWARE\\Microsoft\\EdgeUpdate\\Clients\\{F1E7B5BB-94E7-4C83-8CFB-2F1C3D4E5A1A}",
                    @"SOFTWARE\\WOW6432Node\\Microsoft\\EdgeUpdate\\Clients\\{F1E7B5BB-94E7-4C83-8CFB-2F1C3D4E5A1A}",
                    @"SOFTWARE\\Microsoft\\EdgeUpdate\\Clients\\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}",
                    @"SOFTWARE\\WOW6432Node\\Microsoft\\EdgeUpdate\\Clients\\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}"
                })
                {
                    // For each key the local machine hive is tried first, and the current user
                    // hive only when that key is absent.
                    using var key = Registry.LocalMachine.OpenSubKey(keyPath) ?? Registry.CurrentUser.OpenSubKey(keyPath);
                    var value = key?.GetValue("pv")?.ToString();
                    if (!string.IsNullOrWhiteSpace(value)) return value;
                }
            }
            catch { }
            return null;
        }

        private static long? GetSystemDriveFreeBytes()
        {
            try
            {
                // Free space of the drive that holds the system folder. The result is null when no
                // root can be taken or the drive query fails.
                var root = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.System));
                return root == null ? null : new DriveInfo(root).AvailableFreeSpace;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Divides by 1024 until the value is below 1024 or reaches TB, then prints it with at most
        /// two decimals. So 1536 gives "1.5 KB", 10,737,418,240 gives "10 GB", and any negative
        /// value stays in B.
        /// </summary>
        private static string HumanBytes(long bytes)
        {
            string[] suffixes = { "B", "KB", "MB", "GB", "TB" };
            double len = bytes;
            int order = 0;
            while (len >= 1024 && order < suffixes.Length - 1)
            {
                order++;
                len /= 1024;
            }
            return $"{len:0.##} {suffixes[order]}";
        }
    }
}
