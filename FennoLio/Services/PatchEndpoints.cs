/*
 * Reads a file manifest, either a JSON array or '#'-separated text lines, and compares it with the
 * files under an expansion's install folder to classify the client and list the files that need
 * fetching. ScanAsync fills Missing and Changed lists, and those items go to
 * DownloadAndApplyAsync. That method takes a sequential streaming path when a speed limit is
 * configured, and otherwise a fast path that splits large files into parallel Range requests. Both
 * paths write to a .part file, check its MD5 against the manifest, then move it over the target
 * with retries. DownloadController lets a caller pause, resume or cancel, and progress reports
 * carry cumulative bytes plus a text line.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace FennoLio.Services
{
    /// <summary>
    /// Describes one installable expansion: its folder under the app root, where its manifest is
    /// fetched from, and its executable path relative to that folder, which ScanAsync uses to
    /// decide the install state.
    /// </summary>
    public sealed class ExpansionConfig
    {
        public string Code { get; set; } = "";
        public string Title { get; set; } = "";
        public string RootName { get; set; } = "";
        public string ManifestUrl { get; set; } = "";
        public string AddonsJsonUrl { get; set; } = "";
        public string ExeRel { get; set; } = "Wow.exe";     

        public string ExpansionRoot(string appRoot) =>
            Path.Combine(appRoot, RootName);                  

        /// <summary>
        /// ExeRel may use forward slashes, which are converted here; e.g. appRoot C:\Game, RootName
        /// Client and ExeRel bin/Run.exe give C:\Game\Client\bin\Run.exe on Windows.
        /// </summary>
        public string ExeFullPath(string appRoot) =>
            Path.Combine(ExpansionRoot(appRoot), ExeRel.Replace('/', Path.DirectorySeparatorChar));
    }

    /// <summary>
    /// One manifest entry. Rel is normalized on load, Md5 is always compared ignoring case, and
    /// Size drives both the quick length check in ScanAsync and the progress totals.
    /// </summary>
    public sealed class PatchItem
    {
        public string Url { get; set; } = "";
        public string Rel { get; set; } = "";
        public string Md5 { get; set; } = "";
        public long Size { get; set; }
    }

    /// <summary>
    /// Result of ScanAsync. Each manifest item lands in at most one list, and TotalBytesToFix sums
    /// the manifest sizes of those items, not the size of any local difference.
    /// </summary>
    public sealed class ScanResult
    {
        public ClientState State { get; set; }
        public List<PatchItem> Missing { get; } = new();
        public List<PatchItem> Changed { get; } = new();
        public long TotalBytesToFix => Missing.Sum(x => x.Size) + Changed.Sum(x => x.Size);
    }

    /// <summary>Pause/Resume/Cancel pro stahování.</summary>
    public sealed class DownloadController : IDisposable
    {
        /// <summary>
        /// The gate starts signaled so waits pass straight through; Pause resets it and Resume sets
        /// it again, releasing every waiter at once.
        /// </summary>
        private readonly ManualResetEventSlim _gate = new(initialState: true);
        private readonly CancellationTokenSource _cts = new();

        public bool IsPaused { get; private set; }
        public CancellationToken Token => _cts.Token;

        /// <summary>
        /// The IsPaused checks make a repeated Pause or Resume a no-op.
        /// </summary>
        public void Pause() { if (IsPaused) return; IsPaused = true; _gate.Reset(); }
        public void Resume() { if (!IsPaused) return; IsPaused = false; _gate.Set(); }
        /// <summary>
        /// Cancel trips only Token; the download methods react to it only if the caller passes
        /// Token as their ct argument.
        /// </summary>
        public void Cancel() => _cts.Cancel();

        /// <summary>
        /// The blocking wait runs on a thread-pool thread instead of the caller's. Cancelling ct
        /// ends it with an OperationCanceledException.
        /// </summary>
        public Task WaitIfPausedAsync(CancellationToken ct) =>
            Task.Run(() => _gate.Wait(ct), ct);

        public void Dispose() { _gate.Dispose(); _cts.Dispose(); }
    }

    public static class PatchEndpoints
    {
        // Jeden sdílený HttpClient (SocketsHttpHandler) – lépe pooluje keep-alive spojení a
        // disponovat ho po každém souboru by spojení zahazovalo (drahý TLS handshake každý soubor).
        private static readonly HttpClient http = new(new SocketsHttpHandler
        {
            MaxConnectionsPerServer = 64,
            PooledConnectionLifetime = TimeSpan.FromMinutes(10),
            PooledConnectionIdleTimeout = TimeSpan.FromMinutes(2),
        }) { Timeout = TimeSpan.FromHours(6) };

        /// <summary>Načte manifest – podporuje .json i TSV (url#rel#md5#size).</summary>
        public static async Task<List<PatchItem>> LoadManifestAsync(string manifestUrl)
        {
            // The whole manifest is read as one string and trimmed, so a JSON array can be
            // detected by its first character even with leading whitespace.
            string raw = await http.GetStringAsync(manifestUrl).ConfigureAwait(false);
            raw = raw.Trim();

            if (raw.StartsWith('['))
            {
                // A JSON null body gives an empty list. Every Rel is normalized, while JSON Md5
                // values keep their case, which works because all comparisons ignore case.
                var list = JsonConvert.DeserializeObject<List<PatchItem>>(raw) ?? new();
                foreach (var it in list) it.Rel = NormalizeRel(it.Rel);
                return list;
            }
            else
            {
                var list = new List<PatchItem>();
                using var sr = new StringReader(raw);
                string? line;
                // Text format: each non-empty line not starting with '#' splits on '#' into url,
                // rel, md5 and size. Lines with fewer than four fields are skipped. A size that
                // does not parse becomes 0, e.g. "u#data/a.bin#ab12#x" yields Size 0.
                while ((line = await sr.ReadLineAsync()) != null)
                {
                    line = line.Trim();
                    if (line.Length == 0 || line.StartsWith('#')) continue;
                    var parts = line.Split('#');
                    if (parts.Length >= 4)
                    {
                        _ = long.TryParse(parts[3], out long size);
                        list.Add(new PatchItem
                        {
                            Url = parts[0],
                            Rel = NormalizeRel(parts[1]),
                            Md5 = parts[2].ToUpperInvariant(),
                            Size = size
                        });
                    }
                }
                return list;
            }
        }

        /// <summary>
        /// Turns backslashes into slashes, trims leading slashes, drops one leading "wow/" prefix,
        /// removes "../" sequences and converts to the platform separator. E.g. "\wow\Data\x.mpq"
        /// becomes "Data\x.mpq" on Windows. Null or whitespace gives an empty string.
        /// </summary>
        public static string NormalizeRel(string rel)
        {
            if (string.IsNullOrWhiteSpace(rel)) return "";
            rel = rel.Replace('\\', '/').TrimStart('/');
            if (rel.StartsWith("wow/", StringComparison.OrdinalIgnoreCase))
                rel = rel[4..];
            rel = rel.Replace("../", "").Replace("..\\", "");
            return rel.Replace('/', Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// Resolves rel against root and throws if the full path leaves root, as a second guard
        /// after NormalizeRel. The separator-terminated prefix stops a sibling such as C:\GameX
        /// from matching root C:\Game. An empty root means the current directory.
        /// </summary>
        private static string CombineInsideRoot(string root, string rel)
        {
            string baseFull = Path.GetFullPath(string.IsNullOrEmpty(root) ? "." : root);
            string full = Path.GetFullPath(Path.Combine(baseFull, rel));
            string prefix = Path.EndsInDirectorySeparator(baseFull) ? baseFull : baseFull + Path.DirectorySeparatorChar;
            if (!full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException($"Invalid path in manifest: {rel}");
            return full;
        }
        /// <summary>
        /// Without the expansion folder the state is NotInstalled, and without the executable it is
        /// NeedsRepair; in both cases every manifest item is reported missing without touching
        /// other files. Otherwise each item is checked in turn by existence, then size, then MD5.
        /// </summary>
        public static async Task<ScanResult> ScanAsync(string appRoot, ExpansionConfig cfg, List<PatchItem> manifest)
        {
            var result = new ScanResult();
            string expRoot = cfg.ExpansionRoot(appRoot);

            if (!Directory.Exists(expRoot))
            {
                result.State = ClientState.NotInstalled;
                result.Missing.AddRange(manifest);
                return result;
            }

            string exeFull = cfg.ExeFullPath(appRoot);
            if (!File.Exists(exeFull))
            {
                result.State = ClientState.NeedsRepair;
                result.Missing.AddRange(manifest);
                return result;
            }

            bool anyMissing = false, anyChanged = false;

            foreach (var it in manifest)
            {
                string rel = NormalizeRel(it.Rel);
                // A manifest path that resolves outside the expansion folder throws here and
                // aborts the whole scan.
                string localPath = CombineInsideRoot(expRoot, rel);

                if (!File.Exists(localPath))
                {
                    result.Missing.Add(it);
                    anyMissing = true;
                    continue;
                }

                var fi = new FileInfo(localPath);
                // A size mismatch marks the file changed without hashing it, so the costly MD5
                // pass runs only on files whose length already matches.
                if (fi.Length != it.Size)
                {
                    result.Changed.Add(it);
                    anyChanged = true;
                    continue;
                }

                string localMd5 = await ComputeMD5Async(localPath);
                if (!localMd5.Equals(it.Md5, StringComparison.OrdinalIgnoreCase))
                {
                    result.Changed.Add(it);
                    anyChanged = true;
                }
            }

            // Missing files outrank changed ones: any missing file gives NeedsRepair, only changed
            // files give NeedsUpdate, and an empty manifest gives Ready.
            result.State = anyMissing ? ClientState.NeedsRepair :
                           anyChanged ? ClientState.NeedsUpdate : ClientState.Ready;

            return result;
        }

        /// <summary>
        /// Stáhne zadané soubory a umístí je do <appRoot>\<expRoot>. Kontroluje Pause/Resume a Cancel.
        ///
        /// Pokud je nastaven limit rychlosti stahování,
        /// použije se tradiční streamová cesta (jeden request na soubor).
        /// Jinak se použije rychlá paralelní cesta (multi-part až 10 částí/soubor + větší buffery).
        /// </summary>
        public static async Task DownloadAndApplyAsync(
            string appRoot,
            ExpansionConfig cfg,
            IEnumerable<PatchItem> items,
            IProgress<(long doneBytes, long totalBytes, string nowItem)> progress,
            CancellationToken ct,
            DownloadController? ctrl = null)
        {
            // The expansion folder is created up front so both paths can create subfolders and
            // part files inside it.
            string expRoot = cfg.ExpansionRoot(appRoot);
            Directory.CreateDirectory(expRoot);

            // total is the sum of manifest sizes and is the denominator for every progress report.
            // items is enumerated more than once here and again in the chosen path.
            long total = items.Sum(x => x.Size);
            long done = 0;
            var globalSw = Stopwatch.StartNew();

            // === Path 1: používáme rychlou paralelku NEBO streamovou helperovou cestu? ===
            // Vezmeme limit z konfigurace; pokud je > 0, helper cestu. Jinak rychlá cesta.
            int? limitKbps = null;
            // Any exception while reading the limit leaves it null, which selects the fast path; a
            // limit of zero or below counts as no limit.
            try { limitKbps = ConfigService.GetDownloadLimitKbps(); } catch { /* ignore IO error */ }

            if (limitKbps is null || limitKbps <= 0)
            {
                // RYCHLÁ CESTA: paralelní multi-part
                await PatchEndpointsHelpers.DownloadManyFastAsync(
                    http, expRoot, items.ToList(), total, progress, ctrl, globalSw, ct).ConfigureAwait(false);
                return;
            }

            // === Path 2: máme limit rychlosti - tradiční streamová cesta ===
            foreach (var it in items)
            {
                // Cancellation is checked once per file here and per chunk inside the stream
                // helper, which also handles pausing.
                ct.ThrowIfCancellationRequested();

                string rel = NormalizeRel(it.Rel);
                string target = CombineInsideRoot(expRoot, rel);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);

                string tmp = target + ".part";
                long startAt = 0;
                // A leftover .part file from an earlier run sets the resume offset to its length;
                // if its length cannot be read, the offset falls back to 0.
                if (File.Exists(tmp))
                {
                    try { startAt = new FileInfo(tmp).Length; }
                    catch { startAt = 0; }
                }

                using var req = new HttpRequestMessage(HttpMethod.Get, it.Url);
                // Range is sent only for a non-empty part that is shorter than the expected size.
                // E.g. 300 of 1000 bytes sends bytes=300-. A part already at 1000 bytes sends no
                // Range; the plain reply then resets startAt to 0 and the part is overwritten.
                if (startAt > 0 && startAt < it.Size)
                    req.Headers.Range = new RangeHeaderValue(startAt, null);

                using var resp = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);

                // Pokud server nepodporuje Range (offset mimo / 416), začneme od 0
                if (resp.StatusCode == System.Net.HttpStatusCode.RequestedRangeNotSatisfiable)
                {
                    // The first response is disposed before the full request is sent, and the
                    // retry writes tmp from offset 0 so the stale part is truncated.
                    startAt = 0;
                    resp.Dispose();
                    using var fullResp = await http.GetAsync(it.Url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
                    fullResp.EnsureSuccessStatusCode();
                    done = await PatchEndpointsHelpers.DownloadOneStreamAsync(
                        fullResp.Content, tmp, target, it, rel, 0, done, total, progress, ctrl, globalSw, ct)
                        .ConfigureAwait(false);
                }
                else
                {
                    resp.EnsureSuccessStatusCode();
                    // Bez částečné odpovědi server posílá celý soubor - začneme od 0
                    if (resp.StatusCode != System.Net.HttpStatusCode.PartialContent)
                        startAt = 0;
                    // done carries the running total across files: the helper returns the previous
                    // total plus this item's manifest size.
                    done = await PatchEndpointsHelpers.DownloadOneStreamAsync(
                        resp.Content, tmp, target, it, rel, startAt, done, total, progress, ctrl, globalSw, ct)
                        .ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Hashes the file in 1 MiB blocks and returns uppercase hex without separators, the same
        /// form as the upper-cased MD5 from text manifests; callers still compare ignoring case.
        /// </summary>
        public static async Task<string> ComputeMD5Async(string path)
        {
            using var md5 = MD5.Create();
            await using var s = new FileStream(
                path, FileMode.Open, FileAccess.Read, FileShare.Read,
                bufferSize: 1 << 20, options: FileOptions.SequentialScan | FileOptions.Asynchronous);

            var buffer = new byte[1 << 20];
            int read;
            while ((read = await s.ReadAsync(buffer, 0, buffer.Length)) > 0)
                md5.TransformBlock(buffer, 0, read, null, 0);

            // The empty final block completes the hash so that Hash can be read.
            md5.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
            return Convert.ToHexString(md5.Hash!);
        }
    }

    /// <summary>
    /// Sdílené helpery. Paralelní download Range parts + GC + Retry.
    /// </summary>
    internal static class PatchEndpointsHelpers
    {
        // =====================================================
        // RYCHLÁ CESTA - paralelní multi-part download
        // =====================================================

        /// <summary>Stahuje soubory postupně, velké soubory až v 10 paralelních Range částech.</summary>
        internal static async Task DownloadManyFastAsync(
            HttpClient http,
            string expRoot,
            List<PatchItem> items,
            long total,
            IProgress<(long doneBytes, long totalBytes, string nowItem)>? progress,
            DownloadController? ctrl,
            Stopwatch globalSw,
            CancellationToken ct)
        {
            // An empty list returns before any progress is reported, including the initial one.
            if (items.Count == 0) return;

            // doneSoFar threads the cumulative byte count through each file so that progress never
            // restarts between files.
            long doneSoFar = 0;
            // Vždy stáhnout největší soubor nejdřív - UX feedback hned
            var queue = items.OrderByDescending(x => x.Size).ToList();

            Report(progress, 0, total, $"Initializing files... • {HumanBytes(0)} / {HumanBytes(total)}");

            //  Pro každý soubor: spustí stahování všech jeho částí paralelně
            foreach (var it in queue)
            {
                ct.ThrowIfCancellationRequested();
                // Pausing is also honoured between files, not only inside each transfer.
                if (ctrl?.IsPaused ?? false)
                    await ctrl.WaitIfPausedAsync(ct).ConfigureAwait(false);

                string rel = PatchEndpoints.NormalizeRel(it.Rel);
                string target = CombineInsideRoot(expRoot, rel);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);

                string tmp = target + ".part";

                // Files are handled one after another; parallel requests happen only inside a
                // single file's transfer.
                doneSoFar = await DownloadOneMultiPartAsync(
                    http, it.Url, tmp, target, it, rel,
                    doneSoFar, total, progress, ctrl, globalSw, ct)
                    .ConfigureAwait(false);
            }
        }

        // =====================================================
        // PATH 2 helper - tradiční streamová jedno-paketová cesta
        // =====================================================

        /// <summary>
        /// Stáhne jeden soubor v JEDNOM HTTP requestu (jedno-paketová streamová cesta),
        /// ověří MD5 a nahradí cílový soubor.
        /// </summary>
        internal static async Task<long> DownloadOneStreamAsync(
            HttpContent content,
            string tmp,
            string target,
            PatchItem it,
            string rel,
            long startAt,
            long doneStart,
            long total,
            IProgress<(long doneBytes, long totalBytes, string nowItem)>? progress,
            DownloadController? ctrl,
            Stopwatch globalSw,
            CancellationToken ct)
        {
            // The cumulative total before this file, used to turn per-file byte counts into global
            // progress.
            long doneBeforeThis = doneStart;

            await using var s = await content.ReadAsStreamAsync(ct);
            // A positive startAt appends to the existing part, otherwise the part is truncated.
            // The inner block closes the file before it is hashed and moved.
            await using (var o = new FileStream(
                tmp,
                startAt > 0 ? FileMode.Append : FileMode.Create,
                FileAccess.Write, FileShare.Read,
                bufferSize: 1 << 20, useAsync: true))
            {
                var buf = new byte[1 << 20];
                // Counting starts at startAt, so resumed bytes are included in progress and speed.
                long itemRecv = startAt;
                int read;

                while ((read = await s.ReadAsync(buf, 0, buf.Length, ct)) > 0)
                {
                    // The pause check sits between read and write, so a chunk that was already
                    // read is held and written after Resume.
                    if (ctrl?.IsPaused ?? false)
                        await ctrl.WaitIfPausedAsync(ct);

                    await o.WriteAsync(buf.AsMemory(0, read), ct);
                    itemRecv += read;

                    long globalNow = doneBeforeThis + itemRecv;
                    // Speed is the average bytes per second since globalSw started, e.g. 50 MiB
                    // after 10 s shows 5.00 MB/s. ETA shows --:-- until speed exceeds 1 byte per
                    // second.
                    double speed = globalNow / Math.Max(0.001, globalSw.Elapsed.TotalSeconds);
                    long remaining = Math.Max(0, total - globalNow);
                    double eta = speed > 1 ? remaining / speed : double.NaN;
                    Report(progress, globalNow, total,
                        $"{rel} • {HumanBytes(globalNow)} / {HumanBytes(total)} • {ToMBps(speed)} • ETA {HumanEta(eta)}");
                }

                await o.FlushAsync(ct);
            }

            // On mismatch the part is deleted so the next attempt starts fresh, and the exception
            // stops the remaining files.
            string localMd5 = await ComputeMD5Async(tmp);
            if (!localMd5.Equals(it.Md5, StringComparison.OrdinalIgnoreCase))
            {
                SafeDelete(tmp);
                throw new InvalidOperationException($"MD5 mismatch: {rel}");
            }

            await SafeReplaceFileAsync(tmp, target).ConfigureAwait(false);

            // Progress advances by the manifest size, not by bytes received, so the returned total
            // stays in step with the total callers summed.
            long finalDone = doneBeforeThis + it.Size;
            double finalSpeed = finalDone / Math.Max(0.001, globalSw.Elapsed.TotalSeconds);
            double finalEta = finalSpeed > 1 ? (total - finalDone) / finalSpeed : double.NaN;
            Report(progress, finalDone, total,
                $"Hotovo: {rel} • {HumanBytes(finalDone)} / {HumanBytes(total)} • {ToMBps(finalSpeed)} • ETA {HumanEta(finalEta)}");

            return finalDone;
        }

        /// <summary>
        /// Stáhne JEDEN soubor rozdělený do více Range parts paralelně.
        /// Používá se v rychlé cestě (když není aktivní limit rychlosti).
        /// </summary>
        internal static async Task<long> DownloadOneMultiPartAsync(
            HttpClient http,
            string url,
            string tmp,
            string target,
            PatchItem it,
            string rel,
            long doneStart,
            long total,
            IProgress<(long doneBytes, long totalBytes, string nowItem)>? progress,
            DownloadController? ctrl,
            Stopwatch globalSw,
            CancellationToken ct)
        {
            // ---- Zvolit kolik částí (paralel kontrolující konnekce) ----
            int conns = GetConnectionCount(it.Size);

            // Pro malé soubory (<100 MB) Range part overhead se nevyplatí - použij 1 paket
            // s velkým bufferem a čistě stream cestou (žádné Range headers).
            if (it.Size < 100 * 1024 * 1024 || conns <= 1)
            {
                // Every file under 100 MB takes this single plain GET from offset 0, so any
                // existing .part is overwritten rather than resumed. The 4-part tier from
                // GetConnectionCount therefore applies only from 100 MB up.
                using var singleReq = new HttpRequestMessage(HttpMethod.Get, url);
                using var singleResp = await http.SendAsync(singleReq, HttpCompletionOption.ResponseHeadersRead, ct)
                    .ConfigureAwait(false);
                singleResp.EnsureSuccessStatusCode();
                return await DownloadOneStreamAsync(
                    singleResp.Content, tmp, target, it, rel, 0, doneStart, total, progress, ctrl, globalSw, ct
                ).ConfigureAwait(false);
            }

            // ---- Reset .part soubor (start fresh) ----
            SafeDelete(tmp);

            // Každý part dostane 1/N souboru - part[i] = [start, end] včetně obou.
            long partSize = (it.Size + conns - 1) / conns; // ceil
            // E.g. a 1,000,000,000-byte file gets 8 connections and partSize 125,000,000, giving
            // ranges [0,124999999] through [875000000,999999999] stored as tmp.part00 to
            // tmp.part07.
            var parts = new List<(int fileIndex, long start, long end, string partPath)>();

            for (int i = 0; i < conns; i++)
            {
                long partStart = i * partSize;
                // The break stops any part from starting past the last byte, and partEnd is
                // clamped so the final part may be shorter.
                if (partStart >= it.Size) break;
                long partEnd = Math.Min(it.Size - 1, partStart + partSize - 1);
                string partPath = $"{tmp}.part{i:D2}";
                parts.Add((i, partStart, partEnd, partPath));
            }

            // ---- Začít/resumit existující part soubory ----
            long downloadedThisFile = 0;
            // In this pre-pass a part file counts as complete only by exact length. Complete parts
            // are added to downloadedThisFile so progress starts where an earlier run stopped,
            // while shorter or unreadable ones are deleted.
            foreach (var (_, pStart, pEnd, pPath) in parts)
            {
                long thisPartTotal = pEnd - pStart + 1;
                try
                {
                    if (File.Exists(pPath))
                    {
                        long existingLen = new FileInfo(pPath).Length;
                        if (existingLen == thisPartTotal)
                        {
                            // Part je už úplně stažen
                            downloadedThisFile += thisPartTotal;
                            continue;
                        }
                        // Nekompletní/korupted part soubor - resetuj
                        SafeDelete(pPath);
                    }
                    // Part neexistuje -> začneme od začátku (ne resume)
                }
                catch
                {
                    SafeDelete(pPath);
                }
            }

            // All workers share this timestamp, updated through Interlocked, so that at most one
            // of them reports per 250 ms window.
            long lastReportTicks = 0;

            Report(progress, doneStart + downloadedThisFile, total,
                $"{rel} • multi x{parts.Count} • {HumanBytes(doneStart + downloadedThisFile)} / {HumanBytes(total)}");

            // ---- Paralelně stáhnout všechny parts ----
            await Parallel.ForEachAsync(parts,
                new ParallelOptions { MaxDegreeOfParallelism = Math.Min(parts.Count, conns), CancellationToken = ct },
                async (part, token) =>
                {
                    // Each worker checks its part again: a complete part is skipped because the
                    // pre-pass already counted it, and any other part is fetched whole from its
                    // start, not resumed.
                    var (fileIndex, pStart, pEnd, pPath) = part;

                    // Pro částečně existující part soubor od jeho začátku - pokud existuje, 
                    // mohl by být starý/korupted - zkontrolujeme velikost a začneme od scratch.
                    // Úplný part (už započtený výše) se znovu nestahuje.
                    try
                    {
                        if (File.Exists(pPath))
                        {
                            long len = new FileInfo(pPath).Length;
                            long partLen = pEnd - pStart + 1;
                            if (len == partLen)
                                return;
                            SafeDelete(pPath); // nekompletní -> začít znova
                        }
                    }
                    catch
                    {
                        SafeDelete(pPath);
                    }

                    using var req = new HttpRequestMessage(HttpMethod.Get, url);
                    // Both ends of the Range are inclusive, matching the [start, end] part layout.
                    req.Headers.Range = new RangeHeaderValue(pStart, pEnd); // explicitní Range

                    using var resp = await http
                        .SendAsync(req, HttpCompletionOption.ResponseHeadersRead, token)
                        .ConfigureAwait(false);
                    // An error status or a non-206 reply throws. Parallel.ForEachAsync then
                    // cancels the other workers, and finished part files stay on disk for the next
                    // run's pre-pass.
                    resp.EnsureSuccessStatusCode();
                    // Bez 206 by part obsahoval celý soubor
                    if (resp.StatusCode != System.Net.HttpStatusCode.PartialContent)
                        throw new InvalidOperationException($"Server does not support multipart Range download: {url}");

                    await using var s = await resp.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
                    await using var o = new FileStream(
                        pPath, FileMode.Create, FileAccess.Write, FileShare.None,
                        bufferSize: 1 << 20, FileOptions.SequentialScan | FileOptions.Asynchronous);

                    var buf = new byte[1 << 20];
                    int read;
                    while ((read = await s.ReadAsync(buf.AsMemory(0, buf.Length), token).ConfigureAwait(false)) > 0)
                    {
                        if (ctrl?.IsPaused ?? false)
                            await ctrl.WaitIfPausedAsync(token).ConfigureAwait(false);

                        await o.WriteAsync(buf.AsMemory(0, read), token).ConfigureAwait(false);
                        // Interlocked.Add keeps the shared per-file counter consistent while
                        // several workers write at once.
                        System.Threading.Interlocked.Add(ref downloadedThisFile, read);

                        // Atomic-throttled progress - max 1 update/250 ms
                        long nowTicks = Environment.TickCount64;
                        long lastTicks = System.Threading.Interlocked.Read(ref lastReportTicks);
                        // Of the workers that read the same lastTicks, only the one whose
                        // CompareExchange succeeds reports; the rest skip, so a single window
                        // never produces duplicate reports.
                        if (nowTicks - lastTicks >= 250
                            && System.Threading.Interlocked.CompareExchange(
                                ref lastReportTicks, nowTicks, lastTicks) == lastTicks)
                        {
                            long thisFileNow = System.Threading.Interlocked.Read(ref downloadedThisFile);
                            long globalNow = doneStart + thisFileNow;
                            double speed = globalNow / Math.Max(0.001, globalSw.Elapsed.TotalSeconds);
                            double eta = speed > 1 ? (total - globalNow) / speed : double.NaN;
                            Report(progress, globalNow, total,
                                $"{rel} • multi x{parts.Count} • {HumanBytes(globalNow)} / {HumanBytes(total)}" +
                                $" • {ToMBps(speed)} • ETA {HumanEta(eta)}");
                        }
                    }
                }).ConfigureAwait(false);

            // ---- Atomic merge parts -> tmp ----
            await using (var output = new FileStream(
                tmp, FileMode.Create, FileAccess.Write, FileShare.None,
                bufferSize: 1 << 20, FileOptions.SequentialScan | FileOptions.Asynchronous))
            {
                var buffer = new byte[1 << 20];
                // Parts are joined in index order, which is byte order because part i starts at i
                // times partSize. tmp is recreated so no stale bytes remain.
                foreach (var (_, pStart, pEnd, pPath) in parts.OrderBy(x => x.fileIndex))
                {
                    ct.ThrowIfCancellationRequested();
                    await using var partStream = new FileStream(
                        pPath, FileMode.Open, FileAccess.Read, FileShare.Read,
                        bufferSize: 1 << 20, FileOptions.SequentialScan | FileOptions.Asynchronous);

                    int rd;
                    while ((rd = await partStream.ReadAsync(buffer, 0, buffer.Length, ct)
                                                .ConfigureAwait(false)) > 0)
                    {
                        await output.WriteAsync(buffer.AsMemory(0, rd), ct).ConfigureAwait(false);
                    }
                }
                await output.FlushAsync(ct).ConfigureAwait(false);
            }

            // ---- Smažeme part soubory BEZ čekání na MD5 ----
            foreach (var (_, _, _, pPath) in parts)
                SafeDelete(pPath);

            // ---- MD5 verifikace celého spojeného souboru (může trvat dlouho u 5.7 GB!) ----
            string localMd5 = await ComputeMD5Async(tmp).ConfigureAwait(false);
            // The part files are already deleted, so a mismatch means the whole file is fetched
            // again on the next attempt.
            if (!localMd5.Equals(it.Md5, StringComparison.OrdinalIgnoreCase))
            {
                SafeDelete(tmp);
                throw new InvalidOperationException($"MD5 mismatch: {rel}");
            }

            // ---- Atomic replace + retry pro file lock (Explorer preview, AV) ----
            await PatchEndpointsHelpers.SafeReplaceFileAsync(tmp, target).ConfigureAwait(false);

            long finalDone = doneStart + it.Size;
            double finalSpeed = finalDone / Math.Max(0.001, globalSw.Elapsed.TotalSeconds);
            double finalEta = finalSpeed > 1 ? (total - finalDone) / finalSpeed : double.NaN;
            Report(progress, finalDone, total,
                $"Done: {rel} • {HumanBytes(finalDone)} / {HumanBytes(total)}" +
                $" • {ToMBps(finalSpeed)} • multi x{parts.Count} • ETA {HumanEta(finalEta)}");

            return finalDone;
        }

        // =====================================================
        // Helpery (sdílené)
        // =====================================================

        private sealed class FastDownloadState
        {
            public long DownloadedGlobal;
            public long LastReportTicks;
        }

        /// <summary>
        /// Maps file size to part count: 2 GiB and above gives 10, 500 MiB and above gives 8, 64
        /// MiB and above gives 4, and anything smaller gives 1. E.g. 700 MiB gives 8.
        /// </summary>
        private static int GetConnectionCount(long size)
        {
            if (size >= 2L * 1024 * 1024 * 1024) return 10;  // 2 GB+
            if (size >= 500L * 1024 * 1024) return 8;  // 500 MB+
            if (size >= 64L * 1024 * 1024) return 4;  // 64 MB+
            return 1;
        }

        /// <summary>
        /// A null progress sink means nothing is reported.
        /// </summary>
        private static void Report(IProgress<(long, long, string)>? progress, long done, long total, string now)
        {
            progress?.Report((done, total, now));
        }

        /// <summary>
        /// Returns uppercase hex with the dashes removed, the same form as
        /// PatchEndpoints.ComputeMD5Async, so both compare alike against manifest values.
        /// </summary>
        private static async Task<string> ComputeMD5Async(string path)
        {
            await using var stream = new FileStream(
                path, FileMode.Open, FileAccess.Read, FileShare.Read,
                bufferSize: 1 << 20, useAsync: true);

            using var md5 = MD5.Create();
            byte[] hash = await md5.ComputeHashAsync(stream);
            return BitConverter.ToString(hash).Replace("-", "").ToUpperInvariant();
        }

        /// <summary>
        /// Swallows every exception, so a locked or protected file is left in place without notice.
        /// </summary>
        private static void SafeDelete(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); } catch { /* ignore */ }
        }

        /// <summary>
        /// Same containment check as in PatchEndpoints, used here by the fast path.
        /// </summary>
        private static string CombineInsideRoot(string root, string rel)
        {
            string baseFull = Path.GetFullPath(string.IsNullOrEmpty(root) ? "." : root);
            string full = Path.GetFullPath(Path.Combine(baseFull, rel));
            string prefix = Path.EndsInDirectorySeparator(baseFull) ? baseFull : baseFull + Path.DirectorySeparatorChar;
            if (!full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException($"Invalid path in manifest: {rel}");
            return full;
        }

        /// <summary>Atomic replace s retry pro file lock (Explorer preview, AV, OS).</summary>
        private static async Task SafeReplaceFileAsync(string source, string target)
        {
            // Delete and move run together inside the retry loop. If the move fails after the
            // delete, the next attempt finds no target and retries only the move.
            await RetryIoAsync(() =>
            {
                // Pro jistotu uvolni GC reference ke sdíleným streamům
                GC.Collect();
                GC.WaitForPendingFinalizers();
                if (File.Exists(target)) File.Delete(target);
                File.Move(source, target);
                return Task.CompletedTask;
            }, attempts: 60, delayMs: 500).ConfigureAwait(false);
        }

        /// <summary>
        /// Retries only IOException and UnauthorizedAccessException, waiting delayMs after each
        /// failure; any other exception escapes at once. With the defaults that is 60 tries 500 ms
        /// apart, about 30 s, before the last error is rethrown inside an IOException. An attempts
        /// value of 0 returns without running the action.
        /// </summary>
        private static async Task RetryIoAsync(Func<Task> action, int attempts = 60, int delayMs = 500)
        {
            Exception? last = null;
            for (int i = 0; i < attempts; i++)
            {
                try { await action().ConfigureAwait(false); return; }
                catch (IOException ex) { last = ex; await Task.Delay(delayMs).ConfigureAwait(false); }
                catch (UnauthorizedAccessException ex) { last = ex; await Task.Delay(delayMs).ConfigureAwait(false); }
            }
            if (last != null)
            {
                throw new IOException(
                    "File is still locked after retry. Close WoW/Explorer/antivirus scan and try Repair again. Last error: " + last.Message,
                    last);
            }
        }

        /// <summary>
        /// Divides by 1024 until the value is below 1024 or the unit reaches TB, then shows two
        /// decimals below 10 and one otherwise. E.g. 1536 gives 1.50 KB and 15,728,640 gives 15.0
        /// MB.
        /// </summary>
        private static string HumanBytes(double bytes)
        {
            string[] units = { "B", "KB", "MB", "GB", "TB" };
            double v = bytes;
            int idx = 0;
            while (v >= 1024 && idx < units.Length - 1) { v /= 1024; idx++; }
            return v.ToString(v >= 10 ? "0.0" : "0.00", System.Globalization.CultureInfo.InvariantCulture) + " " + units[idx];
        }

        /// <summary>
        /// Uses 1024-based megabytes with two decimals and the invariant culture.
        /// </summary>
        private static string ToMBps(double bytesPerSecond)
        {
            double mbps = bytesPerSecond / 1024.0 / 1024.0;
            return mbps.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " MB/s";
        }

        /// <summary>
        /// NaN, infinite or negative seconds give --:--. From one hour up the format becomes total
        /// hours, minutes and seconds, e.g. 3725 s gives 01:02:05, while 125 s gives 02:05.
        /// </summary>
        private static string HumanEta(double seconds)
        {
            if (double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds < 0) return "--:--";
            var ts = TimeSpan.FromSeconds(seconds);
            return ts.TotalHours >= 1
                ? $"{(int)ts.TotalHours:D2}:{ts.Minutes:D2}:{ts.Seconds:D2}"
                : $"{ts.Minutes:D2}:{ts.Seconds:D2}";
        }
    }
}
