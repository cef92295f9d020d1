/*
 * Helper steps for patching a client folder from a manifest of PatchItem entries.
 * VerifyCandidatesMd5Async narrows a plan's download list to files whose local copy is missing, a
 * different size or a different MD5. RemoveExtraneousPatchesAsync deletes patch archives in the
 * client's Data folders that the manifest does not list, keeps core archives by name prefix and
 * retries locked files for a few seconds. Both check the cancellation token before each item.
 */
using System.IO;
using FennoLio;

namespace FennoLio.Services;

/// <summary>
/// Pomocné metody pro PatchService.
/// </summary>
public static class PatchServiceHelpers
{
    /// <summary>
    /// Ověří MD5 u kandidátů k download (velikost mohla odpovídat jiné verzi obsahu).
    /// </summary>
    public static async Task VerifyCandidatesMd5Async(string clientDir, PatchService.Plan fast,
        CancellationToken ct = default)
    {
        var verifiedDownload = new List<PatchItem>();
        foreach (var it in fast.ToDownload)
        {
            ct.ThrowIfCancellationRequested();
            var rel = PatchEndpoints
                .NormalizeRel(it.Rel);
            var local = Path.Combine(clientDir, rel);
            // Entries whose path resolves outside the client folder are dropped from the plan
            // altogether, not downloaded.
            if (!IsInsideDirectory(clientDir, local)) continue;
            if (!File.Exists(local)) { verifiedDownload.Add(it); continue; }
            var len = new FileInfo(local).Length;
            // Size is checked first because it is cheap; the file is hashed only when sizes match,
            // and a matching hash removes the item from the plan.
            if (len != it.Size) { verifiedDownload.Add(it); continue; }
            var md5 = await PatchEndpoints.ComputeMD5Async(local);
            // Case is ignored so upper- and lower-case hex digests compare equal.
            if (!md5.Equals(it.Md5, StringComparison.OrdinalIgnoreCase))
                verifiedDownload.Add(it);
        }

        fast.ToDownload.Clear();
        fast.ToDownload.AddRange(verifiedDownload);
    }

    private static bool IsInsideDirectory(string baseDir, string path)
    {
        // GetFullPath resolves "." and ".." segments, and the added trailing separator stops
        // C:\Game2\x from counting as inside C:\Game.
        var root = Path.GetFullPath(Path.Combine(baseDir, "."));
        if (!Path.EndsInDirectorySeparator(root))
            root += Path.DirectorySeparatorChar;
        var full = Path.GetFullPath(path);
        return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>MPQ základní Blizzard - nesmí se mazat při úklidu nežádoucích patchů.</summary>
    private static readonly string[] CoreMpqPrefixes =
        { "common", "expansion", "lichking", "base", "art", "speech", "terrain" };

    /// <summary>
    /// Expects an already lower-cased name, since StartsWith here is case-sensitive and uses the
    /// current culture. Example: "common-2.mpq" and "locale-xx.mpq" are core; "patch-4.mpq" is not.
    /// </summary>
    private static bool IsCoreArchive(string fileNameLower)
    {
        if (string.IsNullOrWhiteSpace(fileNameLower)) return false;
        for (var i = 0; i < CoreMpqPrefixes.Length; i++)
            if (fileNameLower.StartsWith(CoreMpqPrefixes[i])) return true;
        if (fileNameLower.StartsWith("locale-")) return true;
        return false;
    }

    /// <summary>
    /// Removes patch and wow-update MPQ files from the client's Data folders that are not listed
    /// in the manifest. Core archives are never removed.
    /// </summary>
    public static async Task RemoveExtraneousPatchesAsync(string clientDir, IEnumerable<PatchItem> manifest,
        IProgress<string>? log = null, CancellationToken ct = default)
    {
        // Only file names are kept, so an .mpq listed under any folder in the manifest protects a
        // file of the same name in either Data folder.
        var manifestNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var it in manifest)
        {
            ct.ThrowIfCancellationRequested();
            var rel = PatchEndpoints.NormalizeRel(it.Rel);
            var file = Path.GetFileName(rel);
            if (string.IsNullOrWhiteSpace(file) || !file.EndsWith(".mpq", StringComparison.OrdinalIgnoreCase))
                continue;
            manifestNames.Add(file.ToLowerInvariant());
        }

        // Scans Data and its data subfolder, top level only.
        var dataDirs = new[] { Path.Combine(clientDir, "Data"), Path.Combine(clientDir, "Data", "data") };
        foreach (var dir in dataDirs)
        {
            ct.ThrowIfCancellationRequested();
            if (!Directory.Exists(dir)) continue;
            IEnumerable<string> files;
            try
            {
                files = Directory.EnumerateFiles(dir, "*.mpq", SearchOption.TopDirectoryOnly);
            }
            catch { continue; }

            foreach (var path in files)
            {
                ct.ThrowIfCancellationRequested();
                var name = Path.GetFileName(path)?.ToLowerInvariant() ?? "";
                if (string.IsNullOrEmpty(name)) continue;
                if (IsCoreArchive(name)) continue;

                // Only names starting with patch or wow-update are candidates, and other non-core
                // archives are kept. Example: with patch-4.mpq in the manifest, a Data folder
                // holding patch-4.mpq, patch-z.mpq and common.mpq loses only patch-z.mpq.
                var isBlizzardPatch = name.StartsWith("patch") || name.StartsWith("wow-update");
                if (!isBlizzardPatch) continue;
                // Smaž patch, který není v manifestu
                if (manifestNames.Contains(name)) continue;
                TryDeleteWithRetry(path, log, ct);
            }
        }

        // All work above runs synchronously, and the method returns an already completed task.
        await Task.CompletedTask;
    }

    private static void TryDeleteWithRetry(string path, IProgress<string>? log, CancellationToken ct)
    {
        // Up to 12 tries with a 250 ms pause after each failure, about 3 seconds of waiting,
        // before the file is reported as locked; a file that is already absent counts as removed.
        const int attempts = 12;
        for (var a = 0; a < attempts; a++)
        {
            // Checked outside the try, so cancellation is not swallowed as a failed attempt.
            ct.ThrowIfCancellationRequested();
            try
            {
                if (File.Exists(path))
                {
                    try
                    {
                        var atts = File.GetAttributes(path);
                        if ((atts & FileAttributes.ReadOnly) != 0)
                            File.SetAttributes(path, atts & ~FileAttributes.ReadOnly);
                    }
                    catch { }
                    File.Delete(path);
                }

                log?.Report("Removed extraneous patch: " + Path.GetFileName(path));
                return;
            }
            catch
            {
                // Blocks the calling thread between attempts.
                Thread.Sleep(250);
            }
        }

        log?.Report("Unable to delete: " + Path.GetFileName(path) + " (locked)");
    }
}
