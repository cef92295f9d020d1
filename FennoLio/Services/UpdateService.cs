/*
 * Checks a remote repository for launcher updates, downloads the files into an Update folder next
 * to the executable's folder, and hands off to a separate updater process that mirrors them into
 * Main. CheckAndPromptAsync fetches version.json and asks ShouldOfferUpdate, which compares file
 * hashes when a manifest is present and otherwise compares version text and dates, before opening
 * the update window. DownloadAndVerifyAsync writes each file as a .part file, checks its SHA-256
 * and renames it, retrying against file locks. All paths derive from the current process path, and
 * RepoBaseUrl is shared static state read by every request.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace FennoLio.Services
{
    public static class UpdateService
    {
        /// <summary>
        /// Base address for version.json, latest.txt and every manifest file; RepoBaseUrl lets it
        /// be replaced at runtime.
        /// </summary>
        private static string repoBaseUrl = "https://launcher-repo.example/launcher_update";

        /// <summary>
        /// Snapshot reported by DownloadAndVerifyAsync; Fraction is 0 when the total is zero or
        /// unknown, and 512 of 1024 bytes gives 0.5.
        /// </summary>
        public sealed class ProgressInfo
        {
            public long BytesReceived { get; init; }
            public long TotalBytes { get; init; }
            public double Fraction => TotalBytes <= 0 ? 0 : (double)BytesReceived / TotalBytes;
            public double BytesPerSecond { get; init; }
        }

        // Metadata z version.json
        public sealed class RemoteMeta
        {
            /// <summary>
            /// Compared as trimmed text ignoring case, not as a version number.
            /// </summary>
            public string? Version { get; set; }     // např. "v3.0.0" nebo "v2.7.0_2025-09-05"
            public string? Date { get; set; }     // "2025-09-05_14-22-01"
            public long? Size { get; set; }     // bajty
            /// <summary>
            /// When non-empty, ShouldOfferUpdate decides by hashes alone.
            /// </summary>
            public RemoteFile[]? Manifest { get; set; } // volitelný hash-manifest
        }
        public static string? CurrentExePath => Environment.ProcessPath;
        public static string? MainDir => Path.GetDirectoryName(CurrentExePath);
        /// <summary>
        /// Assumes the executable sits one folder below the root that also holds Update.
        /// </summary>
        public static string RootDir => Directory.GetParent(MainDir)!.FullName;           // ..\FennoLio
        public static string UpdateDir => Path.Combine(RootDir, "Update");              // ..\FennoLio\Update
        public static string UpdaterExe => Path.Combine(MainDir!, "PsychoUpdater.exe");       // vedle launcheru v \Main

        // Základní URL pro zjištění verze a repo
        public static string RepoBaseUrl
        {
            get => repoBaseUrl;
            set => repoBaseUrl = value;
        }

        /// <summary>
        /// Zavolat na startu Splash/Launcher – zkontroluje verzi a případně spustí aktualizační okno.
        /// </summary>
        public static async Task CheckAndPromptAsync(Window? owner = null)
        {
            // Every failure from the network, JSON or the window is swallowed, so startup
            // continues without a prompt.
            try
            {
                var (meta, etag) = await GetRemoteMetaWithEtagAsync();
                if (meta == null) return;

                if (!ShouldOfferUpdate(meta, etag)) return;

                var win = new UpdateWindow(meta);
                if (owner != null) win.Owner = owner;
                // The window is modal, so this await completes only after it closes.
                win.ShowDialog();
            }
            catch
            {
                // tichý fail
            }
        }

        // ==================== DOWNLOAD & PROGRESS ====================
        public static async Task<(RemoteMeta? meta, string? etag)> GetRemoteMetaWithEtagAsync(CancellationToken ct = default)
        {
            // A non-success status yields (null, null), with the ETag returned without its quotes;
            // network and JSON errors propagate, and CheckAndPromptAsync swallows them.
            using var hc = new HttpClient();
            var url = RepoBaseUrl.TrimEnd('/') + "/version.json";
            using var resp = await hc.GetAsync(url, ct);
            if (!resp.IsSuccessStatusCode) return (null, null);

            // Nejdřív ETag
            string? etag = resp.Headers.ETag?.Tag?.Trim('"');

            using var stream = await resp.Content.ReadAsStreamAsync(ct);

            var opts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            // Property names match ignoring case, so Version and version both fill RemoteMeta.
            var remote = await JsonSerializer.DeserializeAsync<RemoteMeta>(stream, opts, ct);
            return (remote, etag);
        }

        /// <summary>
        /// Reads version.json beside the executable; a missing or malformed file yields null, which
        /// ShouldOfferUpdate treats as having no local metadata.
        /// </summary>
        public static RemoteMeta? GetLocalMeta()
        {
            var path = Path.Combine(MainDir!, "version.json");
            if (!File.Exists(path)) return null;
            try
            {
                var json = File.ReadAllText(path);
                var opts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                return JsonSerializer.Deserialize<RemoteMeta>(json, opts);
            }
            catch { return null; }
        }

        // Vrátí true, pokud máme nabídnout aktualizaci
        public static bool ShouldOfferUpdate(RemoteMeta meta, string? remoteEtag = null)
        {
            // 1) pokud je k dispozici hash-manifest: porovnání hashů (NeedsUpdate)
            if (meta.Manifest is { Length: > 0 })
            {
                // With a non-empty manifest the hash comparison alone decides, and version and
                // date are not consulted.
                if (NeedsUpdate(meta.Manifest)) return true;
                return false;
            }

            // 2) bez manifestu: porovnej lokální vs. remote
            var local = GetLocalMeta();

            // pojmenované "verze"
            string? lv = local?.Version?.Trim();
            string? rv = meta.Version?.Trim();

            // (A) Pokud má remote explicitní "version" a liší se od lokální → update
            if (!string.IsNullOrEmpty(rv))
            {
                // Versions are compared as whole strings ignoring case, so any difference offers
                // the update, even a lower remote version, while v3.0.0 against V3.0.0 does not.
                if (string.IsNullOrEmpty(lv) || !string.Equals(lv, rv, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            // (B) Podle data: remote date > local date → update
            if (!string.IsNullOrWhiteSpace(meta.Date) || !string.IsNullOrWhiteSpace(local?.Date))
            {
                // Reached when the versions match or the remote has none. An update is offered
                // only when the remote date parses and is later than a parseable local date, or
                // when local metadata is absent altogether; local metadata with an unparseable
                // date gives false.
                if (TryParseDate(meta.Date, out var remoteDt))
                {
                    if (TryParseDate(local?.Date, out var localDt))
                    {
                        if (remoteDt > localDt) return true;
                    }
                    else if (local == null)
                    {
                        // lokální metadata chybí → raději nabídni
                        return true;
                    }
                }
            }

            return false; // nic nevypadlo → netřeba update
        }

        // Pomocná: parsování data (obecný formát, "yyyy-MM-dd_HH-mm-ss" nebo "yyyy-MM-dd")
        internal static bool TryParseDate(string? s, out DateTimeOffset dto)
        {
            dto = default;
            // Tries general culture-sensitive parsing first, then the underscore metadata format,
            // then a bare date; the two exact formats read a string without an offset as UTC.
            if (string.IsNullOrWhiteSpace(s)) return false;

            // Nejprve pokus o ISO/obecné parse
            if (DateTimeOffset.TryParse(s, out dto)) return true;

            // Pak formát metadat "2025-09-05_14-22-01"
            if (DateTimeOffset.TryParseExact(s, "yyyy-MM-dd_HH-mm-ss", null, System.Globalization.DateTimeStyles.AssumeUniversal, out dto))
                return true;

            // Pak samotné datum
            if (DateTimeOffset.TryParseExact(s, "yyyy-MM-dd", null, System.Globalization.DateTimeStyles.AssumeUniversal, out dto))
                return true;

            return false;
        }

        /// <summary>
        /// Fetches latest.txt as text; any failure yields null instead of an exception.
        /// </summary>
        public static async Task<string?> GetChangelogAsync(CancellationToken ct = default)
        {
            try
            {
                using var hc = new HttpClient();
                var url = RepoBaseUrl.TrimEnd('/') + "/latest.txt";
                return await hc.GetStringAsync(url, ct);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Deleting is best effort, but the final CreateDirectory is unguarded, so failing to
        /// create the folder reaches the caller.
        /// </summary>
        public static void CleanUpdateDir()
        {
            try
            {
                if (Directory.Exists(UpdateDir))
                    Directory.Delete(UpdateDir, true);
            }
            catch { }
            Directory.CreateDirectory(UpdateDir);
        }

        /// <summary>
        /// Stáhne jeden soubor do \Update\... a ověří SHA256 (pokud je v manifestu)
        /// </summary>
        public static async Task DownloadAndVerifyAsync(RemoteFile f, IProgress<ProgressInfo>? progress, CancellationToken ct)
        {
            // 1) Nastav URL a lokální cestu
            var rel = f.Name.Replace("\\", "/");
            // Backslashes in the manifest name become forward slashes for the URL, while the disk
            // path keeps the name as given.
            var url = RepoBaseUrl.TrimEnd('/') + "/" + rel;

            // Throws InvalidDataException before any network call if the name resolves outside
            // UpdateDir or to UpdateDir itself.
            var finalPath = ResolveInsideDir(UpdateDir, f.Name);
            // Data lands in a .part sibling, and finalPath is replaced only after the download
            // finishes and the hash, if one is given, matches.
            var tmpPath = finalPath + ".part";

            Directory.CreateDirectory(Path.GetDirectoryName(finalPath)!);

            // 1.1 Uvolni cílovou cestu před zápisem (SmartScreen/AV mohou mít lock)
            SafeSetNormal(tmpPath);
            // Clearing attributes first lets a read-only leftover be deleted.
            SafeDelete(tmpPath); // jistota: žádný starý .part

            // total stays -1 when there is neither a Content-Length nor a positive manifest Size,
            // which turns off every progress report.
            long total = -1;
            long done = 0;

            // 2) Stáhni do .part
            using (var hc = new HttpClient())
            using (var resp = await hc.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct))
            {
                resp.EnsureSuccessStatusCode();
                // The header length wins over the manifest Size: with no header and Size 5000,
                // total is 5000.
                total = resp.Content.Headers.ContentLength ?? (f.Size > 0 ? f.Size : -1);

                using var inS = await resp.Content.ReadAsStreamAsync(ct);
                using var outS = new FileStream(
                    tmpPath,
                    FileMode.Create,
                    FileAccess.Write,
                    FileShare.None,
                    bufferSize: 128 * 1024,
                    options: FileOptions.WriteThrough // ať máme zápis hned
                );

                // Reads in 128 KiB chunks; cancellation is checked before each read and also
                // passed into the I/O calls.
                var buf = new byte[128 * 1024];
                var sw = Stopwatch.StartNew();
                while (true)
                {
                    ct.ThrowIfCancellationRequested();
                    int n = await inS.ReadAsync(buf.AsMemory(0, buf.Length), ct);
                    // A read of zero bytes marks the end of the stream.
                    if (n <= 0) break;

                    await outS.WriteAsync(buf.AsMemory(0, n), ct);
                    done += n;

                    if (progress != null && total > 0)
                    {
                        // Speed is the average since the download began, not per chunk: 1,000,000
                        // bytes after 2 s reports 500,000 per second.
                        var speed = sw.Elapsed.TotalSeconds > 0 ? done / sw.Elapsed.TotalSeconds : 0;
                        progress.Report(new ProgressInfo
                        {
                            BytesReceived = done,
                            TotalBytes = total,
                            BytesPerSecond = speed
                        });
                    }
                }
                await outS.FlushAsync(ct);
            }

            // 2.1 Pro jistotu finálních 100 %
            if (progress != null && total > 0)
                progress.Report(new ProgressInfo
                {
                    BytesReceived = total,
                    TotalBytes = total,
                    BytesPerSecond = 0
                });

            // 3) Ověř SHA (se retry na lock)
            if (!string.IsNullOrWhiteSpace(f.Sha256))
            {
                // Hashing is retried up to 40 times at 200 ms, roughly 8 s, while the .part file
                // is locked.
                string actual = Sha256OfFileWithRetry(tmpPath, attempts: 40, delayMs: 200);
                // Compared ignoring case, so uppercase and lowercase hex digests both match.
                if (!actual.Equals(f.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    // The bad .part file is removed before throwing, so none is left behind.
                    SafeDelete(tmpPath);
                    throw new Exception($"Hash mismatch for {f.Name}. Expected {f.Sha256}, got {actual}.");
                }
            }

            // 4) Přejmenuj přes retry (když někdo v tu chvíli čte .part)
            Retry(attempts: 40, delayMs: 250, () =>
            {
                // Each attempt clears attributes and deletes an existing target first, because
                // File.Move without overwrite fails when the target exists; up to 40 tries at 250
                // ms.
                SafeSetNormal(finalPath);
                if (File.Exists(finalPath)) File.Delete(finalPath);
                File.Move(tmpPath, finalPath);
            });
        }

        // === Pomocné funkce pro robustnost při locích ===
        private static string Sha256OfFileWithRetry(string path, int attempts = 40, int delayMs = 200)
        {
            Exception? last = null;
            for (int i = 0; i < attempts; i++)
            {
                try
                {
                    using var fs = new FileStream(
                        path,
                        FileMode.Open,
                        FileAccess.Read,
                        FileShare.Read | FileShare.Write | FileShare.Delete, // <— kompatibilní sdílení
                        bufferSize: 65536,
                        options: FileOptions.SequentialScan
                    );
                    using var sha = System.Security.Cryptography.SHA256.Create();
                    // Returns the uppercase hex digest of the whole file.
                    return Convert.ToHexString(sha.ComputeHash(fs));
                }
                catch (IOException ex) { last = ex; }
                catch (UnauthorizedAccessException ex) { last = ex; }
                // Only I/O and access errors are retried; any other exception propagates at once.
                Thread.Sleep(delayMs);
            }
            // After the last attempt the most recent caught error is thrown; zero attempts give a
            // generic IOException.
            throw last ?? new IOException("Hash retry exhausted for " + path);
        }

        /// <summary>
        /// Runs action until it succeeds, retrying only IOException and UnauthorizedAccessException
        /// with a fixed pause, then throws the last one; zero attempts throw a plain Exception
        /// without running action.
        /// </summary>
        private static void Retry(int attempts, int delayMs, Action action)
        {
            Exception? last = null;
            for (int i = 0; i < attempts; i++)
            {
                try { action(); return; }
                catch (IOException ex) { last = ex; }
                catch (UnauthorizedAccessException ex) { last = ex; }
                Thread.Sleep(delayMs);
            }
            throw last ?? new Exception("Retry exhausted");
        }

        /// <summary>
        /// Best-effort delete; errors are ignored.
        /// </summary>
        private static void SafeDelete(string p) { try { if (File.Exists(p)) File.Delete(p); } catch { } }

        /// <summary>
        /// Combines relativePath with baseDir and rejects a result that is the base itself, its
        /// parent, on another root or above it. ..\x.dll or an absolute path on another drive
        /// throws, while sub\a.dll returns baseDir\sub\a.dll.
        /// </summary>
        private static string ResolveInsideDir(string baseDir, string relativePath)
        {
            var baseFull = Path.GetFullPath(baseDir);
            var full = Path.GetFullPath(Path.Combine(baseFull, relativePath));
            var rel = Path.GetRelativePath(baseFull, full);
            if (rel == "." || rel == ".." || Path.IsPathRooted(rel)
                || rel.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal)
                || rel.StartsWith(".." + Path.AltDirectorySeparatorChar, StringComparison.Ordinal))
                throw new InvalidDataException("Invalid file path in manifest: " + relativePath);
            return full;
        }

        /// <summary>
        /// Clears read-only and similar attributes so a later delete or overwrite can proceed;
        /// errors are ignored.
        /// </summary>
        private static void SafeSetNormal(string p)
        {
            try { if (File.Exists(p)) File.SetAttributes(p, FileAttributes.Normal); } catch { }
        }

        /// <summary>
        /// Writes the file list as indented JSON into UpdateDir, leaving out entries whose name
        /// starts with the updater's own name; UpdateDir must already exist, for example after
        /// CleanUpdateDir.
        /// </summary>
        public static void WriteManifestForUpdater(RemoteFile[] files)
        {
            // do manifestu nepiš sám sebe, aby se neřešil
            var filtered = files.Where(f => !f.Name.StartsWith("PsychoUpdater", StringComparison.OrdinalIgnoreCase)).ToArray();
            var manifestPath = Path.Combine(UpdateDir, "manifest.json");

            var opts = new JsonSerializerOptions { WriteIndented = true };
            var json = JsonSerializer.Serialize(filtered, opts);
            File.WriteAllText(manifestPath, json);
        }

        /// <summary>
        /// Spustí PsychoUpdater.exe v mirror režimu a ukončí launcher.
        /// </summary>
        public static void StartMirrorAndExit(string exeNameInMain = "FennoLio.exe")
        {
            // Rebuilds the paths from RootDir, with Main as the live target and Update as the
            // source, the same folder as UpdateDir.
            var root = RootDir;                           // např. C:\FennoLio
            var main = Path.Combine(root, "Main");         // cílová složka (live)
            var update = Path.Combine(root, "Update");       // zdroj
            var updaterPath = Path.Combine(main, "PsychoUpdater.exe"); // kanonicky v Main

            try
            {
                if (!File.Exists(updaterPath))
                {
                    MessageBox.Show("PsychoUpdater.exe not found:\n" + updaterPath,
                        "Update error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // Shell execute is required for the runas verb, which asks for elevation when Main
                // lies under a Program Files folder; an empty verb starts it normally.
                var psi = new ProcessStartInfo
                {
                    FileName = updaterPath,
                    WorkingDirectory = Path.GetDirectoryName(updaterPath)!,
                    UseShellExecute = true,
                    Verb = RequiresElevation(main) ? "runas" : ""
                };

                // Passes the mode, the folders, the executable name and this process id, so the
                // updater can wait for the launcher to exit before mirroring.
                psi.Arguments =
                    $"--mode mirror " +
                    $"--root \"{root}\" " +
                    $"--main \"{main}\" " +
                    $"--update \"{update}\" " +
                    $"--exe \"{exeNameInMain}\" " +
                    $"--wait {Environment.ProcessId}";

                Process.Start(psi);
                // The process ends right after the start, releasing the launcher's files, so
                // nothing after this call runs.
                Environment.Exit(0); // uvolni soubory (launcher)
            }
            catch (Exception ex)
            {
                // Start failures show the full exception text and leave the launcher running.
                MessageBox.Show("Failed to start updater:\n" + ex,
                    "Update error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Plain case-insensitive prefix test against both Program Files folders.
        /// </summary>
        private static bool RequiresElevation(string path)
        {
            var pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            var pf86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            return path.StartsWith(pf, StringComparison.OrdinalIgnoreCase)
                || path.StartsWith(pf86, StringComparison.OrdinalIgnoreCase);
        }

        // ==================== NEEDED UPDATE? (hash compare) ====================
        public static bool NeedsUpdate(RemoteFile[] manifest)
        {
            foreach (var f in manifest)
            {
                // Forward slashes in manifest names become the platform separator, and the names
                // are resolved against the executable's folder.
                var localPath = Path.Combine(MainDir!, f.Name.Replace('/', Path.DirectorySeparatorChar));
                if (!File.Exists(localPath))
                    return true;

                // Returns at the first missing file or differing hash; entries with a blank Sha256
                // only need to exist, and an empty manifest returns false.
                if (!string.IsNullOrWhiteSpace(f.Sha256) &&
                    !Sha256OfFile(localPath).Equals(f.Sha256, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Opens the file without retrying, so a locked or missing file throws here, unlike
        /// Sha256OfFileWithRetry.
        /// </summary>
        public static string Sha256OfFile(string path)
        {
            using var sha = SHA256.Create();       // ← pro .NET 6/7/8 stačí Create()
            using var fs = File.OpenRead(path);
            var hash = sha.ComputeHash(fs);
            return Convert.ToHexString(hash);      // velká A–F
        }

        // ==================== MODELY ====================
        public sealed class RemoteFile
        {
            /// <summary>
            /// Relative path, used as the URL suffix and, through ResolveInsideDir, as the location
            /// under UpdateDir.
            /// </summary>
            public string Name { get; set; } = "";
            /// <summary>
            /// Hex digest; an empty value skips verification after download.
            /// </summary>
            public string Sha256 { get; set; } = "";
            /// <summary>
            /// Fallback total for progress when the server sends no length; 0 or less counts as
            /// unknown.
            /// </summary>
            public long Size { get; set; }
        }
    }
}
