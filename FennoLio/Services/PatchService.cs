/*
 * Downloads and installs patch files listed in a remote manifest into a client folder.
 * GetPatchlist reads the manifest, either a JSON array or '#'-separated lines, and derives a
 * change tag for it. The planning methods pick the entries whose local file is missing, has the
 * wrong size, or (in the full check) has the wrong MD5. DownloadAll then fetches up to three files
 * at once, each as one stream or as several ranged pieces, checks the MD5 and moves it into place.
 * Every transfer shares one static HttpClient, one pause gate and one rate-limit window, and
 * DownloadAll clears any pause and reloads the limit from settings before it starts.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;


namespace FennoLio.Services
{
    /// <summary>
    /// All methods and fields are static, so pause, limit and HTTP state are shared by every caller
    /// in the process.
    /// </summary>
    public sealed class PatchService
    {
        /// <summary>
        /// Result of planning: the entries that must be fetched again because their local copy is
        /// absent, has a different length or, in PlanActions, has a different MD5.
        /// </summary>
        public sealed class Plan
        {
            public List<PatchItem> ToDownload { get; } = new();
        }

        /// <summary>
        /// Single client for both manifest and file requests; its handler is configured once in the
        /// static constructor.
        /// </summary>
        private static readonly HttpClient http;
        /// <summary>
        /// Rate limit in units of 1024 bytes per second; 0 means unlimited. Any positive value also
        /// forces one file at a time and one connection per file.
        /// </summary>
        private static volatile int _limitKbps;

        /// <summary>
        /// Set means running. PauseDownload resets it, which blocks every WaitIfPausedAsync call
        /// until ResumeDownload sets it again.
        /// </summary>
        private static readonly ManualResetEventSlim _pauseGate;
        /// <summary>
        /// Exposed through IsPaused for display only; the actual blocking is done by the gate.
        /// </summary>
        private static volatile bool _isPaused;

        public static bool IsPaused => _isPaused;

        /// <summary>
        /// Takes effect at the next checkpoint, which the download loops reach before each 32 KB
        /// frame. Open connections are kept while paused.
        /// </summary>
        public static void PauseDownload()
        {
            _isPaused = true;
            _pauseGate.Reset();
        }

        /// <summary>
        /// Estimates how many bytes of this item are already on disk from an earlier run, so the
        /// overall progress can start there. It adds the single-stream temp file
        /// "&lt;target&gt;.part" and every multipart piece "&lt;target&gt;.part.partNN", then
        /// clamps to the item size. Example: pieces of 100 and 50 bytes with Size 120 give 120. Any
        /// error, including a path that resolves outside the client folder, gives 0.
        /// </summary>
        private static long GetExistingPartialBytesForItem(string clientDir, PatchItem it)
        {
            try
            {
                var rel = PatchEndpoints.NormalizeRel(it.Rel);
                var tmp = ResolveInsideClientDir(clientDir, rel) + ".part";

                long total = 0;
                // Case-insensitive, so a file reached both directly and through the directory scan
                // is counted once.
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                void AddFile(string path)
                {
                    try
                    {
                        if (!seen.Add(path))
                            return;
                        if (!File.Exists(path))
                            return;

                        long len = new FileInfo(path).Length;
                        // Empty files add nothing; a file that vanishes or cannot be read is
                        // skipped by the empty catch.
                        if (len > 0)
                            total += len;
                    }
                    catch
                    {
                    }
                }

                AddFile(tmp);

                var dir = Path.GetDirectoryName(tmp);
                var baseName = Path.GetFileName(tmp);

                if (!string.IsNullOrWhiteSpace(dir) && Directory.Exists(dir))
                {
                    // baseName already ends in ".part", so the pattern matches the multipart
                    // pieces named "<target>.part.part00" and so on.
                    foreach (var path in Directory.EnumerateFiles(dir, baseName + ".part*"))
                        AddFile(path);
                }

                // Keeps the result between 0 and Size even if leftover pieces add up to more than
                // the file.
                return Math.Max(0, Math.Min(total, it.Size));
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Called at the start of DownloadAll, so a new run never starts paused.
        /// </summary>
        public static void ResumeDownload()
        {
            _isPaused = false;
            _pauseGate.Set();
        }

        /// <summary>
        /// The blocking wait runs on a pool thread so the caller's async flow is not held. When the
        /// gate is set it returns at once; cancellation while waiting throws
        /// OperationCanceledException.
        /// </summary>
        private static Task WaitIfPausedAsync(CancellationToken ct)
        {
            return Task.Run(() => _pauseGate.Wait(ct), ct);
        }

        /// <summary>
        /// Negative values become 0 (unlimited). DownloadAll replaces this value from settings when
        /// it starts.
        /// </summary>
        public static void SetLimiter(int kbps) => _limitKbps = Math.Max(0, kbps);
        public static int GetLimiter() => _limitKbps;

        /// <summary>
        /// Byte count and start time of the current 250 ms limiter window, shared by all concurrent
        /// streams so the limit applies to their sum.
        /// </summary>
        private static long _limitedWindowBytes;
        private static long _limitedWindowStartTicks;

        /// <summary>
        /// Up to 32 pooled connections per server, enough for three files of up to eight ranges
        /// each. Automatic decompression is off, so byte counts and Range offsets refer to the raw
        /// file bytes.
        /// </summary>
        static PatchService()
        {
            var handler = new SocketsHttpHandler
            {
                MaxConnectionsPerServer = 32,
                PooledConnectionLifetime = TimeSpan.FromMinutes(10),
                PooledConnectionIdleTimeout = TimeSpan.FromMinutes(2),
                AutomaticDecompression = System.Net.DecompressionMethods.None
            };

            http = new HttpClient(handler)
            {
                Timeout = TimeSpan.FromHours(8)
            };

            _limitKbps = 0;
            // Starts in the running state; nothing blocks until PauseDownload is called.
            _pauseGate = new ManualResetEventSlim(initialState: true);
            _isPaused = false;
            _limitedWindowBytes = 0;
            // Starts the first limiter window now, so the first throttle check measures from type
            // initialisation.
            _limitedWindowStartTicks = Stopwatch.GetTimestamp();
        }

        /// <summary>
        /// Receives the percentage of a single file, 0 to 100. With several files in parallel,
        /// reports from different files interleave on this one sink.
        /// </summary>
        public static IProgress<double> FileProgress { get; set; }

        /// <summary>
        /// Converts bytes to a clamped percentage. Example: done 50 of total 200 reports 25.
        /// Unknown or zero totals report nothing rather than divide by zero.
        /// </summary>
        private static void ReportFileProgress(long done, long total)
        {
            if (total <= 0)
                return;

            var percent = (done * 100.0) / total;
            if (percent < 0)
                percent = 0;
            if (percent > 100)
                percent = 100;

            FileProgress?.Report(percent);
        }

        /// <summary>
        /// Only the "mop" key is mapped; the comparison is ordinal and case-sensitive, and any
        /// other value throws ArgumentOutOfRangeException.
        /// </summary>
        private static string ManifestUrlFor(string expansion)
        {
            if (expansion == "mop")
                return "https://patches.example/launcher_mop/patchlist.txt";

            throw new ArgumentOutOfRangeException(nameof(expansion));
        }

        /// <summary>
        /// Turns a manifest path into a client-relative path: backslashes become '/', leading
        /// slashes go, one leading "wow/" folder is dropped without regard to case, "../" sequences
        /// are removed, and '/' becomes the OS separator. Example on Windows: "\wow\Data\a.mpq"
        /// becomes "Data\a.mpq". Null or blank input gives "".
        /// </summary>
        internal static string NormalizeManifestRel(string rel)
        {
            if (string.IsNullOrWhiteSpace(rel)) return "";
            rel = rel.Replace('\\', '/').TrimStart('/');

            if (rel.StartsWith("wow/", StringComparison.OrdinalIgnoreCase))
                rel = rel[4..];

            rel = rel.Replace("../", "").Replace("..\\", "");
            return rel.Replace('/', Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// Fetches the manifest for an expansion and returns its entries with a tag. The tag is the
        /// ETag without quotes, or else the Last-Modified time as UTC ticks, or else the uppercase
        /// hex SHA-1 of the trimmed body. A non-success status throws before anything is parsed.
        /// </summary>
        public static async Task<(List<PatchItem> list, string tag)> GetPatchlist(string expansion, CancellationToken ct = default)
        {
            var url = ManifestUrlFor(expansion);

            using var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            resp.EnsureSuccessStatusCode();

            var content = (await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false)).Trim();

            string? etag = resp.Headers.ETag?.Tag?.Trim('"');
            string? lastmod = resp.Content.Headers.LastModified?.UtcDateTime.Ticks.ToString();

            var hash = Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(
                System.Text.Encoding.UTF8.GetBytes(content)));
            string tag = etag ?? lastmod ?? hash;

            // A body starting with '[' is read as a JSON list of PatchItem; a null result becomes
            // an empty list.
            if (content.StartsWith('['))
            {
                var arr = JsonConvert.DeserializeObject<List<PatchItem>>(content) ?? new List<PatchItem>();
                foreach (var it in arr)
                {
                    it.Rel = NormalizeManifestRel(it.Rel);
                    // Stored in upper case; later comparisons ignore case anyway. A null MD5
                    // becomes "".
                    it.Md5 = (it.Md5 ?? "").ToUpperInvariant();
                }
                return (arr, tag);
            }

            var result = new List<PatchItem>();
            using var sr = new StringReader(content);
            string? line;

            // Line format is "url#rel#md5#size". Blank lines and lines starting with '#' are
            // skipped, fields after the fourth are ignored. Example: "U#wow/Data/a.mpq#abc#123"
            // gives Url "U", Rel "Data/a.mpq" (with the OS separator), Md5 "ABC" and Size 123.
            while ((line = await sr.ReadLineAsync(ct).ConfigureAwait(false)) != null)
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith('#')) continue;

                var parts = line.Split('#');
                // Lines with fewer than four fields are dropped silently.
                if (parts.Length < 4) continue;

                // A size that does not parse becomes 0; planning then treats any non-empty local
                // file as wrong.
                if (!long.TryParse(parts[3], out var size)) size = 0;

                result.Add(new PatchItem
                {
                    Url = parts[0],
                    Rel = NormalizeManifestRel(parts[1]),
                    Md5 = (parts[2] ?? "").ToUpperInvariant(),
                    Size = size
                });
            }

            return (result, tag);
        }

        /// <summary>
        /// Tuple form of the quick plan. With strict it runs the full MD5 plan and returns an empty
        /// verify list. Otherwise it checks only existence and length, in parallel; results come
        /// from concurrent bags, so their order does not follow the input order.
        /// </summary>
        public static async Task<(List<PatchItem> ToDownload, List<PatchItem> ToVerify)> PlanActionsFastAsync(
            string expansion,
            string clientDir,
            List<PatchItem> entries,
            bool strict = false)
        {
            if (strict)
            {
                var fullPlan = await PlanActionsAsync(expansion, clientDir, entries).ConfigureAwait(false);
                return (fullPlan.ToDownload, new List<PatchItem>());
            }

            var toDownload = new ConcurrentBag<PatchItem>();
            var toVerify = new ConcurrentBag<PatchItem>();

            var po = new ParallelOptions
            {
                MaxDegreeOfParallelism = Math.Clamp(Environment.ProcessorCount, 4, 12)
            };

            await Task.Run(() =>
            {
                Parallel.ForEach(entries, po, it =>
                {
                    // Any failure reading the file info (bad path characters, access denied) lands
                    // in the catch and marks the entry for download.
                    var local = Path.Combine(clientDir, PatchEndpoints.NormalizeRel(it.Rel));

                    try
                    {
                        var fi = new FileInfo(local);
                        if (!fi.Exists || fi.Length != it.Size)
                        {
                            toDownload.Add(it);
                            return;
                        }

                        if (strict)
                        {
                            toVerify.Add(it);
                        }
                    }
                    catch
                    {
                        toDownload.Add(it);
                    }
                });
            }).ConfigureAwait(false);

            return (toDownload.ToList(), toVerify.ToList());
        }

        /// <summary>
        /// Sequential quick plan that honours cancellation and waits while paused between entries.
        /// With strict it returns the full MD5 plan instead.
        /// </summary>
        public static async Task<Plan> PlanActionsFastAsync(
            string expansion,
            string clientDir,
            List<PatchItem> entries,
            bool strict,
            CancellationToken ct = default)
        {
            if (strict)
                return await PlanActionsAsync(expansion, clientDir, entries, ct).ConfigureAwait(false);

            var plan = new Plan();

            foreach (var it in entries)
            {
                ct.ThrowIfCancellationRequested();
                await WaitIfPausedAsync(ct).ConfigureAwait(false);

                var local = Path.Combine(clientDir, PatchEndpoints.NormalizeRel(it.Rel));

                try
                {
                    var fi = new FileInfo(local);
                    if (!fi.Exists || fi.Length != it.Size)
                    {
                        plan.ToDownload.Add(it);
                    }
                }
                catch
                {
                    plan.ToDownload.Add(it);
                }
            }

            return plan;
        }

        /// <summary>
        /// Counts entries that would be downloaded by the quick check, using the same existence and
        /// length rule. It runs synchronously and returns a completed task; an empty list gives 0.
        /// </summary>
        public static Task<int> QuickMissingCountAsync(string clientDir, List<PatchItem> entries, CancellationToken ct = default)
        {
            var missing = 0;

            foreach (var it in entries)
            {
                ct.ThrowIfCancellationRequested();

                var local = Path.Combine(clientDir, PatchEndpoints.NormalizeRel(it.Rel));

                try
                {
                    var fi = new FileInfo(local);
                    if (!fi.Exists || fi.Length != it.Size)
                        missing++;
                }
                catch
                {
                    missing++;
                }
            }

            return Task.FromResult(missing);
        }

        /// <summary>
        /// Full check: a file is kept only if it exists, matches Size, and its MD5 equals the
        /// entry's ignoring case. Hashing blocks on the async MD5 call for every size-matching
        /// file, so this can be slow on a large client. expansion is only checked for null.
        /// </summary>
        public static Plan PlanActions(string expansion, string clientDir, List<PatchItem> entries)
        {
            ArgumentNullException.ThrowIfNull(expansion);
            var plan = new Plan();

            foreach (var it in entries)
            {
                var local = Path.Combine(clientDir, PatchEndpoints.NormalizeRel(it.Rel));

                if (!System.IO.File.Exists(local))
                {
                    plan.ToDownload.Add(it);
                    continue;
                }

                var fi = new System.IO.FileInfo(local);
                if (fi.Length != it.Size)
                {
                    plan.ToDownload.Add(it);
                    continue;
                }

                var md5 = PatchEndpoints.ComputeMD5Async(local).GetAwaiter().GetResult();
                // An entry with a null MD5 never matches and is always planned for download.
                if (!md5.Equals(it.Md5, StringComparison.OrdinalIgnoreCase))
                    plan.ToDownload.Add(it);
            }

            return plan;
        }

        /// <summary>
        /// Runs the blocking full check on a pool thread; the token only prevents it from starting,
        /// not an already running scan.
        /// </summary>
        public static Task<Plan> PlanActionsAsync(string expansion, string clientDir, List<PatchItem> entries, CancellationToken ct = default)
        {
            return Task.Run(() => PlanActions(expansion, clientDir, entries), ct);
        }

        /// <summary>
        /// Builds the overall status line, for example "Downloading 3 files • [2/10] • 1.50 GB /
        /// 4.00 GB • 12.00 MB/s • ETA 03:20", plus the limit suffix when one is set. One or no
        /// active file uses the bare verb.
        /// </summary>
        private static string BuildParallelDownloadText(
            int activeFiles,
            int completedFiles,
            int totalFiles,
            long done,
            long total,
            double speed,
            double eta)
        {
            var activePrefix = activeFiles <= 1
                ? PatchUiText("PatchDownloading")
                : $"{PatchUiText("PatchDownloading")} {activeFiles} files";

            return $"{activePrefix} • [{completedFiles}/{totalFiles}] • {HumanBytes(done)} / {HumanBytes(total)} • {ToMBps(speed)} • ETA {HumanEta(eta)}{LimitText()}";
        }

        /// <summary>
        /// Main download entry. It drops items with no Url or Rel, keeps the first item for each
        /// normalized path ignoring case, and orders the rest largest first so the long transfers
        /// start early. Negative sizes count as 0 in the total. Progress tuples carry overall done
        /// bytes, overall total, and a status text.
        /// </summary>
        public static async Task DownloadAll(
            string clientDir,
            IEnumerable<PatchItem> items,
            IProgress<(long done, long total, string info)> progress,
            CancellationToken ct = default)
        {
            ResumeDownload();
            RefreshLimiterFromSettings();

            var list = items
                .Where(x => !string.IsNullOrWhiteSpace(x.Url) && !string.IsNullOrWhiteSpace(x.Rel))
                .GroupBy(x => PatchEndpoints.NormalizeRel(x.Rel), StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .OrderByDescending(x => x.Size)
                .ToList();

            long total = list.Sum(x => Math.Max(0, x.Size));

            // An empty list is reported as 0 of 0 with a nothing-to-download message and returns
            // without touching the network.
            if (list.Count == 0)
            {
                progress?.Report((0, 0, PatchUiText("PatchNothingToDownload")));
                return;
            }

            var sw = Stopwatch.StartNew();
            progress?.Report((0,
                total,
                $"{PatchUiText("PatchInitializing")} • {list.Count} file(s) • {HumanBytes(total)}"));

            // Three files at once, or one when a rate limit is set.
            var maxParallelFiles = GetParallelFileCount();
            int activeFiles = 0;
            int completedFiles = 0;

            // Shared between parallel progress callbacks: last UI report time (0 means none yet),
            // and the done count and time used to measure speed between UI reports.
            long lastUiTicks = 0;
            long lastEtaDone = 0;
            long lastEtaTicks = Stopwatch.GetTimestamp();
            double smoothSpeed = 0;

            var indexed = list
                .Select((item, index) => new
                {
                    Item = item,
                    Index = index
                })
                .ToList();

            // Bytes found on disk from earlier runs seed the overall count, so the bar resumes
            // from that amount before any request is made.
            var existingByIndex = indexed.ToDictionary(
                x => x.Index,
                x => GetExistingPartialBytesForItem(clientDir, x.Item));

            long doneGlobal = existingByIndex.Values.Sum();

            await Parallel.ForEachAsync(
                indexed,
                new ParallelOptions
                {
                    MaxDegreeOfParallelism = maxParallelFiles,
                    CancellationToken = ct
                },
                async (entry, token) =>
                {
                    // Counted as active before it waits on the pause gate; the finally below
                    // decrements it even when the file fails or is cancelled.
                    Interlocked.Increment(ref activeFiles);

                    try
                    {
                        token.ThrowIfCancellationRequested();
                        await WaitIfPausedAsync(token).ConfigureAwait(false);

                        var it = entry.Item;
                        var rel = PatchEndpoints.NormalizeRel(it.Rel);
                        // Position in the size-ordered list, shown as "[3/10]".
                        var fileCounter = $"{entry.Index + 1}/{list.Count}";

                        // Starts at the restored bytes for this file, so later reports below that
                        // level add nothing to the overall count.
                        long lastLocalDone = existingByIndex.TryGetValue(entry.Index, out var restored)
                            ? Math.Min(restored, it.Size)
                            : 0L;
                        // Callbacks for one file can run at once on the thread pool, so each move
                        // of lastLocalDone is claimed under this lock.
                        var localGate = new object();

                        // Turns per-file byte counts into increments of doneGlobal, so only
                        // forward movement is added. Example: lastLocalDone 300, a report of 500
                        // adds 200; a later report of 450 adds nothing. Only the done value of
                        // each report is used; its text is ignored.
                        var localProgress = new Progress<(long done, long size, string speed)>(p =>
                        {
                            var localDone = Math.Clamp(p.done, 0L, it.Size);

                            ReportFileProgress(localDone, it.Size);

                            long deltaLocal;
                            lock (localGate)
                            {
                                deltaLocal = localDone - lastLocalDone;
                                if (deltaLocal > 0) lastLocalDone = localDone;
                            }

                            if (deltaLocal > 0)
                            {
                                var newGlobalDone = Interlocked.Add(ref doneGlobal, deltaLocal);

                                // The UI line is refreshed at most every 500 ms; the first report
                                // always passes because lastUiTicks starts at 0.
                                var nowTicks = Stopwatch.GetTimestamp();
                                var lastTicks = Interlocked.Read(ref lastUiTicks);
                                var elapsedMs = lastTicks == 0
                                    ? 999
                                    : (nowTicks - lastTicks) * 1000.0 / Stopwatch.Frequency;

                                // When several callbacks pass the time test together, the
                                // CompareExchange lets only the one that still sees the old
                                // timestamp report.
                                if (elapsedMs >= 500 && Interlocked.CompareExchange(ref lastUiTicks, nowTicks, lastTicks) == lastTicks)
                                {
                                    // Speed is measured over the bytes added since the previous UI
                                    // report, divided by the seconds between the two reports.
                                    var prevDone = Interlocked.Exchange(ref lastEtaDone, newGlobalDone);
                                    var prevTicks = Interlocked.Exchange(ref lastEtaTicks, nowTicks);

                                    var dt = Math.Max(0.001, (double)(nowTicks - prevTicks) / Stopwatch.Frequency);
                                    var dd = Math.Max(0, newGlobalDone - prevDone);
                                    var measuredSpeed = dd > 0 ? (dd / dt) : 0.0;

                                    if (measuredSpeed > 1.0)
                                    {
                                        // Exponential smoothing with weight 0.25 on the new
                                        // sample. Example: smoothed 4 MB/s and measured 8 MB/s
                                        // give 5 MB/s. The first sample above 1 B/s is taken as
                                        // is.
                                        smoothSpeed = smoothSpeed <= 1.0
                                            ? measuredSpeed
                                            : (smoothSpeed * 0.75 + measuredSpeed * 0.25);
                                    }

                                    // Before any smoothed value exists, falls back to the average
                                    // since the run started.
                                    var speed = smoothSpeed > 1.0
                                        ? smoothSpeed
                                        : newGlobalDone / Math.Max(0.001, sw.Elapsed.TotalSeconds);

                                    long remaining = Math.Max(0, total - newGlobalDone);
                                    // NaN shows as "--:--" when the speed is 1 B/s or less.
                                    var eta = speed > 1.0 ? remaining / speed : double.NaN;

                                    progress?.Report((
                                        Math.Min(newGlobalDone, total),
                                        total,
                                        BuildParallelDownloadText(
                                            Math.Max(1, Interlocked.CompareExchange(ref activeFiles, 0, 0)),
                                            Interlocked.CompareExchange(ref completedFiles, 0, 0),
                                            list.Count,
                                            newGlobalDone,
                                            total,
                                            speed,
                                            eta)));
                                }
                            }
                            else
                            {
                                // A report that does not advance the count still refreshes the
                                // text, and this branch has no 500 ms limit.
                                var now = Interlocked.CompareExchange(ref doneGlobal, 0, 0);
                                var speed = smoothSpeed > 1.0
                                    ? smoothSpeed
                                    : now / Math.Max(0.001, sw.Elapsed.TotalSeconds);

                                long remaining = Math.Max(0, total - now);
                                var eta = speed > 1.0 ? remaining / speed : double.NaN;

                                progress?.Report((
                                    Math.Min(now, total),
                                    total,
                                    BuildParallelDownloadText(
                                        Math.Max(1, Interlocked.CompareExchange(ref activeFiles, 0, 0)),
                                        Interlocked.CompareExchange(ref completedFiles, 0, 0),
                                        list.Count,
                                        now,
                                        total,
                                        speed,
                                        eta)));
                            }
                        });

                        // Shown before the request is sent, with the overall count unchanged.
                        progress?.Report((
                            Math.Min(Interlocked.CompareExchange(ref doneGlobal, 0, 0), total),
                            total,
                            $"{PatchUiText("PatchPreparing")} [{fileCounter}] {rel}"));

                        ReportFileProgress(0, it.Size);

                        // Passes 0 as doneBefore, so the callee reports bytes of this file only;
                        // localProgress clamps them to the file size. The returned length is not
                        // used.
                        await DownloadOneResumableAsync(
                                clientDir,
                                it,
                                rel,
                                fileCounter,
                                0,
                                total,
                                localProgress,
                                sw,
                                token)
                            .ConfigureAwait(false);

                        // Tops the overall count up to the full size once the file is installed,
                        // covering bytes the 200 ms report throttle never reported. Example:
                        // lastLocalDone 900 of 1000 adds 100.
                        long delta;
                        lock (localGate)
                        {
                            delta = it.Size - lastLocalDone;
                            lastLocalDone = it.Size;
                        }

                        if (delta > 0)
                        {
                            var newDone = Interlocked.Add(ref doneGlobal, delta);

                            progress?.Report((
                                Math.Min(newDone, total),
                                total,
                                $"{PatchUiText("PatchInstalled")} [{fileCounter}] {rel} • {HumanBytes(newDone)} / {HumanBytes(total)}{LimitText()}"));
                        }
                        else
                        {
                            var done = Interlocked.CompareExchange(ref doneGlobal, 0, 0);
                            progress?.Report((
                                Math.Min(done, total),
                                total,
                                $"{PatchUiText("PatchInstalled")} [{fileCounter}] {rel} • {HumanBytes(done)} / {HumanBytes(total)}{LimitText()}"));
                        }

                        // Reached only after a successful install, so completedFiles counts
                        // finished files only.
                        ReportFileProgress(it.Size, it.Size);
                        Interlocked.Increment(ref completedFiles);
                    }
                    finally
                    {
                        Interlocked.Decrement(ref activeFiles);
                    }
                });

            // Reported once every file has finished; any failure or cancellation throws out of
            // ForEachAsync before this line.
            progress?.Report((total, total, PatchUiText("PatchDownloadComplete")));
        }

        /// <summary>
        /// Resolves the target inside the client folder, creates its directory and picks a
        /// strategy. Ranged pieces are used for files of 128 MiB or more when no limit is set; a
        /// limit forces one connection and so the single-stream path. GetConnectionCount returns
        /// more than 1 only from 128 MiB, so both conditions agree.
        /// </summary>
        private static async Task<long> DownloadOneResumableAsync(
            string clientDir,
            PatchItem it,
            string rel,
            string fileCounter,
            long doneBefore,
            long total,
            IProgress<(long done, long total, string info)> progress,
            Stopwatch sw,
            CancellationToken ct)
        {
            var target = ResolveInsideClientDir(clientDir, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);

            var tmp = target + ".part";
            var connections = _limitKbps > 0 ? 1 : GetConnectionCount(it.Size);

            if (it.Size >= 128L * 1024 * 1024 && connections > 1)
            {
                return await DownloadOneMultipartAsync(
                    it,
                    rel,
                    fileCounter,
                    tmp,
                    target,
                    doneBefore,
                    total,
                    connections,
                    progress,
                    sw,
                    ct).ConfigureAwait(false);
            }

            return await DownloadOneSingleAsync(
                it,
                rel,
                fileCounter,
                tmp,
                target,
                doneBefore,
                total,
                progress,
                sw,
                ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Turns a relative path into a full path and refuses any that leave the client folder. The
        /// prefix gets a trailing separator so "C:\Game2\x" is not accepted under "C:\Game". An
        /// empty folder means the current directory. The check ignores case and throws
        /// InvalidDataException on failure.
        /// </summary>
        private static string ResolveInsideClientDir(string clientDir, string rel)
        {
            var baseFull = Path.GetFullPath(string.IsNullOrEmpty(clientDir) ? "." : clientDir);
            var full = Path.GetFullPath(Path.Combine(baseFull, rel));
            var prefix = Path.EndsInDirectorySeparator(baseFull) ? baseFull : baseFull + Path.DirectorySeparatorChar;

            if (!full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Patch path is outside the client folder: " + rel);

            return full;
        }

        /// <summary>
        /// Files downloaded concurrently by DownloadAll.
        /// </summary>
        private static int GetParallelFileCount()
        {
            if (_limitKbps > 0)
                return 1;

            return 3;
        }

        /// <summary>
        /// Streams the whole response into the temp file from the start (FileMode.Create, no Range
        /// header), overwriting any earlier temp file. Each 1 MiB read is written in 32 KB frames
        /// so pause, cancel and the limiter act at that grain.
        /// </summary>
        private static async Task<long> DownloadOneSingleAsync(
            PatchItem it,
            string rel,
            string fileCounter,
            string tmp,
            string target,
            long doneBefore,
            long total,
            IProgress<(long done, long total, string info)> progress,
            Stopwatch sw,
            CancellationToken ct)
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, it.Url);
            using var resp = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            resp.EnsureSuccessStatusCode();

            await using var input = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);

            await using var output = new FileStream(
                tmp,
                FileMode.Create,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 1024 * 1024,
                FileOptions.Asynchronous | FileOptions.SequentialScan);

            var buffer = new byte[1024 * 1024];
            int read;
            long downloaded = 0;
            long lastReportTicks = 0;

            while ((read = await input.ReadAsync(buffer.AsMemory(0, buffer.Length), ct).ConfigureAwait(false)) > 0)
            {
                ct.ThrowIfCancellationRequested();
                await WaitIfPausedAsync(ct).ConfigureAwait(false);

                const int frame = 32 * 1024;
                for (int offset = 0; offset < read; offset += frame)
                {
                    ct.ThrowIfCancellationRequested();
                    await WaitIfPausedAsync(ct).ConfigureAwait(false);

                    int count = Math.Min(frame, read - offset);

                    await output.WriteAsync(buffer.AsMemory(offset, count), ct).ConfigureAwait(false);
                    // Throttling happens after each frame is written, so delays are spread between
                    // frames.
                    await ThrottleIfNeededAsync(count, ct).ConfigureAwait(false);

                    downloaded += count;

                    // doneBefore plus bytes of this file; the "single" tag passed as phase is not
                    // shown in the text.
                    ReportThrottled(
                        progress,
                        doneBefore + downloaded,
                        total,
                        $"[{fileCounter}] {rel}",
                        sw,
                        ref lastReportTicks,
                        "single");
                }
            }

            await output.FlushAsync(ct).ConfigureAwait(false);
            // The temp file is closed before it is hashed and moved into place.
            await output.DisposeAsync().ConfigureAwait(false);

            // The MD5 check deletes the temp file on mismatch, and only a matching file replaces
            // the target.
            await VerifyAndInstallAsync(
                tmp,
                target,
                it.Md5,
                rel,
                fileCounter,
                doneBefore,
                total,
                progress,
                ct).ConfigureAwait(false);

            // Returns the declared size, not the counted bytes.
            return it.Size;
        }

        /// <summary>
        /// Fetches the file as contiguous byte ranges in parallel, one piece file per range, then
        /// joins them in order into the temp file. The piece size is rounded up: size 10 with 4
        /// connections gives 3, so ranges 0–2, 3–5, 6–8 and 9–9. Complete pieces from an earlier
        /// run are kept, so an interrupted transfer resumes per piece.
        /// </summary>
        private static async Task<long> DownloadOneMultipartAsync(
            PatchItem it,
            string rel,
            string fileCounter,
            string tmp,
            string target,
            long doneBefore,
            long total,
            int connections,
            IProgress<(long done, long total, string info)> progress,
            Stopwatch sw,
            CancellationToken ct)
        {
            // Removes any earlier joined temp file; only the pieces carry resumed data.
            SafeDelete(tmp);

            var partSize = (it.Size + connections - 1) / connections;

            var parts =
                Enumerable.Range(0, connections)
                    .Select(index =>
                    {
                        var start = index * partSize;
                        var end = Math.Min(it.Size - 1, start + partSize - 1);
                        return (index, start, end, path: $"{tmp}.part{index:D2}");
                    })
                    .Where(x => x.start < it.Size)
                    .ToList();

            long downloadedThisFile = 0;

            // Keeps a piece only when its length equals its range exactly; shorter or longer
            // leftovers are deleted and fetched again.
            foreach (var p in parts)
            {
                var expectedLength = (p.end - p.start) + 1;

                try
                {
                    if (File.Exists(p.path) && new FileInfo(p.path).Length == expectedLength)
                    {
                        downloadedThisFile += expectedLength;
                    }
                    else if (File.Exists(p.path))
                    {
                        File.Delete(p.path);
                    }
                }
                catch
                {
                    SafeDelete(p.path);
                }
            }

            long lastReportTicks = 0;

            progress?.Report((
                doneBefore + downloadedThisFile,
                total,
                $"{PatchUiText("PatchDownloading")} [{fileCounter}] {rel} • multi x{parts.Count} • resume {HumanBytes(downloadedThisFile)}"));

            // One task per piece. A piece that is already complete returns at once without a
            // request.
            await Parallel.ForEachAsync(parts,
                new ParallelOptions
                {
                    MaxDegreeOfParallelism = parts.Count,
                    CancellationToken = ct
                },
                async (part, token) =>
                {
                    token.ThrowIfCancellationRequested();
                    await WaitIfPausedAsync(token).ConfigureAwait(false);

                    var expectedLength = (part.end - part.start) + 1;

                    if (File.Exists(part.path) && new FileInfo(part.path).Length == expectedLength)
                    {
                        return;
                    }

                    if (File.Exists(part.path))
                        File.Delete(part.path);

                    using var req = new HttpRequestMessage(HttpMethod.Get, it.Url);
                    req.Headers.Range = new RangeHeaderValue(part.start, part.end);

                    using var resp = await http
                        .SendAsync(req, HttpCompletionOption.ResponseHeadersRead, token)
                        .ConfigureAwait(false);

                    // Only a 206 reply is accepted, since a full 200 body would not match the
                    // piece range. The exception stops the whole file, and pieces already finished
                    // remain on disk for the next run.
                    if (resp.StatusCode != System.Net.HttpStatusCode.PartialContent)
                    {
                        throw new InvalidOperationException($"Server does not support multipart Range download: {it.Url}");
                    }

                    resp.EnsureSuccessStatusCode();

                    await using var input = await resp.Content.ReadAsStreamAsync(token).ConfigureAwait(false);

                    await using var output = new FileStream(
                        part.path,
                        FileMode.Create,
                        FileAccess.Write,
                        FileShare.None,
                        bufferSize: 1024 * 1024,
                        FileOptions.Asynchronous | FileOptions.SequentialScan);

                    var buffer = new byte[1024 * 1024];
                    int read;
                    long written = 0;

                    while ((read = await input.ReadAsync(buffer.AsMemory(0, buffer.Length), token).ConfigureAwait(false)) > 0)
                    {
                        token.ThrowIfCancellationRequested();
                        await WaitIfPausedAsync(token).ConfigureAwait(false);

                        const int frame = 32 * 1024;
                        for (int offset = 0; offset < read; offset += frame)
                        {
                            token.ThrowIfCancellationRequested();
                            await WaitIfPausedAsync(token).ConfigureAwait(false);

                            int count = Math.Min(frame, read - offset);

                            await output.WriteAsync(buffer.AsMemory(offset, count), token).ConfigureAwait(false);
                            await ThrottleIfNeededAsync(count, token).ConfigureAwait(false);

                            written += count;

                            // All pieces add to one counter, so the report shows this file's
                            // combined progress.
                            var reportedDone = Interlocked.Add(ref downloadedThisFile, count);

                            ReportThrottled(
                                progress,
                                doneBefore + reportedDone,
                                total,
                                $"[{fileCounter}] {rel}",
                                sw,
                                ref lastReportTicks,
                                $"part-{part.index}");
                        }
                    }

                    await output.FlushAsync(token).ConfigureAwait(false);

                    // A response shorter or longer than its range fails the file instead of
                    // producing a shifted join.
                    if (written != expectedLength)
                    {
                        throw new InvalidDataException($"Multipart part size mismatch: part {part.index}, expected {expectedLength}, written {written}. File: {rel}");
                    }
                }).ConfigureAwait(false);

            // Reports the file as fully transferred before the pieces are joined.
            progress?.Report((
                doneBefore + it.Size,
                total,
                $"{PatchUiText("PatchInstalling")} [{fileCounter}] {rel} • skládám části…"));

            // Pieces are joined in index order, which matches their byte offsets. If joining
            // fails, the pieces are still there for a retry.
            await using (var output = new FileStream(
                tmp,
                FileMode.Create,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 1024 * 1024,
                FileOptions.Asynchronous | FileOptions.SequentialScan))
            {
                var buffer = new byte[1024 * 1024];

                foreach (var p in parts.OrderBy(x => x.index))
                {
                    ct.ThrowIfCancellationRequested();

                    await using var input = new FileStream(
                        p.path,
                        FileMode.Open,
                        FileAccess.Read,
                        FileShare.Read,
                        bufferSize: 1024 * 1024,
                        FileOptions.Asynchronous | FileOptions.SequentialScan);

                    int read;
                    while ((read = await input.ReadAsync(buffer.AsMemory(0, buffer.Length), ct).ConfigureAwait(false)) > 0)
                    {
                        ct.ThrowIfCancellationRequested();
                        await WaitIfPausedAsync(ct).ConfigureAwait(false);
                        await output.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                    }
                }

                await output.FlushAsync(ct).ConfigureAwait(false);
            }

            // Pieces are removed only after the join completed.
            foreach (var p in parts)
                SafeDelete(p.path);

            await VerifyAndInstallAsync(
                tmp,
                target,
                it.Md5,
                rel,
                fileCounter,
                doneBefore,
                total,
                progress,
                ct);

            return it.Size;
        }

        /// <summary>
        /// Hashes the temp file and compares with the expected MD5 ignoring case. On mismatch it
        /// deletes the temp file and throws InvalidOperationException; otherwise it moves the temp
        /// file over the target. Its reports keep done at doneBefore and change only the text.
        /// </summary>
        private static async Task VerifyAndInstallAsync(
            string tmp,
            string target,
            string expectedMd5,
            string rel,
            string fileCounter,
            long doneBefore,
            long total,
            IProgress<(long done, long total, string info)> progress,
            CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            progress?.Report((
                doneBefore,
                total,
                $"{PatchUiText("PatchVerifying")} [{fileCounter}] {rel}"));

            var md5 = await PatchEndpoints.ComputeMD5Async(tmp).ConfigureAwait(false);

            if (!md5.Equals(expectedMd5, StringComparison.OrdinalIgnoreCase))
            {
                SafeDelete(tmp);
                throw new InvalidOperationException("MD5 mismatch: " + rel);
            }

            ct.ThrowIfCancellationRequested();
            progress?.Report((
                doneBefore,
                total,
                $"{PatchUiText("PatchInstalling")} [{fileCounter}] {rel}"));

            await SafeReplaceFileAsync(tmp, target).ConfigureAwait(false);
            progress?.Report((
                doneBefore,
                total,
                $"{PatchUiText("PatchInstalled")} [{fileCounter}] {rel}"));
        }

        /// <summary>
        /// Connections per file by size: 2 GiB or more gives 8, 512 MiB gives 6, 128 MiB gives 4,
        /// smaller gives 1. Example: a 600 MiB file uses 6 pieces of 100 MiB.
        /// </summary>
        private static int GetConnectionCount(long size)
        {
            if (size >= 2L * 1024 * 1024 * 1024) return 8;
            if (size >= 512L * 1024 * 1024) return 6;
            if (size >= 128L * 1024 * 1024) return 4;
            return 1;
        }

        /// <summary>
        /// Shared budget limiter with 250 ms windows, each allowing a quarter of the per-second
        /// limit across all streams. Example: 1024 KB/s gives 262144 bytes per window, eight 32 KB
        /// frames. A frame over budget waits out the rest of the window (10 to 250 ms) and checks
        /// again; once a window is 250 ms old the count restarts.
        /// </summary>
        private static async Task ThrottleIfNeededAsync(int readBytes, CancellationToken ct)
        {
            var limitKbpsNow = _limitKbps;
            if (limitKbpsNow <= 0)
                return;

            long limitBytesPerSecond = limitKbpsNow * 1024L;
            if (limitBytesPerSecond <= 0)
                return;

            while (true)
            {
                ct.ThrowIfCancellationRequested();

                var nowTicks = Stopwatch.GetTimestamp();
                var startTicks = Interlocked.Read(ref _limitedWindowStartTicks);
                var elapsedMs = (nowTicks - startTicks) * 1000.0 / Stopwatch.Frequency;

                if (elapsedMs >= 250.0)
                {
                    Interlocked.Exchange(ref _limitedWindowBytes, 0);
                    Interlocked.Exchange(ref _limitedWindowStartTicks, nowTicks);
                    elapsedMs = 0;
                }

                long allowedWindowBytes = Math.Max(1, limitBytesPerSecond * 250 / 1000L);
                long spentWindowBytes = Interlocked.Read(ref _limitedWindowBytes);

                if (spentWindowBytes + readBytes <= allowedWindowBytes)
                {
                    Interlocked.Add(ref _limitedWindowBytes, readBytes);
                    return;
                }

                int waitMs = Math.Clamp(250 - (int)elapsedMs, 10, 250);
                await Task.Delay(waitMs, ct).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Sends at most one report per 200 ms for the timestamp passed by reference; the first
        /// call always reports because 0 counts as 999 ms. Speed is done bytes divided by time
        /// since the whole run started. In DownloadAll the receiver reads only the done value of
        /// these reports.
        /// </summary>
        private static void ReportThrottled(
            IProgress<(long done, long total, string info)> progress,
            long done,
            long total,
            string rel,
            Stopwatch sw,
            ref long lastTicks,
            string phase)
        {
            var now = Stopwatch.GetTimestamp();
            var elapsedMs = (lastTicks == 0) ? 999 : (now - lastTicks) * 1000.0 / Stopwatch.Frequency;

            if (elapsedMs < 200)
                return;

            lastTicks = now;
            var speed = done / Math.Max(0.001, sw.Elapsed.TotalSeconds);
            long remaining = Math.Max(0, total - done);
            var eta = speed > 1.0 ? remaining / speed : double.NaN;

            if (progress != null)
            {
                progress.Report((
                    Math.Min(done, total),
                    total,
                    $"{PatchUiText("PatchDownloading")} {rel} • {HumanBytes(done)} / {HumanBytes(total)} • {ToMBps(speed)}{LimitText()} • ETA {HumanEta(eta)}"));
            }
        }

        /// <summary>
        /// Deletes any existing target and moves the source into its place, retrying up to 60 times
        /// 500 ms apart (about 30 s) when an IO or access error occurs, such as a file held open by
        /// another process. Other exceptions propagate at once; after the last retry an IOException
        /// wraps the last error.
        /// </summary>
        private static async Task SafeReplaceFileAsync(string source, string target)
        {
            Exception? last = null;

            for (int i = 0; i < 60; i++)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);

                    if (File.Exists(target))
                        File.Delete(target);

                    File.Move(source, target);
                    return;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    last = ex;
                    await Task.Delay(500).ConfigureAwait(false);
                }
            }

            throw new IOException(
                "File is still locked after retry. Close WoW/Explorer/antivirus scan and try Repair again. Last error: " + last?.Message,
                last);
        }

        /// <summary>
        /// Ignores every error, so a missing or locked file leaves no trace.
        /// </summary>
        private static void SafeDelete(string path)
        {
            try
            {
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns Czech text when the current language code starts with "cs" and English
        /// otherwise; if reading the language throws, Czech is used. Unknown keys come back
        /// unchanged.
        /// </summary>
        private static string PatchUiText(string key)
        {
            var cs = true;
            try { cs = SettingsService.CurrentLang().StartsWith("cs", StringComparison.OrdinalIgnoreCase); }
            catch { }

            return key switch
            {
                "PatchInitializing" => cs ? "Inicializuji soubory" : "Initializing files",
                "PatchPreparing" => cs ? "Připravuji soubor" : "Preparing file",
                "PatchConnecting" => cs ? "Připojuji" : "Connecting",
                "PatchDownloading" => cs ? "Stahuji" : "Downloading",
                "PatchVerifying" => cs ? "Ověřuji MD5" : "Verifying MD5",
                "PatchInstalling" => cs ? "Instaluji soubor" : "Installing file",
                "PatchInstalled" => cs ? "Nainstalováno" : "Installed",
                "PatchDownloadComplete" => cs ? "Klient je stažený a nainstalovaný" : "Client downloaded and installed",
                "PatchNothingToDownload" => cs ? "Není co stahovat" : "Nothing to download",
                _ => key
            };
        }

        /// <summary>
        /// Divides by 1024 up to TB and formats with invariant culture: one decimal from 10 upward,
        /// two below. Example: 1536 gives "1.50 KB" and 15 MiB gives "15.0 MB".
        /// </summary>
        private static string HumanBytes(double bytes)
        {
            string[] s = { "B", "KB", "MB", "GB", "TB" };
            double v = bytes;
            int i = 0;
            while (v >= 1024 && i < s.Length - 1)
            {
                v /= 1024;
                i++;
            }

            return v.ToString(v >= 10 ? "0.0" : "0.00", System.Globalization.CultureInfo.InvariantCulture) + " " + s[i];
        }

        /// <summary>
        /// Converts bytes per second to MiB per second with two decimals in the current culture.
        /// Example: 1572864 gives "1.50 MB/s".
        /// </summary>
        private static string ToMBps(double bytesPerSec)
        {
            var mb = bytesPerSec / 1024.0 / 1024.0;
            return $"{mb:0.00} MB/s";
        }

        /// <summary>
        /// Adds a "multi xN" part only when there is no limit and more than one connection, and a
        /// limit part when a limit is set.
        /// </summary>
        private static string BuildDownloadText(string fileCounter, string rel, long done, long total, double speed, double eta, int? multiCount = null)
        {
            var multiText = (_limitKbps <= 0 && multiCount.HasValue && multiCount.Value > 1) ? $" • multi x{multiCount.Value}" : "";
            var limit = _limitKbps > 0 ? " • Limit " + FormatLimiter(_limitKbps) : "";
            return $"{PatchUiText("PatchDownloading")} [{fileCounter}] {rel} • {HumanBytes(done)} / {HumanBytes(total)} • {ToMBps(speed)}{multiText} • ETA {HumanEta(eta)}{limit}";
        }

        /// <summary>
        /// Example: 512 gives "512 KB/s" and 1536 gives "1.5 MB/s".
        /// </summary>
        private static string FormatLimiter(int kbps)
        {
            if (kbps <= 0) return "Unlimited";
            if (kbps < 1024) return $"{kbps} KB/s";
            return $"{(kbps / 1024.0):0.##} MB/s";
        }

        /// <summary>
        /// Called by DownloadAll before each run, so stored settings override any value set through
        /// SetLimiter.
        /// </summary>
        public static void RefreshLimiterFromSettings()
        {
            try
            {
                var (unlimited, kbps) = SettingsService.GetLimiter();
                // The unlimited flag gives no limit (0); without it the stored rate is used. Any
                // error in reading settings also means no limit.
                int effective = unlimited ? 0 : Math.Max(0, kbps);
                _limitKbps = effective;
            }
            catch
            {
                _limitKbps = 0;
            }
        }

        /// <summary>
        /// Starts with its own separator so it can be appended directly. Example: 512 gives " •
        /// limit 512 KB/s" and 2048 gives " • limit 2 MB/s"; no limit gives "".
        /// </summary>
        private static string LimitText()
        {
            if (_limitKbps <= 0) return "";
            if (_limitKbps >= 1024)
                return $" • limit {(_limitKbps / 1024.0):0.##} MB/s";
            return $" • limit {_limitKbps} KB/s";
        }

        /// <summary>
        /// NaN, infinite or negative values show as "--:--". Example: 125 s gives "02:05" and 3725
        /// s gives "01:02:05".
        /// </summary>
        private static string HumanEta(double seconds)
        {
            if (double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds < 0)
                return "--:--";

            var ts = TimeSpan.FromSeconds(seconds);
            return ts.TotalHours >= 1
                ? $"{(int)ts.TotalHours:D2}:{ts.Minutes:D2}:{ts.Seconds:D2}"
                : $"{ts.Minutes:D2}:{ts.Seconds:D2}";
        }
    }
}
