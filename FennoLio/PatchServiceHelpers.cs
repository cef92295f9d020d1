/*
 * Two steps of patch maintenance on a client folder. VerifyCandidatesMd5Async narrows a plan's
 * download list to items whose local file is missing or differs from the manifest.
 * RemoveExtraneousPatchesAsync deletes patch archives in the Data folders that the manifest no
 * longer names. Deletion goes through TryDeleteWithRetry, which blocks while it retries, and
 * IsCoreArchive keeps archives with the listed base prefixes out of reach. Both methods check the
 * cancellation token between items.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Security;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using static FennoLio.Services.PatchEndpoints;
using System.Collections.Generic;
using FennoLio.Services;

namespace FennoLio
{
    public static class PatchServiceHelpers
    {
        // Ověří pouze kandidáty na stažení (MD5) a vypustí, co už v pořádku je.
        public static async Task VerifyCandidatesMd5Async(
              string clientDir,
              FennoLio.Services.PatchService.Plan fast,
              CancellationToken ct = default)
        {
            // Checks run cheapest first: a missing file or a wrong length skips hashing. Only
            // files of the right size are hashed, and the hash is compared with the manifest MD5
            // ignoring case.
            var verifiedDownload = new List<FennoLio.Services.PatchItem>();

            foreach (var it in fast.ToDownload)
            {
                ct.ThrowIfCancellationRequested();
                var rel = FennoLio.Services.PatchEndpoints.NormalizeRel(it.Rel);
                var local = Path.Combine(clientDir, rel);

                if (!File.Exists(local))
                {
                    verifiedDownload.Add(it);
                    continue;
                }

                var fi = new FileInfo(local);
                if (fi.Length != it.Size)
                {
                    verifiedDownload.Add(it);
                    continue;
                }

                var md5 = await FennoLio.Services.PatchEndpoints.ComputeMD5Async(local);
                if (!md5.Equals(it.Md5, StringComparison.OrdinalIgnoreCase))
                    verifiedDownload.Add(it);
            }

            fast.ToDownload.Clear();
            fast.ToDownload.AddRange(verifiedDownload);
        }

        public static async Task RemoveExtraneousPatchesAsync(string clientDir, IEnumerable<FennoLio.Services.PatchItem> manifest, IProgress<string> log = null, CancellationToken ct = default)
        {
            // Matching is by lowercased file name alone. A manifest entry therefore keeps a
            // same-named archive in either Data folder, whatever directory the manifest lists for
            // it.
            var want = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            foreach (var it in manifest)
            {
                ct.ThrowIfCancellationRequested();
                var rel = NormalizeRel(it.Rel);
                var name = System.IO.Path.GetFileName(rel);
                if (string.IsNullOrWhiteSpace(name)) continue;
                if (!name.EndsWith(".mpq", System.StringComparison.OrdinalIgnoreCase)) continue;

                // We keep any MPQ that exists in the current manifest.
                want.Add(name.ToLowerInvariant());
            }

            // Only MPQs directly inside the Data folders are considered.
            var dataDirs = new[]
            {
                System.IO.Path.Combine(clientDir, "Data"),
                System.IO.Path.Combine(clientDir, "Data", "data")
            };

            foreach (var dir in dataDirs)
            {
                ct.ThrowIfCancellationRequested();
                if (!Directory.Exists(dir)) continue;

                IEnumerable<string> files;
                try
                {
                    files = System.IO.Directory.EnumerateFiles(dir, "*.mpq", System.IO.SearchOption.TopDirectoryOnly);
                }
                catch
                {
                    continue;
                }

                foreach (var full in files)
                {
                    ct.ThrowIfCancellationRequested();
                    string fn = System.IO.Path.GetFileName(full)?.ToLowerInvariant() ?? "";
                    if (string.IsNullOrEmpty(fn)) continue;
                    // A file is deleted only if it is not a core archive, its name starts with
                    // "patch" or "wow-update", and the manifest does not name it. For example,
                    // "patch-x.mpq" with no manifest entry is deleted, while "common.mpq" never
                    // is.
                    if (IsCoreArchive(fn)) continue;

                    // Only touch patch archives that the manifest no longer references.
                    if (!(fn.StartsWith("patch") || fn.StartsWith("wow-update")))
                        continue;

                    if (want.Contains(fn))
                        continue;

                    TryDeleteWithRetry(full, log, ct);
                }
            }

            // Everything above runs synchronously on the caller's thread, retry sleeps included.
            // This await only lets the async method complete.
            await System.Threading.Tasks.Task.CompletedTask;
        }

        private static readonly string[] CoreMpqPrefixes = new[]{
            "common", "expansion", "lichking",
            "base", "art", "speech", "terrain"
        };

        /// <summary>
        /// The prefix check is case-sensitive, so callers pass a lowercased name. Names beginning
        /// with "locale-" also count as core.
        /// </summary>
        private static bool IsCoreArchive(string fileNameLower)
        {
            if (string.IsNullOrWhiteSpace(fileNameLower)) return false;
            for (int i = 0; i < CoreMpqPrefixes.Length; i++)
                if (fileNameLower.StartsWith(CoreMpqPrefixes[i])) return true;
            if (fileNameLower.StartsWith("locale-")) return true;
            return false;
        }

        private static void TryDeleteWithRetry(string path, IProgress<string> log, CancellationToken ct)
        {
            // Makes up to 12 attempts with 250 ms sleeps between them, so a locked file blocks the
            // thread for about three seconds. A file that has already vanished counts as removed
            // and is still logged.
            for (int i = 0; i < 12; i++)
            {
                ct.ThrowIfCancellationRequested();
                try
                {
                    if (System.IO.File.Exists(path))
                    {
                        // clear readonly attribute if needed
                        try
                        {
                            // A read-only attribute makes File.Delete fail, so it is cleared
                            // first. Any failure to clear it is ignored and left to the delete
                            // attempt.
                            var attrs = System.IO.File.GetAttributes(path);
                            if ((attrs & System.IO.FileAttributes.ReadOnly) != 0)
                                System.IO.File.SetAttributes(path, attrs & ~System.IO.FileAttributes.ReadOnly);
                        }
                        catch { }

                        System.IO.File.Delete(path);
                    }
                    log?.Report("Removed extraneous patch: " + System.IO.Path.GetFileName(path));
                    return;
                }
                catch
                {
                    System.Threading.Thread.Sleep(250);
                }
            }
            log?.Report("Unable to delete: " + System.IO.Path.GetFileName(path) + " (locked)");
        }
    }
}
